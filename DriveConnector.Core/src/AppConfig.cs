/*
 * Root settings object: a start-with-Windows flag, defaulting to true, plus the list of
 * connections.
 */
namespace DriveConnector.Core;

public sealed class AppConfig
{
    public bool StartWithWindows { get; set; } = true;
    public List<S3ConnectionConfig> Connections { get; set; } = new();
}
