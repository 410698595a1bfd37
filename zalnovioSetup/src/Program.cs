/*
 * Starts the setup process in one of two modes. A lone --clean-update-cache argument runs the
 * update cache cleanup and returns its code. Otherwise the first argument must name an existing
 * state file, and a second --preview argument skips binding to a parent installer. Bad arguments
 * and startup exceptions return 2.
 */
using System;
using System.IO;
using System.Windows;

namespace zalnovio.Setup
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--clean-update-cache")
                return UpdateCacheCleanup.Clean(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData));
            if (args.Length < 1 || !File.Exists(args[0])) return 2;
            bool preview = args.Length == 2 && args[1] == "--preview";
            try
            {
                Application application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                using (SetupWindowController controller = new SetupWindowController(new SetupState(args[0]), preview))
                    return application.Run(controller.Window);
            }
            catch (Exception error)
            {
                // The error text is recorded under UiError on a best-effort basis; a failure to
                // write it is ignored, so the exit code stays 2.
                try { new SetupState(args[0]).Write("UiError", error.Message); }
                catch { }
                return 2;
            }
        }
    }
}
