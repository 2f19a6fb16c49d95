namespace MineLia.System.Compat;

/// <summary>
/// Clipboard shim. The host installs the real implementation; until then
/// setting text does nothing.
/// </summary>
public static class Clipboard
{
    private static Func<string, Task>? _setText;

    /// <summary>
    /// Replaces any earlier implementation. The last caller wins.
    /// </summary>
    public static void SetImplementation(Func<string, Task> setText) => _setText = setText;

    public static Task SetTextAsync(string text) =>
        _setText is { } setText ? setText(text) : Task.CompletedTask;
}
