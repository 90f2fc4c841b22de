namespace DriveConnector.Core;

/// <summary>
/// One saved drive connection, persisted in app.json. The secret key is never stored here; it
/// lives in the credential store under <see cref="Id"/>.
/// </summary>
public sealed class S3ConnectionConfig
{
    /// <summary>Set once on creation; the stored secret and the sync root depend on it.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string Region { get; set; } = "";
    public string AccessKeyId { get; set; } = "";
    public bool ForcePathStyle { get; set; }
    public bool AllowInsecureHttp { get; set; }
    /// <summary>Key prefix inside the bucket that the sync root maps to; empty for the whole bucket.</summary>
    public string Prefix { get; set; } = "";
    public char? DriveLetter { get; set; }
    public string? LocalRootPath { get; set; }
    public int PollIntervalSeconds { get; set; } = AppConstants.DefaultPollSeconds;
    public bool Connected { get; set; }
    public bool Paused { get; set; }
}
