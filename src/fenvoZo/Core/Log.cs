/*
 * Two separate logging paths. LiteLog is a singleton: after Init has set a folder and a name, it
 * appends each message to a daily text file under the common application data folder and echoes it
 * to the console, with every write running under one static lock. Log is a static wrapper over
 * log4net. Its static constructor either reuses appenders already attached to the root or builds a
 * coloured console appender and Debug, Info and Error rolling files. Initilize then sets the root
 * threshold. LogHelper gives the shared logs root and a truncation helper, and Log can also
 * flatten an object's properties into one log string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace fenvoZo.Core
{
    /// <summary>
    /// A simple file logger that does not depend on log4net. It opens, writes and closes its file
    /// once per message.
    /// </summary>
    public class LiteLog
    {
        /// <summary>
        /// The constructor is private, so this is the only instance. Init must be called on it
        /// before any message is written.
        /// </summary>
        public static LiteLog Default = new LiteLog();
        
        /// <summary>
        /// Static lock held for the whole open-write-close cycle in Write. Two threads in this
        /// process therefore never have the daily file open at the same time.
        /// </summary>
        private static readonly object _Locker = new object();

        private string _DirectoryName;
        private string _LogFileName;
        /// <summary>
        /// Stays false until Init runs. Write drops every message before that, including the
        /// console echo.
        /// </summary>
        private bool _Initialized = false;

        private LiteLog()
        {
        }

        /// <summary>
        /// Only stores settings; no folder or file is touched until the first Write. logDir becomes
        /// a subfolder beneath the common application data logs root, and appName becomes the file
        /// prefix. Calling Init again replaces both.
        /// </summary>
        public void Init(string logDir, string appName)
        {
            // C:\ProgramData
            this._DirectoryName = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "calnovia", "Logs", logDir);
            this._LogFileName = appName;
            this._Initialized = true;
        }
        
        /// <summary>
        /// Opens today's log file for appending. It is called once per message, so a new file
        /// starts as soon as the local date changes.
        /// </summary>
        private StreamWriter CreateStreamWriter()
        {
            if (!Directory.Exists(this._DirectoryName))
            {
                // A plain file sitting at the folder path would make CreateDirectory fail, so it
                // is removed first.
                if (File.Exists(this._DirectoryName)) File.Delete(this._DirectoryName);
            }
            if (!Directory.Exists(this._DirectoryName))
            {
                Directory.CreateDirectory(this._DirectoryName);

                // 定义目录权限
                System.Security.AccessControl.FileSystemAccessRule fsar = new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl, //权限
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, //继承标志，用于控制子文件夹、文件
                    System.Security.AccessControl.PropagationFlags.InheritOnly,
                    System.Security.AccessControl.AccessControlType.Allow);
                // The rule grants the Everyone SID full control with container and object
                // inheritance and InheritOnly propagation. It therefore applies to files and
                // subfolders created inside the folder but not to the folder entry itself. The
                // rule is added only when the folder is newly created here.
                System.Security.AccessControl.DirectorySecurity ds = System.IO.Directory.GetAccessControl(this._DirectoryName);

                ds.AddAccessRule(fsar);
                Directory.SetAccessControl(this._DirectoryName, ds);


            }
            // Example: appName "agent" gives agent-yyyy-MM-dd.log with the current local date, so
            // there is one file per day per app name.
            var fileName = Path.Combine(this._DirectoryName, $"{this._LogFileName}-{DateTime.Now:yyyy-MM-dd}.log");
            // OpenOrCreate keeps the existing content. The seek below moves to the end, so new
            // lines are appended instead of overwriting from offset zero.
            var stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            
            var stw = new StreamWriter(stream);
            stw.BaseStream.Seek(0, SeekOrigin.End);
            return stw;
        }

        /// <summary>
        /// Flushes buffered text to the file, then closes the writer together with its stream.
        /// </summary>
        private void CloseStreamWriter(StreamWriter stw)
        {
            stw.Flush();
            stw.Close();
        }

        /// <summary>
        /// Only labels lines: the name is written as text, e.g. [Warn]. No level filtering happens
        /// anywhere in LiteLog.
        /// </summary>
        private enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error
        }

        /// <summary>
        /// A failure opening or writing the file is printed to the console and swallowed, and the
        /// message is still echoed afterwards, all inside the lock. The file line carries the
        /// level, e.g. "yyyy/MM/dd HH:mm:ss, [Info] text"; the console copy leaves the level out.
        /// </summary>
        private void Write(string txt, LogLevel level = LogLevel.Info)
        {
            if(!this._Initialized) return;
            lock (_Locker)
            {
                try
                {
                    using (var stw =CreateStreamWriter())
                    {
                        // 不用加方括号，方便被其他代码分割
                        stw.WriteLine($"{DateTime.Now:yyyy/MM/dd HH:mm:ss}, [{level}] {txt}");
                        CloseStreamWriter(stw);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot write to log file: "+e.Message);
                }

                Console.WriteLine($"{DateTime.Now:yyyy/MM/dd HH:mm:ss} {txt}");
            }
        }

        public void Debug(string txt)
        {
            Write(txt, LogLevel.Debug);
        }

        public void Info(string txt)
        {
            Write(txt, LogLevel.Info);
        }

        public void Warn(string txt)
        {
            Write(txt, LogLevel.Warn);
        }

        public void Error(string txt)
        {
            Write(txt, LogLevel.Error);
        }

        public void Exception(string txt, Exception ex)
        {
            // Appends the exception's ToString, which holds its type, message and stack trace,
            // directly after txt with no separator. A null exception adds nothing.
            Write(txt + ex?.ToString(), LogLevel.Error);
        }
    }

    public static class LogHelper
    {
        /// <summary>
        /// Keeps only the first 255 characters. Null and shorter strings come back unchanged.
        /// </summary>
        public static string ToLogShortString(this string content)
        {
            if (content != null && content.Length > 255)
            {
                return content.Substring(0, 255);
            }

            return content;
        }

        /// <summary>
        /// Root shared by both paths: LiteLog puts its logDir beneath it, and CreateNewAppender
        /// adds a folder per executable.
        /// </summary>
        public static string GetLogFolder()
        {
            var name = "Logs";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "calnovia", name);
        }
    }

    public class Log
    {
        /// <summary>
        /// Each write method below checks this field and prints to the console instead when it is
        /// null.
        /// </summary>
        public static ILog log;
        static string logFileNameWithoutExtension;
        static Encoding encoding;

        /// <summary>
        /// Non-null only when the static constructor built its own appenders. Initilize uses it to
        /// tell whether the root was configured elsewhere.
        /// </summary>
        static ColoredConsoleAppender consoleAppender ;
        static Log()
        {
            // Takes the log prefix from the running executable and drops a ".vshost" part, so the
            // debugger host and the real program share files. Example: Agent.exe gives Agent.
            var fileName = Process.GetCurrentProcess().MainModule.FileName.Replace(".vshost", "");
            logFileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName) ?? "";
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            //如果已经配置过控制台才初始化，解决升级时修过窗口方法引起
            if(hierarchy.Root.Appenders.Count > 0)
            {
                // The root already has appenders, so they are reused as they are. No console or
                // file appender is added, and consoleAppender and encoding stay null.
                log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            }
            else //为空是升级进程
            {
                #region 控制台
                // Console lines use the same layout as the files, coloured by level.
                consoleAppender= new ColoredConsoleAppender();
            PatternLayout consolePatternLayout = new PatternLayout();
            consolePatternLayout.ConversionPattern = "%date [%thread] [%-5level] %message%newline";
            consolePatternLayout.ActivateOptions();
            consoleAppender.Layout = consolePatternLayout;
            consoleAppender.AddMapping(new ColoredConsoleAppender.LevelColors() { Level = Level.Debug, ForeColor = ColoredConsoleAppender.Colors.Green });
            consoleAppender.AddMapping(new ColoredConsoleAppender.LevelColors() { Level = Level.Info, ForeColor = ColoredConsoleAppender.Colors.White });
            consoleAppender.AddMapping(new ColoredConsoleAppender.LevelColors() { Level = Level.Warn, ForeColor = ColoredConsoleAppender.Colors.Yellow });
            consoleAppender.AddMapping(new ColoredConsoleAppender.LevelColors() { Level = Level.Error, ForeColor = ColoredConsoleAppender.Colors.Red });
            consoleAppender.AddMapping(new ColoredConsoleAppender.LevelColors() { Level = Level.Fatal, ForeColor = ColoredConsoleAppender.Colors.Purple});

            consoleAppender.ActivateOptions();
            #endregion

            #region 文件

            // Kept in a static so Initilize can reuse it for a later Debug appender.
            encoding = Encoding.UTF8;
                // Three files fed by one source: Debug collects every level, Info takes Info and
                // above, and Error takes Error and Fatal. An Error event therefore lands in all
                // three.
                var appenderDebug = CreateNewAppender(logFileNameWithoutExtension, log4net.Core.Level.Debug, encoding);
                var appenderInfo = CreateNewAppender(logFileNameWithoutExtension, log4net.Core.Level.Info, encoding);
                var appenderError = CreateNewAppender(logFileNameWithoutExtension, log4net.Core.Level.Error, encoding);

                // Attaches all four appenders to the root. The root level is left to Initilize.
                BasicConfigurator.Configure(consoleAppender, appenderDebug, appenderInfo, appenderError);
                log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                #endregion
            }
        }

        /// <summary>
        /// 创建一个新的appender
        /// </summary>
        /// <param name="logFileNameWithoutExtension">不带后缀的logFileName，比如abc.exe日志名称是abc，如果是升级工具正常包可以带前缀iBotCEUpdate_abc</param>
        /// <param name="logLevel">日志级别，是大于等于</param>
        /// <param name="encoding"></param>
        /// <param name="subFolder">如果需要放到不带后缀的logFileName目录下   </param>
        /// <returns></returns>
        public static RollingFileAppender CreateNewAppender(string logFileNameWithoutExtension, Level logLevel, Encoding encoding,string subFolder="")
        {
            // Example: Agent with Info gives the prefix "Agent_INFO_". With the date pattern
            // below, the daily file is Agent_INFO_yyyy-MM-dd.log in Logs\Agent, or in
            // Logs\Agent\subFolder when one is given.
            var file = logFileNameWithoutExtension + "_" + logLevel.ToString()+"_";
            var rollingFileAppender = new RollingFileAppender();
            if (encoding != null) rollingFileAppender.Encoding = encoding;
            rollingFileAppender.AppendToFile = true;
             //单个日志文件大小上限
            rollingFileAppender.MaxFileSize = 10 * 1024 * 1024; // 10M
            //日志文件个数限制
            rollingFileAppender.MaxSizeRollBackups = -1; // -1 means Infinite, 0 means no log files, 1 means only one log file.
            //使用静态文件名
            rollingFileAppender.StaticLogFileName = false;
            // Composite rolls both by date and at the 10 MB size cap. Backups are unlimited, so
            // the appender never deletes old files.
            rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Composite;

            var logsFolder = LogHelper.GetLogFolder();
            //与logFileNameWithoutExtension相同
            var baseLogFolder = Path.Combine(logsFolder, logFileNameWithoutExtension);
            if (!string.IsNullOrEmpty(subFolder))
            {
                baseLogFolder = Path.Combine(logsFolder, logFileNameWithoutExtension, subFolder);
            }
            // The folder is created up front. Unlike LiteLog, no access rules are changed.
            if (!Directory.Exists(baseLogFolder))
            {
                Directory.CreateDirectory(baseLogFolder);
            }
            rollingFileAppender.File = Path.Combine(baseLogFolder, file);
            rollingFileAppender.DatePattern = "yyyy-MM-dd'.log'";

            PatternLayout patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date [%thread] [%-5level] %message%newline";
            patternLayout.ActivateOptions();
            rollingFileAppender.Layout = patternLayout;

            // Every branch sets the same range, logLevel through Fatal. For example, Level.Warn
            // would keep Warn, Error and Fatal.
            LevelRangeFilter param = new LevelRangeFilter();
            if (logLevel == Level.Debug)
            {
                param.LevelMin = Level.Debug;
                param.LevelMax = Level.Fatal;
                rollingFileAppender.AddFilter(param);
            }
            else if (logLevel == Level.Info)
            {
                param.LevelMin = Level.Info;
                param.LevelMax = Level.Fatal;
                rollingFileAppender.AddFilter(param);
            }
            else if (logLevel == Level.Error)
            {
                param.LevelMin = Level.Error;
                param.LevelMax = Level.Fatal;
                rollingFileAppender.AddFilter(param);
            }
            else
            {
                param.LevelMin = logLevel;
                param.LevelMax = Level.Fatal;
                rollingFileAppender.AddFilter(param);
            }

            // Applies all the settings above; the appender is returned ready to be passed to
            // BasicConfigurator.
            rollingFileAppender.ActivateOptions();
            return rollingFileAppender;
        }

        // 初始化log
        public static void Initilize(string level)
        {
            // An empty or unrecognised name, including "ERROR" and "FATAL", leaves the threshold
            // at All, so everything is logged.
            Level defaultLevel = Level.All;

            if (!string.IsNullOrEmpty(level))
            {
                switch (level.ToUpper())
                {
                    case "ALL":
                        defaultLevel = Level.All;

                        if (consoleAppender == null)//启动时已配置过日志，只补充Debug文件日志；否则静态构造已添加
                        {
                            // Reached only when the static constructor reused existing appenders.
                            // encoding is still null then, so CreateNewAppender leaves the
                            // appender's encoding unset.
                            var appenderDebug = CreateNewAppender(logFileNameWithoutExtension, log4net.Core.Level.Debug, encoding);
                            BasicConfigurator.Configure(appenderDebug);
                        }
                        break;
                    case "INFO":
                        defaultLevel = Level.Info;
                        break;
                    case "DEBUG":
                        defaultLevel = Level.Debug;
                        break;
                    case "WARN":
                        defaultLevel = Level.Warn;
                        break;
                }
            }
            ((Hierarchy)LogManager.GetRepository()).Root.Level = defaultLevel;
        }


        /// <summary>
        /// Same as Debug, except the message is cut to its first 5120 characters before logging.
        /// The console fallback prints it in full.
        /// </summary>
        public static void Varbose(string msg, [CallerMemberName] string memberName = "")
        {
            if (log is not null)
            {
                if (msg.Length > 5120)
                {
                    log.Debug("[" + memberName + "] " + msg.Substring(0, 5120));
                }
                else
                {
                    log.Debug("[" + memberName + "] " + msg);
                }
            }
            else
            {
                Console.WriteLine("[Debug][还未初始化就调用了日志][" + memberName + "] " + msg);
            }
        }

        /// <summary>
        /// The compiler fills in the caller's member name, which is prefixed in brackets. Example:
        /// a call from Load logs "[Load] text".
        /// </summary>
        public static void Debug(string msg, [CallerMemberName] string memberName = "")
        {
            if (log is not null)
            {
                log.Debug("[" + memberName + "] " + msg);
            }
            else
            {
                Console.WriteLine("[Debug][还未初始化就调用了日志][" + memberName + "] " + msg);
            }
        }


        public static void Info(string msg, [CallerMemberName] string memberName = "")
        {
            if (log is not null)
            {
                log.Info("[" + memberName + "] " + msg);
            }
            else
            {
                Console.WriteLine("[Info][还未初始化就调用了日志][" + memberName + "] " + msg);
            }
        }

        /// <summary>
        /// The file path and line number are captured but not written; only the member name is
        /// prefixed.
        /// </summary>
        public static void Warn(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (log is not null)
            {
                log.Warn("[" + memberName + "] " + msg);
            }
            else
            {
                Console.WriteLine("[Warn][还未初始化就调用了日志][" + memberName + "] " + msg);
            }
        }

        public static void Error(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (log is not null)
            {
                log.Error("[" + memberName + "] " + msg);
            }
            else
            {
                Console.WriteLine("[Error][还未初始化就调用了日志][" + memberName + "] " + msg);
            }

        }

        public static void Fatal(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (log is not null)
            {
                log.Fatal("[" + memberName + "] " + msg);
            }
            else
            {
                Console.WriteLine("[Fatal][还未初始化就调用了日志][" + memberName + "] " + msg);
            }

        }

        /// <summary>
        /// Writes two Error events: first the bracketed message, then only the exception's Message,
        /// without its type or stack trace. When log is null, only msg reaches the console.
        /// </summary>
        public static void Exception(string msg, Exception e, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (log is not null)
            {
                log.Error("[" + memberName + "] " + msg);
                log.Error("ERROR(exception): " + e.Message);

            }
            else
            {
                Console.WriteLine("[Error][还未初始化就调用了日志][" + memberName + "] " + msg);
            }

        }

        /// <summary>
        /// Joins the bracketed values with commas. Example: properties Name "a", Age 3 and Note
        /// null give "[a],[3]".
        /// </summary>
        public static string ToLogString<T>(T obj) where T : new()
        {
            return string.Join(",", ForeEachAttribute<T>(obj));
        }
        /// <summary>
        /// Reads every public property through reflection, in the order GetProperties returns them,
        /// and skips null values. If a getter throws, the error is logged and the values gathered
        /// so far are returned.
        /// </summary>
        public static List<string> ForeEachAttribute<T>(T obj) where T : new()
        {
            List<string> attributeValues = new List<string>();
            try
            {
                if (obj != null)
                {
                    PropertyInfo[] properties = obj.GetType().GetProperties();
                    foreach (PropertyInfo item in properties)
                    {
                        object objValue = item.GetValue(obj, null);
                        if (objValue != null)
                        {
                            attributeValues.Add("[" + objValue.ToString() + "]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($" reflection ForeEachAttribute error:{e}   objType{obj?.GetType().ToString()}");
            }
            return attributeValues;
        }
    }
}
