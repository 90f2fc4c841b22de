/*
 * Translates between local paths under one sync root and S3 object keys under one configured
 * prefix, with static helpers for prefixes, folder names and the default root. Relative paths are
 * the pivot: ToS3Key and ToLocalPath both go through them, with backslashes locally and forward
 * slashes in keys. Directory keys end with a slash and file keys do not.
 */
namespace DriveConnector.Core;

public sealed class PathMapper
{
    public PathMapper(string syncRoot, string prefix)
    {
        // Trailing separators are trimmed so the boundary checks in ToRelative can append exactly
        // one.
        SyncRoot = Path.GetFullPath(syncRoot).TrimEnd(Path.DirectorySeparatorChar);
        Prefix = NormalizePrefix(prefix);
    }

    public string SyncRoot { get; }
    public string Prefix { get; }

    /// <summary>Sync-root-relative path using backslashes.</summary>
    public string ToRelative(string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        // Requiring a separator after SyncRoot keeps a sibling such as C:\Root2 from matching
        // C:\Root.
        if (!full.Equals(SyncRoot, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(SyncRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var relative = Path.GetRelativePath(SyncRoot, full);
        // The root itself comes back as "." and so also maps to empty.
        if (relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            return string.Empty;
        }

        return relative;
    }

    /// <summary>Key under the configured prefix. Directories always end with slash.</summary>
    public string ToS3Key(string relativeOrFullPath, bool isDirectory)
    {
        // A full path outside the sync root becomes empty here and so maps to the prefix itself.
        var relative = Path.IsPathRooted(relativeOrFullPath)
            ? ToRelative(relativeOrFullPath)
            : relativeOrFullPath;

        var normalized = relative.Replace('\\', '/').Trim('/');
        if (Prefix.Length > 0)
        {
            // Example with prefix team/: docs\a.txt gives team/docs/a.txt; an empty path gives
            // team as a file key and team/ as a directory key.
            normalized = normalized.Length == 0 ? Prefix.TrimEnd('/') : Prefix + normalized;
        }

        if (isDirectory)
        {
            if (normalized.Length == 0)
            {
                // Only reachable without a prefix, so the root directory key is the empty string.
                return Prefix;
            }

            if (!normalized.EndsWith('/'))
            {
                normalized += "/";
            }
        }

        return normalized;
    }

    public string ToS3Prefix(string relativeOrFullDirectory) => ToS3Key(relativeOrFullDirectory, isDirectory: true);

    public string ToLocalPath(string relative)
    {
        if (string.IsNullOrEmpty(relative) || relative == ".")
        {
            return SyncRoot;
        }

        // Leading backslashes are stripped so Path.Combine does not treat the relative part as
        // rooted and drop SyncRoot.
        return Path.GetFullPath(Path.Combine(SyncRoot, relative.Replace('/', '\\').TrimStart('\\')));
    }

    public string FileNameFromKey(string key)
    {
        var withoutPrefix = key;
        // Prefix removal is case-sensitive; team/docs/sub/ under prefix team/ yields sub.
        if (Prefix.Length > 0 && withoutPrefix.StartsWith(Prefix, StringComparison.Ordinal))
        {
            withoutPrefix = withoutPrefix[Prefix.Length..];
        }

        withoutPrefix = withoutPrefix.Trim('/');
        var slash = withoutPrefix.LastIndexOf('/');
        return slash < 0 ? withoutPrefix : withoutPrefix[(slash + 1)..];
    }

    public static string NormalizePrefix(string? prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return string.Empty;
        }

        var normalized = prefix.Replace('\\', '/').Trim('/');
        // Example: \team\docs\ becomes team/docs/, and input made only of slashes becomes empty.
        return normalized.Length == 0 ? string.Empty : normalized + "/";
    }

    /// <summary>True when the same folder name appears twice in a row (self-nesting).</summary>
    public static bool HasSelfNesting(string? relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            return false;
        }

        // Example: A\a\b returns true because the comparison ignores case.
        var parts = relativePath.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 1; i < parts.Length; i++)
        {
            if (parts[i].Equals(parts[i - 1], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string SanitizeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: a:b becomes a_b; a name that is empty after trimming falls back to Connection.
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrEmpty(clean) ? "Connection" : clean;
    }

    /// <summary>Primary home folder: %USERPROFILE%\DiskSpace\Drives\{Name}.</summary>
    public static string DefaultSyncRoot(S3ConnectionConfig connection)
    {
        var child = SanitizeName(connection.Name);
        var driveRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            AppConstants.DrivesFolderParent,
            AppConstants.DrivesFolderName,
            child);

        // A configured LocalRootPath is used unless it contains \S3Drives; otherwise the root is
        // built under the user profile from the AppConstants drives folder names and the sanitized
        // connection name.
        if (!string.IsNullOrWhiteSpace(connection.LocalRootPath)
            && connection.LocalRootPath.IndexOf(@"\S3Drives", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return connection.LocalRootPath;
        }

        return driveRoot;
    }
}
