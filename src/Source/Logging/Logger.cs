using System;
using System.IO;
using Talvavan.CommonUtils;

namespace Talvavan.Logging
{
    /// <summary>
    /// Writes the application's log lines to the console and to a log file under the PCAT temp folder.
    /// </summary>
    public static class Logger
    {
        private static readonly object syncObject = new object();
        private static StreamWriter logWriter = null;

        public static void Initialize(string applicationName)
        {
            lock (syncObject)
            {
                try
                {
                    string logFolder = Path.Combine(Constants.PcatTempFolder(), "Logs");
                    Directory.CreateDirectory(logFolder);
                    string logFilePath = Path.Combine(logFolder, string.Format("{0}_{1}_{2}.log", applicationName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), System.Diagnostics.Process.GetCurrentProcess().Id));
                    logWriter = new StreamWriter(logFilePath, true) { AutoFlush = true };
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to open the log file - " + ex.Message);
                }
            }
        }

        public static void LogDebug(string message, string category = "DEBUG")
        {
            Write(category, message);
        }

        public static void LogInfo(string message, string category = "INFO")
        {
            Write(category, message);
        }

        public static void LogWarning(string message, string category = "WARNING")
        {
            Write(category, message);
        }

        public static void LogError(string message, string category = "ERROR")
        {
            Write(category, message);
        }

        public static void LogException(Exception ex, string message = null)
        {
            Write("EXCEPTION", (string.IsNullOrEmpty(message) ? string.Empty : message + " - ") + ex);
        }

        public static void Stop()
        {
            lock (syncObject)
            {
                if (logWriter != null)
                {
                    logWriter.Dispose();
                    logWriter = null;
                }
            }
        }

        private static void Write(string category, string message)
        {
            string line = string.Format("{0} [{1}] {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), category, message);
            lock (syncObject)
            {
                Console.WriteLine(line);
                logWriter?.WriteLine(line);
            }
        }
    }
}
