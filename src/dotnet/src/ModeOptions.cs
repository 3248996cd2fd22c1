namespace Mode.Metrics;

/// <summary>
/// Where the events go. <see cref="Endpoint"/> is required.
/// </summary>
public sealed class ModeOptions
{
    /// <summary>The Mode metrics service's address; every batch is POSTed to it.</summary>
    public Uri? Endpoint { get; init; }
}
