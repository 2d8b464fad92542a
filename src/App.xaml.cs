/*
 * Starts the log viewer and reports errors that nothing else caught. Startup honours a help
 * request, then loads the settings, offering to back up and recreate a damaged config file, and
 * opens the main window with the command-line arguments. Unhandled dispatcher exceptions are shown
 * in a message box and marked handled. The app keeps running after them except when a missing
 * dependency is detected.
 */
namespace Rendario.Infra.LogViewer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using Rendario.Infra.LogViewer.Classes;
    
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Only an exact FileNotFoundException raised from mscorlib counts as a failed dependency
        /// load and ends the app; every other exception just shows its message and stack trace.
        /// </summary>
        private void ApplicationDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var text = string.Empty;
            bool shutdown = false;
            if (e.Exception.GetType() == typeof(FileNotFoundException) && e.Exception.Source == "mscorlib")
            {
                var missingDLLs = new List<string>();
                // This relative name resolves against the current directory. If the wrapper
                // assembly is there, the native runtime libraries are blamed instead; for example,
                // if only msvcr100.dll is absent, the message lists that one name before the
                // redistributable hint.
                if (File.Exists("LogReaderAPI.NET.dll"))
                {
                    missingDLLs = GetMissingDLLs();
                    text = "Missing DLLs: \n";
                    foreach (string missingDLL in missingDLLs)
                        text += missingDLL + "\n";
                    text += "Please check, that you have \"Microsoft Visual C++ 2010 Redistributable\" installed.";
                }
                else
                    text = "Dependency assembly LogReaderAPI.NET.dll is missing.";
                shutdown = true;
            }
            else if (e.Exception.InnerException != null)
            {
                text = string.Format("Unhandled exception caught {0}.\n {1}.\n {2}", e.Exception.Message, e.Exception.InnerException.Message, e.Exception.StackTrace);
            }
            else
            {
                text = string.Format("Unhandled exception caught {0}.\n {1}", e.Exception.Message, e.Exception.StackTrace);
            }

            MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps WPF from ending the process, so the app shuts
            // down only when the dependency branch set the flag.
            e.Handled = true;

            if (shutdown)
            {
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Checks the four library names in a fixed order and returns those that
        /// Helpers.CheckLibraryAvailable rejects; an empty list means all four were found.
        /// </summary>
        private List<string> GetMissingDLLs()
        {
            List<string> missingDLLs = new List<string>();
            if (!Helpers.CheckLibraryAvailable("msvcp100.dll"))
                missingDLLs.Add("msvcp100.dll");
            if (!Helpers.CheckLibraryAvailable("msvcp100d.dll"))
                missingDLLs.Add("msvcp100d.dll");
            if (!Helpers.CheckLibraryAvailable("msvcr100.dll"))
                missingDLLs.Add("msvcr100.dll");
            if (!Helpers.CheckLibraryAvailable("msvcr100d.dll"))
                missingDLLs.Add("msvcr100d.dll");
            return missingDLLs;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The return keeps startup from going on to build a window after Shutdown has been
            // requested.
            if (CommandLineManager.CheckHelpRequest(e.Args))
            {
                Current.Shutdown();
                return;
            }

            var settings = new LogViewerSettings();
            MainWindow win;
            try
            {
                var readSettings = LogViewerSettings.ReadSettings();
                settings.ApplySettings(readSettings);
            }
            catch (System.Xml.XmlException)
            {
                // Yes moves the damaged file aside, writes a defaults file and goes on with the
                // defaults; No shuts down before any window exists.
                var result = MessageBox.Show("Damaged config file. Recreate default?\n-'Yes' will move the damaged file to: '" + LogViewerSettings.BackupSettingsPath + "'.\n\n-'No' will abort LogViewer startup.", "Error", MessageBoxButton.YesNo, MessageBoxImage.Error);
                if (result == MessageBoxResult.Yes)
                {
                    LogViewerSettings.BackupSettings();
                    settings.Save();        // create default settings file
                }
                else
                {
                    Current.Shutdown();
                    return;
                }
            }
            win = new MainWindow(settings, e.Args);
            win.Show();
        }
    }
}
