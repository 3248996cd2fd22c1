namespace Mode.Metrics.Windows;

/// <summary>
/// Makes the client for a desktop framework's entry class.
/// </summary>
internal static class Desktop
{
    // The only throws of Setup: a bad argument is the app's bug, not a runtime condition.
    internal static ModeClient Create(string appId, string? key, ModeOptions options, DesktopPlatform platform)
    {
        // A whitespace-only appId is rejected as well.
        if (string.IsNullOrWhiteSpace(appId))
        {
            throw new ArgumentException("An appId is required.", nameof(appId));
        }
        // The ?. makes a null options throw the same ArgumentException as a missing Endpoint.
        if (options?.Endpoint is null)
        {
            throw new ArgumentException("ModeOptions.Endpoint is required.", nameof(options));
        }
        return new ModeClient(appId, key, options.Endpoint, platform);
    }
}
