/*
 * A process-wide static logger that appends text lines to a timestamped file and can forward
 * messages to a remote service. Init must run first: it stores the directory, and Reset builds the
 * file name from it. Until then, file writes are skipped because m_fileName is empty.
 * WriteLogMessage hands each line to FileLog2, which starts a thread for it; that thread queues
 * the append through Vypis2 so that file writes happen one at a time. FileLog instead uses a short
 * lock attempt and keeps text it could not write in BufferAppendstring until a later call writes
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;

namespace SPZCommons
{
    public static class Logger
    {
        private static IRPCService m_connection;
        private static string m_fileName;
        private static string m_fileDirectory;
        private static string m_id;
        private static Thread _zapisovaciThread;

        static object locker3 = new object();
        static String BufferAppendstring = "";
        static readonly object Locker = new object();
        static readonly object Locker2 = new object();

        static String _threadIds = "";

        /// <summary>
        /// Reset runs before m_id and m_connection are set. It catches its own exceptions, so Init
        /// returns true even when the directory could not be created.
        /// </summary>
        public static bool Init(string fileDirectory, string id, IRPCService con)
        {
            try
            {
                m_fileDirectory = fileDirectory;
                Reset();
                m_id = id;
                m_connection = con;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Reset()
        {
            try
            {
                string sNewFileName = DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss") + "L" + ".txt";

                // The directory and the name are joined without a separator, so fileDirectory must
                // end with one. A fresh file is used for each Reset because the name carries the
                // current time down to the second.
                m_fileName = m_fileDirectory + sNewFileName;
                try
                {
                    Directory.CreateDirectory(m_fileDirectory);
                }
                catch (Exception exp)
                {
                    Console.WriteLine(string.Format("{0} logger EX 1>>>  ", "Reset") + exp);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("{0} logger EX 2>>>  ", "Reset") + ex);
            }
        }

        /// <summary>
        /// info and msgtype are not used. Only message, prefixed with a timestamp including
        /// milliseconds, reaches the file.
        /// </summary>
        public static void WriteLogMessage(string message, string info, int msgtype = (int)MessageType.INFO)
        {
            try
            {
                lock (locker3)
                {
                    FileLog2(string.Format("{0:HH.mm.ss.fff dd.MM.yyyy} {1}", DateTime.Now, message));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("{0} EX>>>  ", "WriteLogMessage") + ex);
            }
        }

        public static void Log(string logMessage)
        {
            try
            {
                // Plain messages are written only when the logsmore setting is on. Exceptions
                // logged through the overload below are always written.
                if (Properties.Settings.Default.logsmore)
                    WriteLogMessage(logMessage, "", (int)MessageType.INFO);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("{0} EX>>>  ", "Log") + e);
            }
        }

        public static void Log(Exception ex, string logMessage = "")
        {
            try
            {
                string info = ex.Message;
                StackTrace st = new StackTrace(ex, true);
                // The first frame is the one where the exception was thrown. The line number is 0
                // without debug symbols, and if there is no frame, both the line and the method
                // come out as empty text.
                StackFrame frame = st.GetFrame(0);

                string stackTrace = " --StackTrace-- " + ex.StackTrace + "\n";
                
                int? lineNumber = frame?.GetFileLineNumber();
                System.Reflection.MethodBase method = frame?.GetMethod();

                info = info + " Line: " + lineNumber;
                info = info + " Function: " + method;
                info = info + "\n";

                WriteLogMessage(info + stackTrace, "", (int)MessageType.EXCEPTION);
                if (logMessage != "")
                    WriteLogMessage(logMessage, "", (int)MessageType.INFO);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("{0} EX 2>>>  ", "Log") + e);
            }
        }

        /// <summary>
        /// Sends the message to the service passed to Init, together with the logger id and the
        /// time as both ticks and text. Without a service it does nothing.
        /// </summary>
        public static void DtbLog(string message, int msgtype)
        {
            DateTime time = DateTime.Now;
            try
            {
                if (m_connection != null)
                    m_connection.WriteLog(message, m_id, time.Ticks, msgtype, time.ToString("HH.mm.ss dd.MM.yyyy"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("{0} EX>>>  ", "DtbLog") + ex);
            }
        }

        public static void FileLog(string message)
        {
            try
            {
                DateTime time = DateTime.Now;
                bool acquiredLock = false;
                // Waits at most 1 ms for the file lock. A thread that gets the lock writes the
                // text other threads buffered earlier, followed by its own line. A thread that
                // does not get it adds its line to BufferAppendstring instead. So buffered lines
                // reach the file only on a later successful FileLog or Vypis call.
                System.Threading.Monitor.TryEnter(Locker, 1, ref acquiredLock);
                if (acquiredLock)
                {
                    try
                    {
                        String appendstr = "";
                        // Locker2 guards BufferAppendstring alone. Reading and clearing it in one
                        // locked step keeps a line buffered at the same moment from being lost.
                        lock (Locker2)
                        {
                            appendstr = BufferAppendstring + string.Format("{0:HH.mm.ss dd.MM.yyyy} - {1} - {2}{3}", time, m_id, message, Environment.NewLine);
                            BufferAppendstring = "";
                        }
                        System.IO.File.AppendAllText(m_fileName, appendstr);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format("{0} EX>>>  ", "FileLog") + ex);
                    }
                    finally
                    {
                        Console.WriteLine("RELEASE-A > " + Thread.CurrentThread.ManagedThreadId + string.Format("acquiredLock: {0}", acquiredLock));
                        if (acquiredLock)
                        {
                            System.Console.WriteLine("-*********************EXITED****************************");
                            System.Threading.Monitor.Exit(Locker);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("BUFFERED > " + Thread.CurrentThread.ManagedThreadId + Environment.NewLine + message);
                    lock (Locker2)
                    {
                        BufferAppendstring += string.Format("{0:HH.mm.ss dd.MM.yyyy} - {1} - {2}{3}", time, m_id, message, Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("POMAZANKA >> " + ex);
            }
        }


        /// <summary>
        /// Returns at once. Each message is written on its own new thread, so lines from calls made
        /// close together may reach the file in a different order than they were made. Before Init,
        /// m_fileName is empty and the message is dropped.
        /// </summary>
        public static void FileLog2(string message)
        {
            try
            {
                try
                {
                    new System.Threading.Thread(() =>
                    {
                        try
                        {
                            Vypis2(() =>
                            {
                                if (!string.IsNullOrEmpty(m_fileName))
                                {
                                    System.IO.File.AppendAllText(m_fileName, message + Environment.NewLine);
                                }
                            });
                        }
                        catch (Exception)
                        {
                            Console.WriteLine(string.Format("................DIRECTORY PROBLEM.....nemozem vytvorit.................."));
                        }
                    }).Start();
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("................FILELOG2 PROBLEM......................." + ex);
            }
        }


        private static void Vypis(string message)
        {
            bool acquiredLock = false;
            System.Threading.Monitor.Enter(Locker, ref acquiredLock);
            try
            {
                // Monitor.Enter blocks until it gets Locker. The buffered text is written ahead of
                // message and then cleared together with the thread id list.
                if (acquiredLock)
                {
                    lock (Locker2)
                    {
                        if (!string.IsNullOrEmpty(m_fileName))
                        {
                            System.IO.File.AppendAllText(m_fileName, BufferAppendstring + message + Environment.NewLine);
                            BufferAppendstring = "";
                            _threadIds = "";
                        }
                    }
                }
                else
                {
                    lock (Locker2)
                    {
                        BufferAppendstring = string.Format("{0}{1}", message, Environment.NewLine) + BufferAppendstring;
                        _threadIds = string.Format("| {0}", Thread.CurrentThread.ManagedThreadId) + _threadIds;
                        Console.WriteLine(string.Format("{0} > ", string.Format("BUFFER", 15)) + Thread.CurrentThread.ManagedThreadId + " >> " + message + " > **" + "BUFFER" + "** ");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("................Vypis PROBLEM......................." + ex);
            }
            finally
            {
                if (acquiredLock)
                {
                    Monitor.Exit(Locker);
                }
            }
        }

        static readonly object _internalSynchronizer = new Object();
        readonly static ConcurrentQueue<Action> _actionsQueue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Each caller adds its action and then, under the lock, runs one queued action, which may
        /// be another caller's. Every add is matched by exactly one removal, so each action runs
        /// once and only one runs at a time. An exception from the action reaches the caller whose
        /// thread ran it.
        /// </summary>
        public static void Vypis2(Action action)
        {
            _actionsQueue.Enqueue(action);
            lock (_internalSynchronizer)
            {
                Action result;
                if (_actionsQueue.TryDequeue(out result))
                    result();
                else
                    throw new Exception("Something is wrong. How come there is nothing in the queue?");
            }
        }

        public static void WriteAndClearBufferAppendstring()
        {
            // Writes one fixed line through FileLog2. BufferAppendstring is not read or cleared
            // here.
            FileLog2("POSLEDNA POZIADAVKA");
        }

        /// <summary>
        /// The limit is today's date minus months and then minus days. Every file in the log
        /// directory whose last-write date is before the limit is deleted, whatever its name. With
        /// the defaults, a file last written exactly one month ago by date is kept, and one written
        /// a day earlier is deleted. Exceptions from listing or deleting files are not caught here.
        /// </summary>
        public static void RemoveLogsOlderThan(int months = 1, int days = 0)
        {
            string[] files = Directory.GetFiles(m_fileDirectory);

            DateTime monthsBack = DateTime.Now.Date.AddMonths(-months);
            DateTime deleteLimit = monthsBack.AddDays(-days);

            foreach (var file in files)
            {
                FileInfo fi = new FileInfo(file);
                DateTime lastWrite = fi.LastWriteTime.Date;

                if (DateTime.Compare(lastWrite, deleteLimit) < 0)
                    File.Delete(fi.FullName);
            }
        }
    }
}
