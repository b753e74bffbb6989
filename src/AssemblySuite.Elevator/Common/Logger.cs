using System;
using System.IO;

namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// Appends to the product's installation log in its base path, the file the Installer writes
    /// too, in the same form but tagged [ELEVATOR].
    /// </summary>
    public class Logger
    {
        private readonly string logFilePath;

        private Logger(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        /// <summary>
        /// basePath is LocalApplicationData\RALVOVIA\&lt;product&gt;, so the log is
        /// &lt;product&gt;_Installation.log there.
        /// </summary>
        public static Logger ForElevator(string basePath)
        {
            return new Logger(Path.Combine(basePath, $"{Path.GetFileName(basePath)}_Installation.log"));
        }

        public void Log(string message, Exception ex)
        {
            // An empty exception message logs only the stack trace.
            Log(ex is null
                ? message
                : message + Environment.NewLine + (string.IsNullOrEmpty(ex.Message) ? ex.StackTrace : ex.Message + Environment.NewLine + ex.StackTrace));
        }

        /// <summary>
        /// A failed write is swallowed, so logging never stops the Elevator.
        /// </summary>
        public void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                using (var stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [ELEVATOR] " + message);
                }
            }
            catch
            {
                // Ignored
            }
        }
    }
}
