/*
 * Sets up the desktop process. Velopack's startup hook runs first. Then an optional helper mode
 * removes a machine-wide add-in copy and exits with a status code. Otherwise a named mutex keeps a
 * single instance, and a named event lets a later launch bring the running window forward. The WPF
 * startup handler shows a splash, builds the hub client, session and add-in installer, restores
 * the saved session, shows the main window and runs an automatic update check. The same update
 * check is also handed to the window for manual use.
 */
using System.IO;
using System.Windows;
using GarraTix.UI;
using Velopack;
using Velopack.Sources;

namespace ObneMex;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Runs before any other startup work so Velopack can handle its install and update hooks
        // at launch.
        VelopackApp.Build().Run();
        // Helper mode: the exact three arguments are the switch, the Revit version passed to
        // InstallPaths.For and the backup folder for RemoveMachineCopy; it exits without showing UI.
        if (args.Length == 3 && args[0] == "--remove-machine-install")
        {
            try
            {
                AddinInstaller.RemoveMachineCopy(InstallPaths.For(args[1]), args[2]);
                return 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only file-system and access errors become exit code 1; any other exception from
                // the helper propagates out of Main.
                return 1;
            }
        }

        // single instance: a second launch just brings the window forward
        using var instance = new Mutex(true, @"Local\ObneMex.Running", out bool first);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ObneMex.Show");
        // A second instance signals the running one through the Show event and exits with code 0
        // without starting WPF.
        if (!first) { show.Set(); return 0; }
        // Trimming the trailing backslash makes GetDirectoryName return the parent of the base
        // folder, so "C:\App\current\" becomes "C:\App"; an IOException leaves the working
        // directory unchanged.
        try { Environment.CurrentDirectory = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\'))!; }
        catch (IOException) { }

        // Explicit shutdown keeps the app alive while no main window has been shown yet; it
        // switches to closing with the main window just before the window is shown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            using var splash = StartupSplash.Start("VELTERIO Desktop", "v" + HubInfo.Version,
                new Uri("pack://application:,,,/ObneMex;component/Assets/velterio-app.png"));
            try
            {
                splash.Report("Preparing the VELTERIO desktop…");
                var api = new HubApi(HubInfo.ServerUrl);
                var window = new MainWindow(new HubSession(api), api, new AddinInstaller(InstallPaths.For("2027")));
                app.MainWindow = window;
                // Manual checks pass manual: true, so a found update also navigates the window to
                // settings, and the returned message is given to the caller.
                window.CheckAppUpdate = () => CheckForAppUpdateAsync(window, manual: true);
                splash.Report("Checking your saved session…");
                await window.StartAsync(splash.Report);
                // Keeps the splash up for at least three seconds in total, even when session
                // restore finishes sooner.
                await splash.WaitForMinimumDisplayAsync(TimeSpan.FromSeconds(3));
                splash.Dispose();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Show();
                // Waits on the show event for the life of the process (no timeout, not once-only);
                // each signal from a second launch restores, shows and activates the window on the
                // UI thread.
                ThreadPool.RegisterWaitForSingleObject(show, (_, _) =>
                    window.Dispatcher.BeginInvoke(() => { if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal; window.Show(); window.Activate(); }),
                    null, Timeout.Infinite, false);
                // The automatic check runs after the window is visible, and its status message is
                // discarded.
                await CheckForAppUpdateAsync(window, manual: false);
            }
            catch (Exception ex)
            {
                // Any failure during startup closes the splash, shows the error text and ends the
                // app with exit code 1.
                splash.Dispose();
                MessageBox.Show("VELTERIO could not open. Please try again.\n\n" + ex.Message, "VELTERIO",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                app.Shutdown(1);
            }
        };
        return app.Run();
    }

    /// <summary>
    /// Returns a status message in every case. It does nothing when the app was not installed
    /// through Setup. Otherwise it downloads any newer release, posts a notice whose Restart now
    /// action applies it, and turns any exception into the single "could not reach" message.
    /// </summary>
    private static async Task<string> CheckForAppUpdateAsync(MainWindow window, bool manual)
    {
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(HubInfo.UpdateFeed));
            if (!manager.IsInstalled) return "Updates are checked when the app is installed with its Setup.";
            var update = await manager.CheckForUpdatesAsync();
            if (update is null) return "The VELTERIO app is up to date (" + HubInfo.Version + ").";
            await manager.DownloadUpdatesAsync(update);
            window.Notice($"A new version of the VELTERIO app ({update.TargetFullRelease.Version}) is ready.",
                "Restart now", () => manager.ApplyUpdatesAndRestart(update));
            if (manual) window.Navigate("settings");
            return $"Version {update.TargetFullRelease.Version} is ready: click Restart now at the top.";
        }
        catch (Exception)
        {
            return "The update check could not reach the VELTERIO website. Try again later.";
        }
    }
}
