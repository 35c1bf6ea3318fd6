/*
 * Starts the desktop application by setting up logging from the command-line arguments, hooking
 * unhandled exceptions and writing a startup report before anything else. If a switch, matched
 * case-insensitively, is present, it opens the log folder and exits with 0 without starting the
 * UI. Otherwise it builds the Avalonia app and runs it with the classic desktop lifetime. Any
 * exception escaping startup or the run is written to a crash report and the process exits with 1.
 */
using System;
using System.Linq;
using Avalonia;
using CloudSync2;
using Localization;

namespace GalriNor.App
{
    internal static class Program
    {
        // The entry point. Things aren't initialized yet,
        // so don't use Avalonia API etc. here!
        [STAThread]
        public static int Main(string[] args)
        {
            AppLogger.Initialize(args);
            AppLogger.RecordMessage(StringTable.aV());
            AppLogger.HookUnhandledExceptions();
            AppLogger.RecordMessage(StringTable.av());
            AppLogger.WriteStartupReport(args);
            AppLogger.RecordMessage(StringTable.aW());

            if (args.Any(arg => string.Equals(arg, StringTable.dlp(), StringComparison.OrdinalIgnoreCase)))
            {
                AppLogger.RecordMessage(StringTable.aw());
                // Main is not async, so GetAwaiter().GetResult() blocks until the folder-open task
                // finishes before the process returns 0.
                AppLogger.OpenLogFolderAsync().GetAwaiter().GetResult();
                return 0;
            }

            // Unlike the switch above, this one does not return; startup continues, and the
            // shutdown is logged when the process ends.
            if (args.Any(arg => string.Equals(arg, StringTable.dlQ(), StringComparison.OrdinalIgnoreCase)))
            {
                AppLogger.LogShutdown();
            }

            try
            {
                AppLogger.RecordMessage(StringTable.aX());
                AppBuilder appBuilder = BuildAvaloniaApp();
                AppLogger.RecordMessage(StringTable.ax());
                AppLogger.RecordMessage(StringTable.aY());
                // This call blocks until the desktop lifetime ends, so the two messages below are
                // logged only after a normal shutdown.
                appBuilder.StartWithClassicDesktopLifetime(args);

                AppLogger.RecordMessage(StringTable.ay());
                AppLogger.WriteLog(StringTable.ay());

                return 0;
            }
            catch (Exception e)
            {
                string message = AppLogger.WriteCrashReport(e, StringTable.aZ());

                // The crash message goes to an error box unless this switch is passed; the exit
                // code is 1 either way.
                if (!args.Any(arg => string.Equals(arg, StringTable.dlq(), StringComparison.OrdinalIgnoreCase)))
                    AppLogger.ShowErrorBox(message);

                return 1;
            }
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
        {
            var builder = AppBuilder.Configure<App>();

            // On Windows the Win32 and Skia backends are chosen explicitly; on other systems
            // Avalonia detects the platform at runtime.
            if (OperatingSystem.IsWindows())
            {
                AppLogger.RecordMessage(StringTable.az());
                builder = builder.UseWin32().UseSkia();
            }
            else
            {
                AppLogger.RecordMessage(StringTable.BA());
                builder = builder.UsePlatformDetect();
            }

            return builder
                .WithInterFont()
                .LogToTrace();
        }
    }
}
