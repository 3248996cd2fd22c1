/*
 * Tests ModeClient end to end over real HTTP. Each test instance starts an HttpListener on a free
 * loopback port, and a background loop stores each POSTed batch with its X-Mode-Key header. Tests
 * get their client through ModeMetrics.Setup and usually call Quit, or DispatcherException, before
 * reading events. These send synchronously, and the listener stores the batch before it answers,
 * so the events are already stored on return. Dispose quits any client left as Current, so the
 * next test starts with a fresh session.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Mode.Metrics;
using Mode.Metrics.WinUI;
using Xunit;

namespace Mode.Metrics.WinUI.Tests;

// One class: ModeClient.Current is one per process. Each test goes through ModeMetrics.Setup, then calls the
// client as WinUICapture and PowerEvents do; a listener on 127.0.0.1 stands for the Mode service.
public sealed class ModeMetricsTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly List<(JsonElement Batch, string? Key)> batches = new();
    /// <summary>
    /// The port is picked once per test instance; the probe frees it before the listener claims it.
    /// </summary>
    private readonly Uri endpoint = new($"http://127.0.0.1:{FreePort()}/events/");

    public ModeMetricsTests()
    {
        listener.Prefixes.Add(endpoint.ToString());
        listener.Start();
        // The task is discarded; the loop ends when Dispose closes the listener.
        _ = Task.Run(Receive);
    }

    public void Dispose()
    {
        // Quitting here also sets Current back to null, which Client() depends on to set up a new
        // client.
        ModeClient.Current?.Quit();
        listener.Close();
    }

    [Fact]
    public void Setup_ReturnsOneClient_AndReportsTheSessionStart()
    {
        ModeClient client = Client();
        // A second Setup returns the client that is already Current, so its appId and key are
        // ignored.
        Assert.Same(client, ModeMetrics.Setup("other", null, new ModeOptions { Endpoint = endpoint }));
        client.Quit();

        var start = Assert.Single(Events(), e => Name(e) == Names.SessionStart);
        Assert.True(start.GetProperty("foreground").GetBoolean());
        // The first batch is the one sent by Quit and holds every event of this session; "secret"
        // is the key set up in Client().
        var (batch, key) = batches[0];
        Assert.Equal("app-1", batch.GetProperty("appId").GetString());
        Assert.NotEmpty(batch.GetProperty("sessionId").GetString()!);
        Assert.Equal("secret", key);
    }

    [Fact]
    public void Windows_AreReportedOpenedFocusedBlurredAndClosedWithTheirSpan()
    {
        ModeClient client = Client();
        object window = new();
        client.WindowOpened(window, "MainWindow", "Main", "MainWindow", "App.MainWindow");
        client.WindowFocused(window, "MainWindow");
        client.WindowBlurred(window, "MainWindow");
        client.WindowClosed(window, "MainWindow");
        // A close for an object never opened is still recorded, but with a null durationMs, as
        // events[5] shows.
        client.WindowClosed(new object(), "NeverOpened");
        client.Quit();

        var events = Events();
        Assert.Equal(new[] { Names.SessionStart, Names.WindowOpened, Names.WindowFocused, Names.WindowBlurred,
            Names.WindowClosed, Names.WindowClosed, Names.Quit }, events.Select(Name));
        Assert.Equal("Main", events[1].GetProperty("title").GetString());
        Assert.Equal("App.MainWindow", events[1].GetProperty("fullName").GetString());
        // Events 1 to 4 are opened, focused, blurred and the first close, all under the id
        // "MainWindow".
        Assert.All(events.Skip(1).Take(4), e => Assert.Equal("MainWindow", e.GetProperty("window").GetString()));
        Assert.True(events[4].GetProperty("durationMs").GetDouble() >= 0);
        Assert.Equal(JsonValueKind.Null, events[5].GetProperty("durationMs").ValueKind);
        Assert.Null(ModeClient.Current);
    }

    [Fact]
    public void Navigation_IsAScreenViewOfTheOwningWindow()
    {
        ModeClient client = Client();
        object window = new();
        client.WindowOpened(window, "MainWindow", "Main", "MainWindow", "App.MainWindow");
        client.Navigated(window, "HomePage", "App.Pages.HomePage");
        // With no owner window, the screen view carries a null window.
        client.Navigated(null, "DetailPage", "App.Pages.DetailPage");
        client.Quit();

        var screens = Events().Where(e => Name(e) == Names.ScreenView).ToList();
        Assert.Equal(2, screens.Count);
        Assert.Equal("HomePage", screens[0].GetProperty("screen").GetString());
        Assert.Equal("App.Pages.HomePage", screens[0].GetProperty("fullName").GetString());
        Assert.Equal("MainWindow", screens[0].GetProperty("window").GetString());
        Assert.Equal(JsonValueKind.Null, screens[1].GetProperty("window").ValueKind);
    }

    [Fact]
    public void Click_DescribesTheControlAndThePointer()
    {
        ModeClient client = Client();
        client.Click(new ElementInfo
        {
            Type = "Button", Role = "button", Name = "save", Label = "Save file", Text = "Save",
            Path = [("MainWindow", null), ("Grid", "root"), ("StackPanel", null)],
        }, 12, 34, "touch");
        client.Quit();

        var click = Assert.Single(Events(), e => Name(e) == Names.Click);
        Assert.Equal("Button", click.GetProperty("type").GetString());
        Assert.Equal("button", click.GetProperty("role").GetString());
        Assert.False(click.GetProperty("field").GetBoolean());
        Assert.Equal("save", click.GetProperty("elementName").GetString());
        Assert.Equal("Save file", click.GetProperty("label").GetString());
        Assert.Equal("Save", click.GetProperty("text").GetString());
        // The null name on MainWindow drops the "#" part, and "root" on Grid adds it.
        Assert.Equal("MainWindow > Grid#root > StackPanel", click.GetProperty("path").GetString());
        Assert.Equal(12, click.GetProperty("x").GetInt32());
        Assert.Equal(34, click.GetProperty("y").GetInt32());
        Assert.Equal("touch", click.GetProperty("pointer").GetString());
    }

    [Fact]
    public void UnhandledException_IsSentAtOnce()
    {
        ModeClient client = Client();
        Exception thrown;
        try { throw new InvalidOperationException("boom"); } catch (Exception ex) { thrown = ex; }
        // There is no Quit here: DispatcherException flushes by itself, and Dispose quits the
        // client afterward.
        client.DispatcherException(thrown);

        var error = Assert.Single(Events(), e => Name(e) == Names.Error);
        Assert.Equal("System.InvalidOperationException", error.GetProperty("type").GetString());
        Assert.Equal("boom", error.GetProperty("message").GetString());
        // The exception was thrown in this method, so its name shows up in the stack trace.
        Assert.Contains(nameof(UnhandledException_IsSentAtOnce), error.GetProperty("stack").GetString());
    }

    [Fact]
    public void DeepLinks_AreReportedColdAndWarm()
    {
        ModeClient client = Client();
        client.ColdLink("myapp://open/1");
        client.DeepLink("myapp://open/2");
        client.Quit();

        var links = Events().Where(e => Name(e) == Names.DeepLink).ToList();
        Assert.Equal(new[] { "myapp://open/1", "myapp://open/2" }, links.Select(e => e.GetProperty("uri").GetString()));
        Assert.Equal(new[] { true, false }, links.Select(e => e.GetProperty("cold").GetBoolean()));
    }

    [Fact]
    public void SystemEvents_AreReportedByName()
    {
        ModeClient client = Client();
        string[] names = [Names.SystemSuspend, Names.SystemResume, Names.SystemLock, Names.SystemUnlock];
        foreach (string name in names) client.SystemEvent(name);
        client.Quit();

        // Filtering by prefix leaves only the four system events, in the order they were sent.
        Assert.Equal(names, Events().Select(Name).Where(n => n.StartsWith("system_")));
    }

    [Fact]
    public void EveryEvent_CarriesTheDisplayContext()
    {
        ModeClient client = Client();
        client.SystemEvent(Names.SystemLock);
        client.Quit();

        var events = Events();
        // These are session_start, system_lock and quit.
        Assert.Equal(3, events.Count);
        Assert.All(events, e =>
        {
            Assert.Equal("winui", e.GetProperty("framework").GetString());
            Assert.Equal(1.0, e.GetProperty("scale").GetDouble());
            foreach (string size in new[] { "screenWidth", "screenHeight", "viewportWidth", "viewportHeight" })
                Assert.Equal(0, e.GetProperty(size).GetInt32()); // No XamlRoot has been read off Windows.
        });
    }

    [Fact]
    public void BadArguments_Throw_AndAFailedSendDoesNot()
    {
        Assert.Throws<ArgumentException>(() => ModeMetrics.Setup("", null, new ModeOptions { Endpoint = endpoint }));
        Assert.Throws<ArgumentException>(() => ModeMetrics.Setup("app-1", null, new ModeOptions()));

        // Nothing listens on this fresh port, so the send fails; DispatcherException and Quit must
        // still return without throwing.
        var client = ModeMetrics.Setup("app-1", null, new ModeOptions { Endpoint = new($"http://127.0.0.1:{FreePort()}/") });
        client.DispatcherException(new Exception("unsent"));
        client.Quit();
        // The failed send never reaches this test's listener, and the two bad Setups threw before
        // any client was made.
        Assert.Empty(batches);
    }

    private ModeClient Client() =>
        ModeClient.Current ?? ModeMetrics.Setup("app-1", "secret", new ModeOptions { Endpoint = endpoint });

    private List<JsonElement> Events()
    {
        // Takes a snapshot under the lock, since Receive adds to the list from another thread.
        lock (batches) return batches.SelectMany(b => b.Batch.GetProperty("events").EnumerateArray()).ToList();
    }

    private static string Name(JsonElement e) => e.GetProperty("name").GetString()!;

    private async Task Receive()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await listener.GetContextAsync(); } catch { return; }
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            // Clone keeps the root alive after the document is disposed; storing before closing
            // the response makes the client's Send return only after the batch is recorded.
            lock (batches) batches.Add((body.RootElement.Clone(), context.Request.Headers["X-Mode-Key"]));
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        // Port 0 has the system assign a free port; the probe is disposed on return, so the port
        // is free for the listener.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
