/*
 * Forwards Windows power and session notifications to a client as named system events: suspend and
 * resume from power-mode changes, lock and unlock from session switches, with every other mode or
 * reason ignored.
 */
using Microsoft.Win32;

namespace Mode.Metrics.Windows;

/// <summary>
/// Reports sleep/wake and session lock/unlock as a <c>SystemEvent</c> on the
/// client.
/// </summary>
internal static class PowerEvents
{
    private static bool attached;

    internal static void Attach(ModeClient client)
    {
        if (attached || !OperatingSystem.IsWindows())
        {
            return; // PowerModeChanged is Windows-only.
        }
        // Set before subscribing, so a later call, even with a different client, does nothing, and
        // a subscription that throws is not retried.
        attached = true;
        try
        {
            // The handler captures this client and is not removed here.
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    client.SystemEvent(Names.SystemSuspend);
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    client.SystemEvent(Names.SystemResume);
                }
            };
            SystemEvents.SessionSwitch += (_, e) =>
            {
                if (e.Reason == SessionSwitchReason.SessionLock)
                {
                    client.SystemEvent(Names.SystemLock);
                }
                else if (e.Reason == SessionSwitchReason.SessionUnlock)
                {
                    client.SystemEvent(Names.SystemUnlock);
                }
            };
        }
        catch
        {
            // System event hooks unavailable: nothing to observe, skip.
        }
    }
}
