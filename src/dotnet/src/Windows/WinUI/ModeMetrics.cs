using Microsoft.UI.Windowing;
using Mode.Metrics.Windows;

namespace Mode.Metrics.WinUI;

/// <summary>
/// Entry point for Windows App SDK apps: single call.
/// Never throws except on an argument error.
/// </summary>
public sealed class ModeMetrics : ModeMetricsFacade
{
    private ModeMetrics() { }

    /// <summary>
    /// Enable metrics for <paramref name="appId"/>. Idempotent. Call once near
    /// startup, e.g. after creating the window in <c>OnLaunched</c>.
    /// </summary>
    public static ModeClient Setup(string appId, string? key, ModeOptions options)
    {
        try
        {
            var existing = ModeClient.Current;
            // Repeated calls return the first client, and their arguments are ignored.
            if (existing is not null)
            {
                return existing;
            }

            var platform = new WinUIPlatform();
            var client = Desktop.Create(appId, key, options, platform);
            if (client is null)
            {
                // Callers get null rather than an exception when creation fails.
                return null!;
            }

            WinUICapture.Install(client, platform);
            PowerEvents.Attach(client);
            client.Start(true);
            return client;
        }
        catch (ArgumentException)
        {
            // Argument errors propagate; every other failure below yields null.
            throw;
        }
        catch
        {
            return null!;
        }
    }
}

/// <summary>
/// Real UI metrics from the WinUI/Window tree. Screen size is the *primary*
/// display.
/// </summary>
internal sealed class WinUIPlatform : DesktopPlatform
{
    private volatile int screenW, screenH, viewW, viewH;
    private double scale = 1.0;

    internal WinUIPlatform()
    {
        Framework = "winui";
        ScreenSize = () => (screenW, screenH);
        ViewportSize = () => (viewW, viewH);
        // A double field cannot be volatile, so scale goes through Volatile.Read/Write.
        Scale = () => Volatile.Read(ref scale);
    }

    internal void Read(Microsoft.UI.Xaml.XamlRoot? root)
    {
        if (root is null)
        {
            return;
        }

        try
        {
            // A non-positive scale falls back to 1 so the divisions below never divide by zero.
            var s = root.RasterizationScale > 0 ? root.RasterizationScale : 1;
            Volatile.Write(ref scale, s);
            viewW = (int)Math.Round(root.Size.Width);
            viewH = (int)Math.Round(root.Size.Height);
            var bounds = DisplayArea.Primary.OuterBounds; // physical pixels
            // Converts to scale-independent units, e.g. 2560x1440 physical at 1.5 gives 1707x960.
            screenW = (int)Math.Round(bounds.Width / s);
            screenH = (int)Math.Round(bounds.Height / s);
        }
        catch
        {
        }
    }
}
