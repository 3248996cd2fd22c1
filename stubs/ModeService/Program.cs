// A stand-in for the Mode metrics service, which cannot be had here: it receives the batches that ModeClient
// POSTs and prints one line per event. Usage: dotnet run --project stubs/ModeService [-- http://127.0.0.1:5080/]
using System.Net;
using System.Text.Json;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Mode service stand-in listening on {prefix}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    context.Response.StatusCode = Print(context.Request) ? 200 : 400;
    context.Response.Close();
}

// A batch is { appId, sessionId, events: [ { name, ...fields } ] }; anything else is refused.
static bool Print(HttpListenerRequest request)
{
    try
    {
        using var body = JsonDocument.Parse(request.InputStream);
        JsonElement batch = body.RootElement;
        if (request.HttpMethod != "POST"
            || !batch.TryGetProperty("appId", out var appId) || appId.ValueKind != JsonValueKind.String
            || !batch.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array
            || events.GetArrayLength() == 0)
        {
            return false;
        }
        foreach (JsonElement e in events.EnumerateArray())
        {
            var fields = e.EnumerateObject().Where(p => p.Name != "name").Select(p => $"{p.Name}={p.Value}");
            Console.WriteLine($"{appId.GetString()} {e.GetProperty("name").GetString()} {string.Join(' ', fields)}");
        }
        return true;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
    {
        return false;
    }
}
