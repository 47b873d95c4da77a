using Photino.NET;

namespace PolyStudio;

/// <summary>The desktop window: a Photino.NET web view on the local server.</summary>
public static class DesktopHost
{
    /// <summary>Opens the window on url, blocks until it is closed, then stops the application.</summary>
    public static void Launch(string url, IHostApplicationLifetime lifetime, string userAgent)
    {
        var window = new PhotinoWindow()
            .SetTitle("PolyStudio")
            .SetUseOsDefaultSize(true)
            .SetUserAgent(userAgent)
            .Center()
            .Load(url);
        window.WaitForClose();
        lifetime.StopApplication();
    }
}
