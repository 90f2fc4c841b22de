/*
 * Immutable records describing S3 entries: S3Item is one listing row, folder or object, and
 * S3ObjectHead holds the metadata read back for a single key.
 */
using System;

namespace DriveConnector.S3;

public sealed class S3Item
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public string? ETag { get; init; }
    public DateTimeOffset LastModified { get; init; }
}

public sealed class S3ObjectHead
{
    public required string Key { get; init; }
    public long Size { get; init; }
    public string? ETag { get; init; }
    public DateTimeOffset LastModified { get; init; }
}
