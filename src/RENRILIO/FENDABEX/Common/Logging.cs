using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace RENRILIO.FENDABEX.Common
{
    /// <summary>
    /// The service's log: one logger per process, writing timestamped lines to the service log
    /// file (appSettings "LogFile", relative to the program folder; default WinClusterSvc.log)
    /// and, during a COM call, also to the log file the caller named. Debug lines are written
    /// when appSettings "DebugLevel" is above 0, or while a caller has asked for them.
    /// </summary>
    public class Logging
    {
        private static readonly object sync = new object();
        private static Logging instance;

        private readonly string logFilePath;
        private readonly bool configDebug;
        private bool pluginDebug;
        private StreamWriter serviceLog;
        private StreamWriter alternateLog;

        private Logging()
        {
            string file = ConfigurationManager.AppSettings["LogFile"];
            logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, String.IsNullOrEmpty(file) ? "WinClusterSvc.log" : file);
            int level;
            configDebug = Int32.TryParse(ConfigurationManager.AppSettings["DebugLevel"], out level) && level > 0;
        }

        /// <summary>
        /// Returns the process's logger, creating it on first use.
        /// </summary>
        public static Logging LogCreate()
        {
            lock (sync)
            {
                return instance ?? (instance = new Logging());
            }
        }

        /// <summary>
        /// Closes the log files; the next LogCreate opens them again.
        /// </summary>
        public static void CloseLog()
        {
            lock (sync)
            {
                if (instance != null)
                {
                    instance.CloseAlternateLogFile();
                    if (instance.serviceLog != null)
                        instance.serviceLog.Dispose();
                    instance = null;
                }
            }
        }

        /// <summary>
        /// Lines are written to logFileName as well until CloseAlternateLogFile. A name without a
        /// folder is put in the service log's folder; an empty name sets no file.
        /// </summary>
        public void SetAlternateLogFile(string logFileName)
        {
            lock (sync)
            {
                CloseAlternateLogFile();
                if (!String.IsNullOrEmpty(logFileName))
                    alternateLog = Open(Path.Combine(Path.GetDirectoryName(logFilePath), logFileName));
            }
        }

        public void CloseAlternateLogFile()
        {
            lock (sync)
            {
                if (alternateLog != null)
                    alternateLog.Dispose();
                alternateLog = null;
            }
        }

        /// <summary>
        /// The caller's debug flag: true writes Debug lines until ResetDebugFromPlugin.
        /// </summary>
        public void EnableDebugFromPlugin(bool debug)
        {
            pluginDebug = debug;
        }

        public void ResetDebugFromPlugin()
        {
            pluginDebug = false;
        }

        public void Debug(string message)
        {
            if (configDebug || pluginDebug)
                Write("DEBUG", message);
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, message);
            lock (sync)
            {
                if (serviceLog == null)
                    serviceLog = Open(logFilePath);
                serviceLog.WriteLine(line);
                if (alternateLog != null)
                    alternateLog.WriteLine(line);
            }
        }

        private static StreamWriter Open(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
    }
}
