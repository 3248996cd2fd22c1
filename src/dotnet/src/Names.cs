/*
 * Holds the event names ModeClient writes into each event's "name" field; the four system_ names
 * are passed in by callers through SystemEvent, and ModeClient's own methods pick the rest.
 */
namespace Mode.Metrics;

/// <summary>
/// Event names as the Mode service receives them.
/// </summary>
internal static class Names
{
    internal const string SessionStart = "session_start";
    internal const string Quit = "quit";
    internal const string WindowOpened = "window_opened";
    internal const string WindowFocused = "window_focused";
    internal const string WindowBlurred = "window_blurred";
    internal const string WindowClosed = "window_closed";
    internal const string ScreenView = "screen_view";
    internal const string Click = "click";
    internal const string Error = "error";
    internal const string DeepLink = "deep_link";
    /// <summary>
    /// The shared system_ prefix is what the tests filter on to pick out system events.
    /// </summary>
    internal const string SystemSuspend = "system_suspend";
    internal const string SystemResume = "system_resume";
    internal const string SystemLock = "system_lock";
    internal const string SystemUnlock = "system_unlock";
}
