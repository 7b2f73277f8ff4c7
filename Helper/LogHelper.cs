/*
 * A static trace logger whose output target comes from the "Type" and "Path" app settings in the
 * executable's config file. Every public write builds a timestamped line and passes it to Write.
 * Write calls Init each time, and Init runs GetConfig until setup succeeds. Setup then uses the
 * existing Trace listeners, adds a file listener on a truncated or appended log file, or clears
 * all listeners. Static fields carry the resolved path, the open stream and the ready/output flags
 * between calls. Exceptions are reformatted with shortened source paths, and caller method or
 * file/line details are found by walking the stack past LogHelper frames.
 */
using System;
using System.IO;
using System.Configuration;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Helper
{

    public static class LogHelper
    {
        /// <summary>
        /// The integer values are what the "Type" setting must contain; GetConfig's 0–3 range check
        /// and its cast back to OutType both rely on them.
        /// </summary>
        public enum OutType
        {
            /// <summary>
            /// Also the result whenever the configuration cannot be read or parsed.
            /// </summary>
            None =0,

            /// <summary>
            /// 调试输出
            /// </summary>
            DeBug = 1,
            /// <summary>
            /// 文件输出
            /// </summary>
            FileOut = 2,
            /// <summary>
            /// 文件追加式输出
            /// </summary>
            FileOutAppend = 3
        }

        private static string outPath = "";                                 //输出路径
        private static string outTypeText = "";                             //输出类型
        private static string logName = "Log.txt";                          //日志文件名
        private static bool isReady = false;                                //是否已经初始化
        private static bool isOutPut = false;                               //是否可以输出

        /// <summary>
        /// Base folder for the default "Log" directory used by every fallback in GetConfig.
        /// </summary>
        private static string currentPath = AppDomain.CurrentDomain.BaseDirectory;
        private static TextWriterTraceListener logListener;
        /// <summary>
        /// Kept in static fields so the stream and listener stay referenced after Init returns;
        /// nothing in this class closes them.
        /// </summary>
        private static FileStream fileStream = null;

        #region 初始化

        private static void Init()
        {
            // Setup happens at most once after it succeeds. For None, isReady stays false, so the
            // configuration is read again on every later write.
            if (false == isReady)
            {
                // GetConfig also sets outPath as a side effect, which the file cases below read,
                // so it must run before them.
                OutType outType = GetConfig();

                switch (outType)
                {
                    // Clears every listener in Trace.Listeners, including the default one and any
                    // added elsewhere in the process.
                    case OutType.None:
                        isReady = false;
                        isOutPut = false;
                        Trace.Listeners.Clear();
                        break;

                    // No listener is added; output goes to whatever listeners Trace already has.
                    case OutType.DeBug:
                        isReady = true;
                        isOutPut = true;
                        Trace.AutoFlush = true;
                        break;

                    case OutType.FileOut:
                        // FileMode.Create truncates an existing log on the first write of each
                        // run, and FileShare.ReadWrite lets other processes open the file
                        // meanwhile. An exception here is not caught in Init or Write, so it
                        // reaches the caller, and isReady stays false so the next write retries.
                        fileStream = File.Open(outPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        logListener = new TextWriterTraceListener(fileStream);
                        Trace.Listeners.Add(logListener);
                        Trace.AutoFlush = true;
                        isReady = true;
                        isOutPut = true;
                        break;

                    case OutType.FileOutAppend:
                        // Same as FileOut except earlier log content is kept and new lines are
                        // added at the end.
                        fileStream = File.Open(outPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        logListener = new TextWriterTraceListener(fileStream);
                        Trace.Listeners.Add(logListener);
                        Trace.AutoFlush = true;
                        isReady = true;
                        isOutPut = true;
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// 获取配置文件信息，如输出类型，输出路径
        /// </summary>
        private static OutType GetConfig()
        {
            try
            {
                // Everything in this outer try maps failures to None, e.g. a missing "Type" key
                // (its Settings entry is null) or non-numeric text that Convert.ToInt32 rejects.
                Configuration cfa = ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath);
                AppSettingsSection app = cfa.AppSettings;
                if (app != null)
                {
                    outTypeText = app.Settings["Type"].Value;
                
                    // "5" or "-1" gives None here, and outPath keeps its previous value.
                    if (Convert.ToInt32(outTypeText) < 0 || Convert.ToInt32(outTypeText) > 3) //判断输出类型是否正确
                    {
                        return OutType.None;
                    }
                    
                    try
                    {
                        // A missing "Path" key throws here and lands in the inner catch, which
                        // uses the default folder.
                        outPath = app.Settings["Path"].Value;              //获取配置中的带路径文件名
                        if (outPath == "")                                 //当配置中的带路径文件名没有时，输出路径设置为当前路径+“Log”
                        {
                            // Default target: BaseDirectory + "Log", created if absent, then
                            // "\Log.txt" appended.
                            outPath = currentPath + "Log";
                            if (false == Directory.Exists(outPath))
                            {
                                Directory.CreateDirectory(outPath);
                            }
                            outPath += "\\" + logName;
                        }
                        else                                                  //当配置中的带路径文件名不为空时
                        {
                            // Path is only resolved for types 2 and 3. For 0 and 1 the raw setting
                            // stays in outPath, which those types never open.
                            if (Convert.ToInt32(outTypeText) != (int)OutType.None)
                            { 
                                if (Convert.ToInt32(outTypeText) != (int)OutType.DeBug)
                                {
                                    // The Path setting names a folder, not a file; logName is
                                    // always appended to it.
                                    if (outPath.Contains("%") == true)             //当配置文件名中含有一些特殊标示符，如%user%时，通过函数进行转换
                                    {
                                        outPath = System.Environment.ExpandEnvironmentVariables(outPath);
                                        // ExpandEnvironmentVariables leaves undefined %NAME%
                                        // tokens in place, so any remaining % is treated as a
                                        // failed expansion.
                                        if (outPath.Contains("%") == true)         //当转换后错误时，输出到当前目录的“Log”目录下
                                        {
                                            outPath = currentPath + "Log";
                                            if (false == Directory.Exists(outPath))
                                            {
                                                Directory.CreateDirectory(outPath);
                                            }
                                            outPath += "\\" + logName;
                                        }
                                        else
                                        {
                                            // E.g. "%TEMP%\App" expands to a concrete folder,
                                            // which is created if missing before "\Log.txt" is
                                            // added.
                                            if (false == Directory.Exists(outPath))
                                            {
                                                DirectoryInfo dir = Directory.CreateDirectory(outPath);
                                                if (dir == null)
                                                {
                                                    outPath = currentPath + "Log\\" + logName;
                                                }
                                            }
                                            outPath = outPath + "\\" + logName;
                                        }
                                    }
                                    else
                                    {
                                        // A plain folder path is created if missing and gets
                                        // "\Log.txt" appended.
                                        if (false == Directory.Exists(outPath))
                                        {
                                            DirectoryInfo dir = Directory.CreateDirectory(outPath);
                                            if (dir == null)
                                            {
                                                outPath = currentPath + "Log\\" + logName;
                                            }
                                        }
                                        outPath = outPath + "\\" + logName;

                                    }
                                }
                            }
                        }
                     
                    }
                    catch (Exception)
                    {
                        // Any failure while resolving the configured folder, such as a denied
                        // CreateDirectory, falls back to the default. If this fallback itself
                        // throws, the outer catch returns None.
                        outPath = currentPath + "Log";
                        if (false == Directory.Exists(outPath))
                        {
                            Directory.CreateDirectory(outPath);
                        }
                        outPath += "\\" + logName;
                    }
                    // Type was already checked as a number from 0 to 3, so this cast always gives
                    // a declared member.
                    return (OutType)Convert.ToInt32(outTypeText);
                    

                }
                else
                {
                    return OutType.None;
                }
            }
            catch (Exception)
            {
                return OutType.None;
            }

        }

        #endregion

        /// <summary>
        /// 检查方法参数是否为null
        /// </summary>
        /// <param name="args">参数</param>
        private static void CheckParamsNull(params object[] args)
        {
            // Nulls are replaced in place in the caller's array. string.Format would otherwise
            // print nothing for them; this way the log shows the word Null.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null)
                {
                    args[i] = "Null";
                }
            }
        }

        #region 日志写入

        /// <summary>
        /// Write的辅助方法
        /// </summary>
        /// <param name="format">格式字符串</param>
        /// <param name="args">参数</param>
        private static void Write(string format, params object[] args)
        {
            // Runs on every write; once isReady is true it costs only the flag check.
            Init();
            if (isOutPut == false)
            {
                return;
            }
            try
            {
                CheckParamsNull(args);
                Trace.WriteLine(string.Format(format, args));
            }
            catch (Exception ex)
            {
                // A bad format, e.g. "{2}" with two arguments, goes straight to the listeners as
                // raw text and again as a timestamped entry through WriteException.
                Trace.Write(ex);
                WriteException(ex);
            }

        }

        /// <summary>
        /// 通过管理器写日志异常
        /// </summary>
        /// <param name="ex"></param>
        public static void WriteException(Exception ex)
        {
            // With an empty caption the entry starts with a line break right after the timestamp
            // prefix.
            WriteException(ex, string.Empty);
        }

        /// <summary>
        /// 通过管理器写日志异常
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="caption"></param>
        private static void WriteException(Exception ex, string caption)
        {
            if (ex == null)
            {
                return;
            }

            StringBuilder info = new StringBuilder(caption);
            info.AppendLine();
            string temp = ex.ToString();
            string lineNumber = null;
            // Each CRLF-terminated line is appended with its terminator, so the layout of
            // ex.ToString() is kept. The final unterminated line is handled after the loop.
            while (-1 != temp.IndexOf("\r\n"))
            {
                lineNumber = null;
                string line = temp.Substring(0, temp.IndexOf("\r\n") + 2);
                try
                {
                    lineNumber = line.Substring(line.LastIndexOf(" "));
                    Convert.ToInt32(lineNumber);
                    // Example: "   at A.B() in C:\src\x\F.cs:line 12" keeps "   at A.B() in " and
                    // then adds "F.cs:line 12". The cut point driveLetterIndex is one before the first
                    // colon, which is where the drive letter sits.
                    string pathPart = line.Substring(0, line.LastIndexOf("\\"));
                    int lastSeparator = pathPart.LastIndexOf("\\");
                    // A line with no colon gives -2 here and one with no backslash gives -1 above,
                    // so Substring throws and the line is kept as it was.
                    int driveLetterIndex = line.IndexOf(":") - 1;
                    string beforePath = line.Substring(0, driveLetterIndex);
                    string fileAndLine = line.Substring(lastSeparator + 1);
                    line = beforePath + fileAndLine;
                }
                catch
                { }
                temp = temp.Substring(temp.IndexOf("\r\n") + 2);
                info.Append(line);
            }
            lineNumber = null;
            try
            {
                // Same shortening for the last line, which has no CRLF.
                lineNumber = temp.Substring(temp.LastIndexOf(" "));
                Convert.ToInt32(lineNumber);
                string pathPart = temp.Substring(0, temp.LastIndexOf("\\"));
                int lastSeparator = pathPart.LastIndexOf("\\");
                int driveLetterIndex = temp.IndexOf(":") - 1;
                string beforePath = temp.Substring(0, driveLetterIndex);
                string fileAndLine = temp.Substring(lastSeparator + 1);
                temp = beforePath + fileAndLine;
            }
            catch
            { }
            info.Append(temp);

            // The inner exception is already part of ex.ToString(), so it is not added again.
            // The exception goes through the normal timestamped path, so it is dropped when output
            // is disabled, just like any other message.
            WriteWithTime(info.ToString());
        }

        #endregion

        #region 日志输出

        // 输出消息
        private const string formatDateTime = ("[yyyy-MM-dd HH:mm:ss.fff]");
        /// <summary>
        /// {0} receives the bracketed timestamp and {1} the message, e.g. DEMO[time]| hello.
        /// </summary>
        private const string formatMessage = "DEMO{0}| {1}";

        /// <summary>
        /// 带时间的消息输出
        /// </summary>
        /// <param name="message">消息内容</param>
        public static void WriteWithTime(string message)
        {
            // The brackets in formatDateTime are copied literally, and DateTime.Now gives local
            // time with milliseconds.
            Write2Param(DateTime.Now.ToString(formatDateTime), message);
        }

        /// <summary>
        /// 对象输出
        /// </summary>
        /// <param name="message">消息内容</param>
        public static void WriteWithTime(object message)
        {
            // string.Format uses the object's ToString, and a null object becomes "Null" through
            // CheckParamsNull.
            Write2Param(DateTime.Now.ToString(formatDateTime), message);
        }

        /// <summary>
        /// 带格式的输出
        /// </summary>
        /// <param name="format">格式字符串</param>
        /// <param name="args">参数</param>
        public static void WriteWithTime(string format, params object[] args)
        {
            try
            {
                CheckParamsNull(args);
                // The message is formatted here and then passed as an argument, so braces in the
                // result are not treated as format items again.
                WriteWithTime(string.Format(format, args));
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
                WriteException(ex);
            }
        }
        /// <summary>
        /// Inside the class, two string arguments bind to this overload rather than the params one.
        /// Outside it is inaccessible, so two strings reach the public params overload.
        /// </summary>
        private static void WriteWithTime(string message, string format)
        {
            Write2Param(DateTime.Now.ToString(formatDateTime), message, format);
        }

        ///<summary>
        ///两个参数将字符串输出
        /// </summary>
        private static void Write2Param(object param1, object param2)
        {
            Write2Param(param1, param2, formatMessage);
        }

        ///<summary>
        ///两个参数将字符串输出
        /// </summary>
        private static void Write2Param(object param1, object param2, string format)
        {
            object[] args = new object[] { param1, param2 };
            Write(format, args);
        }

        #endregion
        
        #region Method Info

        /// <summary>
        /// 获取当前方法签名
        /// </summary>
        /// <returns>当前方法签名</returns>
        private static string GetCurrentMethodName()
        {
            string ret = "UnKnow";

            // false skips file and line capture, since only type and method names are needed.
            StackTrace strace = new StackTrace(false);

            // Frame 0 is the innermost call, so the first frame outside LogHelper is the code that
            // called WriteWithMethod.
            for (int i = 0; i < strace.FrameCount; i++)
            {
                StackFrame sframe = strace.GetFrame(i);
                MethodBase mbase = sframe.GetMethod();
                Type dtype = mbase.DeclaringType;
                if (dtype != typeof(LogHelper))
                {
                    ret = mbase.DeclaringType.FullName + "." + mbase.Name;
                    break;
                }
            }

            return ret;
        }

        public static void WriteWithMethod(string message)
        {
            // Produces e.g. DEMO[time][Ns.Type.Method]| message, using the private overload with
            // formatMessageWithMethod.
            WriteWithTime(string.Format("[{0}]| {1}", GetCurrentMethodName(), message), formatMessageWithMethod);
        }


        /// <summary>
        /// No separator between the parts because the message passed in already starts with its own
        /// bracketed prefix.
        /// </summary>
        private const string formatMessageWithMethod = "DEMO{0}{1}";

        #endregion


        #region File Info

        public static void WriteWithFileInfo(string message)
        {
            // Gives e.g. DEMO[time][file][12Line][Ns.Type.Method]| message.
            WriteWithTime(string.Format("{0}| {1}", GetCurrentFileInfo(), message), formatMessageWithMethod);
        }


        private static string GetCurrentFileInfo()
        {
            string ret = "UnKnow";
            
            StringBuilder sb = new StringBuilder();
            // true collects file names and line numbers, which need debug symbols. Without them
            // GetFileName returns null, printed as "[]", and the line number is 0, printed as
            // "[0Line]".
            StackTrace strace = new StackTrace(true);

            for (int i = 0; i < strace.FrameCount; i++)
            {
                StackFrame sframe = strace.GetFrame(i);
                MethodBase mbase = sframe.GetMethod();
                Type dtype = mbase.DeclaringType;
                if (dtype != typeof(LogHelper))
                {
                    sb.AppendFormat("[{0}]", sframe.GetFileName());
                    sb.AppendFormat("[{0}Line]", sframe.GetFileLineNumber());
                    sb.AppendFormat("[{0}.{1}]", mbase.DeclaringType.FullName, mbase.Name);
                    ret = sb.ToString();
                    break;
                }
            }
            return ret;
        }

        #endregion

    }
}
