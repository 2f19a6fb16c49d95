// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
namespace Swan.Logging;

/// <summary>The console log the server writes its start, request and failure lines to.</summary>
public static class Logger
{
    private static volatile bool _disabled;

    /// <summary>Turns the server's console log off for the whole process.</summary>
    public static void NoLogging() => _disabled = true;

    internal static void Log(string level, string message)
    {
        if (!_disabled)
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} >> [EmbedIO] {message}");
    }
}
