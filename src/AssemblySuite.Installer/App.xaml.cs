using System;
using System.IO;
using System.Windows;

namespace AssemblySuite.Installer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Installer Args.
        public static InstallerArguments Arguments;

        #region Override Event Handlers

        /// <summary>
        /// Fires on start up.  Arguments can be passed here to customize the application start up.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Set before base.OnStartup so anything it starts can already read Arguments.
            Arguments = new InstallerArguments(e.Args);
            Log("Started with arguments: " + string.Join(" ", e.Args));

            // Call the base event.
            base.OnStartup(e);
        }

        #endregion

        #region Logging
        
        public static void Log(string message, Exception ex)
        {
            if (ex is null)
            {
                Log(message);
            }
            else
            {
                // An empty exception message logs only the stack trace, avoiding a blank line.
                Log(message + Environment.NewLine + (String.IsNullOrEmpty(ex.Message) ? ex.StackTrace : ex.Message + Environment.NewLine + ex.StackTrace));
            }
        }

        /// <summary>
        /// Needs Arguments set, as the path is built outside the try; write failures are swallowed
        /// so logging never halts the installer.
        /// </summary>
        public static void Log(string message)
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [INSTALLER] " + message;

            /* Specify log path where files can also be read if elevated. */
            string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALVOVIA", Arguments.Product.ToString(), $"{Arguments.Product}_Installation.log");

            /* Attempt to write the log. */
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath) ?? string.Empty);
                // Append creates the file if missing; ReadWrite sharing lets other handles read or
                // write it meanwhile.
                using (FileStream stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.WriteLine(entry);
                }
            }
            catch
            {
                // Ignored
            }
        }

        #endregion
    }
}
