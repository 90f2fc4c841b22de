/*
 * Picks a free sibling path for a conflicting copy of a local file or folder, probing until no
 * file or directory has the name.
 */
namespace DriveConnector.Core;

public static class ConflictNames
{
    public static string MakeConflictPath(string localPath)
    {
        var directory = Path.GetDirectoryName(localPath) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(localPath);
        var ext = Path.GetExtension(localPath);
        var candidate = Path.Combine(directory, name + " (S3 conflict)" + ext);
        var index = 2;
        // Example: report.txt gives report (S3 conflict).txt, then report (S3 conflict 2).txt,
        // then 3, and so on.
        while (File.Exists(candidate) || Directory.Exists(candidate))
        {
            candidate = Path.Combine(directory, $"{name} (S3 conflict {index}){ext}");
            index++;
        }

        return candidate;
    }
}
