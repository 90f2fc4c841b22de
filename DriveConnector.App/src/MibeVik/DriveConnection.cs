namespace DriveConnector.App.MibeVik;

/// <summary>
/// The account's S3 connection as the account service returns it: one set of keys for every
/// bucket enabled as a MibeVik Drive.
/// </summary>
public sealed class DriveConnection
{
    public string Endpoint { get; set; } = "";
    public string? Region { get; set; }
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    public bool PathStyle { get; set; }
    public List<DriveBucket> Buckets { get; set; } = [];
}

public sealed class DriveBucket
{
    public string? Bucket { get; set; }
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>Connected without asking as soon as the drive list loads.</summary>
    public bool AutoConfigure { get; set; }
    /// <summary>A letter the account requires for this drive, overriding the user's pick.</summary>
    public char? AssignedLetter { get; set; }
}
