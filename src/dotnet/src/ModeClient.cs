/*
 * Collects a desktop app's usage events into an in-memory queue and POSTs them as JSON batches.
 * Start gives the session a fresh id and start time, publishes the instance as Current, records
 * session_start and starts a timer that flushes every five seconds. Quit records the session
 * length, stops the timer, flushes once more and clears Current. Every hook goes through Record,
 * which stamps the event with name, UTC time and the platform's display context as read at that
 * moment, and swallows any exception. The window hooks share the open map, so close and navigation
 * events can find a window's id and open time.
 */
using System.Text;
using System.Text.Json;
using Mode.Metrics.Windows;

namespace Mode.Metrics;

/// <summary>
/// The running metrics session: records each captured event with the display context and sends them in batches.
/// Never throws into the app.
/// </summary>
public sealed class ModeClient
{
    /// <summary>
    /// Used as both due time and period, so the first timed flush comes five seconds after Start.
    /// </summary>
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(5);

    private readonly string appId;
    private readonly string? key;
    private readonly Uri endpoint;
    private readonly DesktopPlatform platform;
    /// <summary>
    /// Send is synchronous, so a slow service can hold the calling thread up to this long,
    /// including during Quit and DispatcherException.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Shared by recording threads and the timer's Flush; every access is under lock(queue).
    /// </summary>
    private readonly List<Dictionary<string, object?>> queue = new();

    // Open windows and surfaces, by object: the id they were opened under and when.
    private readonly Dictionary<object, (string Id, DateTime Opened)> open = new(ReferenceEqualityComparer.Instance);

    private string sessionId = "";
    private DateTime started;
    private Timer? timer;

    internal ModeClient(string appId, string? key, Uri endpoint, DesktopPlatform platform)
    {
        this.appId = appId;
        this.key = key;
        this.endpoint = endpoint;
        this.platform = platform;
    }

    /// <summary>The running client, from <c>Start</c> until <c>Quit</c>.</summary>
    internal static ModeClient? Current { get; private set; }

    internal void Start(bool foreground)
    {
        // "N" gives 32 hex digits with no hyphens; the id goes into every batch sent for this
        // session.
        sessionId = Guid.NewGuid().ToString("N");
        started = DateTime.UtcNow;
        Current = this;
        Record(Names.SessionStart, ("foreground", foreground));
        // The callback runs on a thread-pool thread, so Flush can run alongside Record; the queue
        // lock keeps them apart.
        timer = new Timer(_ => Flush(), null, FlushInterval, FlushInterval);
    }

    internal void WindowOpened(object window, string id, string? title, string type, string? fullName)
    {
        lock (open)
        {
            // The indexer overwrites, so reopening the same object replaces its id and time, and
            // the duration on close counts from the latest open.
            open[window] = (id, DateTime.UtcNow);
        }
        Record(Names.WindowOpened, ("window", id), ("title", title), ("type", type), ("fullName", fullName));
    }

    internal void WindowFocused(object window, string id) => Record(Names.WindowFocused, ("window", id));

    internal void WindowBlurred(object window, string id) => Record(Names.WindowBlurred, ("window", id));

    internal void WindowClosed(object window, string id)
    {
        double? duration = null;
        lock (open)
        {
            // Remove means a second close, or a close of a window never opened, reports a null
            // durationMs; opened at 10.000 s and closed at 12.500 s gives 2500.
            if (open.Remove(window, out var span))
            {
                duration = (DateTime.UtcNow - span.Opened).TotalMilliseconds;
            }
        }
        Record(Names.WindowClosed, ("window", id), ("durationMs", duration));
    }

    internal void Navigated(object? owner, string name, string fullName)
    {
        string? window = null;
        lock (open)
        {
            // A null owner, or one not in the map, leaves window null, which is sent as JSON null.
            if (owner is not null && open.TryGetValue(owner, out var span))
            {
                window = span.Id;
            }
        }
        Record(Names.ScreenView, ("screen", name), ("fullName", fullName), ("window", window));
    }

    internal void Click(ElementInfo info, int x, int y, string pointer)
    {
        // Path [("MainWindow", null), ("Grid", "root")] becomes "MainWindow > Grid#root"; an empty
        // path gives "".
        string path = string.Join(" > ", info.Path.Select(n => n.Name is null ? n.Type : $"{n.Type}#{n.Name}"));
        Record(Names.Click, ("type", info.Type), ("role", info.Role), ("field", info.Field), ("elementName", info.Name),
            ("label", info.Label), ("text", info.Text), ("path", path), ("x", x), ("y", y), ("pointer", pointer));
    }

    // The app may end right after an unhandled exception: send now.
    internal void DispatcherException(Exception ex)
    {
        Record(Names.Error, ("type", ex.GetType().FullName), ("message", ex.Message), ("stack", ex.StackTrace));
        // Blocks until the batch is sent or the request fails.
        Flush();
    }

    internal void ColdLink(string uri) => Record(Names.DeepLink, ("uri", uri), ("cold", true));

    internal void DeepLink(string uri) => Record(Names.DeepLink, ("uri", uri), ("cold", false));

    internal void SystemEvent(string name) => Record(name);

    internal void Quit()
    {
        Record(Names.Quit, ("durationMs", (DateTime.UtcNow - started).TotalMilliseconds));
        // Disposing first stops further timed callbacks before the final flush.
        timer?.Dispose();
        Flush();
        // Clears Current only if this instance still holds it, so a newer client stays in place.
        if (Current == this)
        {
            Current = null;
        }
    }

    private void Record(string name, params (string Key, object? Value)[] fields)
    {
        try
        {
            // The delegates are read once per event; the defaults give 0 for both sizes and 1.0
            // for scale.
            var (screenW, screenH) = platform.ScreenSize();
            var (viewW, viewH) = platform.ViewportSize();
            var e = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["time"] = DateTime.UtcNow,
                ["framework"] = platform.Framework,
                ["screenWidth"] = screenW,
                ["screenHeight"] = screenH,
                ["viewportWidth"] = viewW,
                ["viewportHeight"] = viewH,
                ["scale"] = platform.Scale(),
            };
            // Caller fields go in after the base keys, so a field with the same key replaces that
            // base value.
            foreach (var (k, v) in fields)
            {
                e[k] = v;
            }
            lock (queue)
            {
                queue.Add(e);
            }
        }
        catch
        {
        }
    }

    // One POST per batch; a failed batch is dropped so that metrics never break the app.
    private void Flush()
    {
        List<Dictionary<string, object?>> batch;
        lock (queue)
        {
            if (queue.Count == 0)
            {
                return;
            }
            // Copy, then clear under the lock, so the network send runs outside it; events
            // recorded after the copy wait for the next flush.
            batch = new(queue);
            queue.Clear();
        }

        try
        {
            // Serializes as {"appId":…,"sessionId":…,"events":[…]} with each event's keys as
            // written in Record and the caller's fields.
            string json = JsonSerializer.Serialize(new { appId, sessionId, events = batch });
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            // The header is added only when a key was given.
            if (key is not null)
            {
                request.Headers.Add("X-Mode-Key", key);
            }
            // The response status is not read, so a reply of any status counts the batch as sent.
            http.Send(request).Dispose();
        }
        catch
        {
        }
    }
}
