using System.Windows;
using TeleprompterApp.Models;
using TeleprompterApp.Services;

namespace TeleprompterApp
{
    public partial class App : Application
    {
        /// <summary>
        /// Created when the class is first touched, so windows can read licence state even if
        /// Initialize below throws.
        /// </summary>
        public static LicenseManager LicenseManager { get; } = new LicenseManager();
        public static ScriptLibrary Library { get; private set; } = new ScriptLibrary();

        /// <summary>
        /// The recording-detection service, started once at app launch and
        /// stopped when the app exits.
        /// </summary>
        public static RecordingDetectionService? RecordingDetectionService { get; private set; }

        /// <summary>Set when the stored library could not be read; it is then not saved over.</summary>
        private static bool _libraryUnread;

        /// <summary>Persist the library to disk; a failure is shown and the changes stay in memory.</summary>
        public static void SaveLibrary()
        {
            if (_libraryUnread) return;
            try { TeleprompterApp.Services.ScriptStore.Save(Library); }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save the script library:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Any licence-loading failure is swallowed so the app still starts; the manager then
            // keeps whatever state its constructor gave it.
            try { LicenseManager.Initialize(); } catch { }

            // Load the on-disk library before any window reads it. An unreadable file is reported
            // and left as it is: the empty library used instead is not saved over it.
            try { Library = TeleprompterApp.Services.ScriptStore.Load(); }
            catch (Exception ex)
            {
                _libraryUnread = true;
                MessageBox.Show("Could not read the script library:\n" + ex.Message +
                    "\n\nThe file is left as it is: changes to the library are not saved in this session.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // If construction throws, RecordingDetectionService stays null; if Start throws, it
            // stays set but may not be running.
            try
            {
                RecordingDetectionService = new RecordingDetectionService();
                RecordingDetectionService.Start();
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Null-conditional because the service may never have been created at startup;
                // Stop runs before Dispose so the watcher is halted first.
                RecordingDetectionService?.Stop();
                RecordingDetectionService?.Dispose();
            }
            catch { }
            // Runs even if stopping the service throws, because that failure is caught above.
            base.OnExit(e);
        }
    }
}
