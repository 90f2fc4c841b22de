namespace DriveConnector.Core;

/// <summary>
/// Appends time-stamped lines to app.log beside app.json. Logging must never take the caller
/// down, so every failure here is swallowed.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "S3DriveConnector", "app.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A full disk or locked file must not break sync or the UI.
        }
    }
}
