namespace Mode.Metrics.Windows;

/// <summary>
/// The display context a desktop framework reports with every event; read at the moment each event is recorded.
/// </summary>
internal abstract class DesktopPlatform
{
    internal string Framework { get; set; } = "";
    /// <summary>
    /// Until a framework assigns its readers, events carry 0×0 sizes and a scale of 1.0.
    /// </summary>
    internal Func<(int Width, int Height)> ScreenSize { get; set; } = () => (0, 0);
    internal Func<(int Width, int Height)> ViewportSize { get; set; } = () => (0, 0);
    internal Func<double> Scale { get; set; } = () => 1.0;
}
