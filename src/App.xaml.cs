using System.Windows;

namespace PraxisCameraWindows;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The options are the ones an installed update restarts with (MainWindow.InstallPendingUpdate).
        string? session = null;
        string? quality = null;
        var startInTray = false;
        for (var i = 0; i < e.Args.Length; i++)
        {
            switch (e.Args[i])
            {
                case "--session" when i + 1 < e.Args.Length:
                    session = e.Args[++i];
                    break;
                case "--quality" when i + 1 < e.Args.Length:
                    quality = e.Args[++i];
                    break;
                case "--tray":
                    startInTray = true;
                    break;
            }
        }
        // "session" sets the code and quality but starts only when a start is owed.
        var startupRequests = session is null
            ? Array.Empty<CameraControlRequest>()
            : [new CameraControlRequest("session", session, quality)];
        // Shown even for --tray: OnLoaded runs only for a shown window, and it hides itself once
        // the web view is set up.
        new MainWindow(startupRequests, startInTray).Show();
    }
}
