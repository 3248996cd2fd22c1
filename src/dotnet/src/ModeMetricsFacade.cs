namespace Mode.Metrics;

/// <summary>
/// Shared base of each framework's entry class (e.g. <c>ModeMetrics</c> for WinUI).
/// </summary>
public abstract class ModeMetricsFacade
{
}
