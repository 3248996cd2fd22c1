namespace Mode.Metrics;

/// <summary>
/// The control behind a click, as the framework's capture describes it.
/// </summary>
internal sealed class ElementInfo
{
    /// <summary>
    /// Empty rather than null, so a click always sends a string type and role.
    /// </summary>
    internal string Type { get; set; } = "";
    internal string Role { get; set; } = "";
    internal bool Field { get; set; }
    internal string? Name { get; set; }
    internal string? Label { get; set; }
    internal string? Text { get; set; }

    // Owner view down to the target's parent: (type, name) pairs.
    internal IReadOnlyList<(string Type, string? Name)> Path { get; set; } = [];
}
