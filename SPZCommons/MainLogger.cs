/*
 * Writes timestamped log lines to a text file named after the moment the logger was created or
 * initialised, and can pass messages to a Connection for database logging. Log and WriteLogMessage
 * send text to FileLog, and DtbLog sends it to the connection set by Init. The id and connection
 * are static, so the latest Init call sets them for every instance. A static lock lets only one
 * instance write a file at a time, and a writer that finds it busy leaves its line in a
 * per-instance buffer.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using SPZCommons.Properties;
using SPZCommons;
using System.IO;

namespace SPZCommons
{
    public class MainLogger
    {
        static Connection m_connection;
        static string m_id;
        public string m_fileName { get; set; }
        public string m_fileDirectory { get; set; }

        private string BufferAppendstring = "";
        private static readonly object Locker = new object();
        private readonly object m_bufferLocker = new object();

        /// <summary>
        /// The directory and file name are joined by plain concatenation, so the directory needs a
        /// trailing separator for the file to be created inside it.
        /// </summary>
        public MainLogger(string fileDirectory)
        {
            m_fileDirectory = fileDirectory;
            string fileName = DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss") + ".txt";
            m_fileName = m_fileDirectory + fileName;
        }

        /// <summary>
        /// Picks a new file name from the current time, so lines written before Init go to the
        /// constructor's file and later lines go to a new one. A failure to create the directory is
        /// only printed, and Init still returns true.
        /// </summary>
        public bool Init(string id, Connection con)
        {
            try
            {
                string fileName = DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss") + ".txt";
                m_fileName = m_fileDirectory + fileName;
                try
                {
                    Directory.CreateDirectory(m_fileDirectory);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
                }


                m_id = id;
                m_connection = con;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /**tvorba zpravy a odesilani dal*/
        public void WriteLogMessage(string message, string info, int msgtype = (int)MessageType.INFO)
        {
            try
            {
                FileLog(message+info);
            }
            catch( Exception ex) {
                System.Console.WriteLine(GetType().FullName+ " EX>>>  " + ex);
            }
        }

        /**posila vlastni zpravu*/
        public void Log(string logMessage)
        {
            try
            {
                // Plain messages are written only when the logsmore application setting is on; the
                // exception overload below does not check it.
                if (Properties.Settings.Default.logsmore)
                    WriteLogMessage(logMessage, "", (int)MessageType.INFO);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }
        /**posila vlastni zpravu*/
        public void Log(Exception ex, string logMessage = "")
        {
            try
            {
                /**odchyti first exception*/
                string message = ex.Message;
                // Frame 0 is the frame where the exception was thrown. Its line number is 0 when
                // no debug symbols are available.
                StackTrace st = new StackTrace(ex, true);
                StackFrame first = st.GetFrame(0);

                string where = " --StackTrace-- " + ex.StackTrace + "\n";

                int line = first.GetFileLineNumber();
                MethodBase method = first.GetMethod();
                message += " Line: " + line;
                message += " Function: " + method;
                message += "\n";

                WriteLogMessage(message, where, (int)MessageType.EXCEPTION);
                if (logMessage != "")
                    WriteLogMessage(logMessage, "", (int)MessageType.INFO);
            }
            catch (Exception ex2)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex2);
            }
        }

        /**zapsani zpravy do databaze*/
        public void DtbLog(string message, int msgtype)
        {
            DateTime time = DateTime.Now;
            try
            {
                // Without a connection from Init, the message is dropped without notice.
                if(m_connection!=null)
                    m_connection.WriteLog(message, m_id, time.Ticks, msgtype, time.ToString("HH.mm.ss dd.MM.yyyy"));
            }
            catch(Exception ex) {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }
        /**zapsani zpravy do souboru*/
        public void FileLog(string message)
        {
            DateTime time = DateTime.Now;
            
            // Ensure that only one thread can execute  
            // this block of code at a time.  
            if (Monitor.TryEnter(Locker) && m_fileName!=null)
            {
                try
                {
                    string appendString;
                    lock (m_bufferLocker)
                    {
                        // The buffer is read and cleared inside one lock, so a thread buffering at
                        // the same moment cannot add a line between the read and the clear.
                        appendString = BufferAppendstring + string.Format("{0:HH.mm.ss dd.MM.yyyy} - {1} - {2}{3}", time, m_id, message, Environment.NewLine);
                        BufferAppendstring = "";
                    }
                    File.AppendAllText(m_fileName, appendString);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(string.Format("{0} EX>>>  ", "FileLog") + ex);
                }
                finally
                {
                    // Ensure that the lock is released.  
                    Monitor.Exit(Locker);
                }
            }
            else
            {
                lock (m_bufferLocker)
                    BufferAppendstring += string.Format("{0:HH.mm.ss dd.MM.yyyy} - {1} - {2}{3}", time, m_id, message, Environment.NewLine);
            }
        }
        /// <summary>
        /// Deletes every file in the directory, log or not, whose last write date is before today
        /// minus the given months and days. With the defaults, a file last written on the same
        /// calendar day one month back is kept, and one from the day before that is deleted.
        /// Exceptions are not caught here.
        /// </summary>
        public void RemoveLogsOlderThan(int months = 1, int days = 0)
        {
            string[] logFiles = Directory.GetFiles(m_fileDirectory);
            DateTime dtmCompareDate;

            dtmCompareDate = DateTime.Now.Date.AddMonths(-months).AddDays(-days);

            foreach (string filePath in logFiles)
            {
                FileInfo file = new FileInfo(filePath);
                DateTime dtmFileDate = file.LastWriteTime.Date;

                if (DateTime.Compare(dtmFileDate, dtmCompareDate) < 0 /* t1 < t2 */ )
                {
                    File.Delete(file.FullName);
                }
            }
        }
    }
}
