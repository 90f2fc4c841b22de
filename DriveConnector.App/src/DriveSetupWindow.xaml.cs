/*
 * Builds one editable row per account bucket that is not already connected, each with a unique
 * suggested folder name and a choice of free drive letters. Connect checks every selected row's
 * name and letter against existing connections and against each other, then checks the endpoint.
 * Only after all checks pass does it create, for each row, a config, its sync folder and a stored
 * secret, and collect them in Created for the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using DriveConnector.Core;
using DriveConnector.Sync;

namespace DriveConnector.App;

/// <summary>
/// Picks which MibeVik Drive buckets to connect and how. Every new drive can get its
/// own drive letter, and each bucket becomes a folder under the sync root; existing
/// drive connections are left untouched.
/// </summary>
public partial class DriveSetupWindow : Window
{
    private readonly MibeVik.DriveConnection _info;
    private readonly HashSet<string> _existingNames;
    private readonly HashSet<char> _takenLetters;

    public DriveSetupWindow(MibeVik.DriveConnection info, IEnumerable<S3ConnectionConfig> existing)
    {
        _info = info;
        List<S3ConnectionConfig> existingList = existing.ToList();
        _existingNames = new HashSet<string>(existingList.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        // Stored upper-case so the letter checks in ConnectClicked match whatever case an existing
        // connection saved.
        _takenLetters = [.. existingList.Where(c => c.DriveLetter is not null).Select(c => char.ToUpperInvariant(c.DriveLetter!.Value))];

        InitializeComponent();

        List<string> letters = ["(none)"];
        // One list shared by every row: "(none)" first, then each letter from DriveLetterBinder
        // that no existing connection holds, shown like "E:".
        letters.AddRange(DriveLetterBinder.AvailableLetters().Where(c => !_takenLetters.Contains(c)).Select(c => c + ":"));

        // Starts with the existing names and grows with each suggestion, so two new buckets with
        // the same display name get distinct suggestions.
        HashSet<string> used = new(_existingNames, StringComparer.OrdinalIgnoreCase);
        List<BucketRow> rows = [];
        // Buckets already connected, matched case-insensitively by bucket name, get no row.
        foreach (MibeVik.DriveBucket bucket in info.Buckets.Where(b => !existingList.Any(c => c.Bucket.Equals(b.Bucket, StringComparison.OrdinalIgnoreCase))))
        {
            // Falls back from the display name to the bucket name, then to "Drive".
            string suggested = NextName(used, bucket.Name ?? bucket.Bucket ?? "Drive");
            used.Add(suggested);
            rows.Add(new BucketRow
            {
                Bucket = bucket.Bucket ?? "",
                Name = suggested,
                Drive = "(none)",
                Letters = letters,
                Selected = true,
            });
        }
        BucketList.ItemsSource = rows;

        if (BucketList.Items.Count == 0)
            StatusText.Text = "Every MibeVik Drive bucket on this account is already connected.";
    }

    /// <summary>Keeps a suggested name unique after "Drive", "Drive 2", ...</summary>
    private static string NextName(HashSet<string> used, string suggested)
    {
        string baseName = suggested.Trim();
        if (string.IsNullOrEmpty(baseName))
            baseName = "Drive";
        // With used holding "Drive" and "Drive 2", the base name "Drive" tries "Drive 2" and
        // returns "Drive 3"; matching follows the set's comparer, which is case-insensitive here.
        string candidate = baseName;
        int suffix = 2;
        while (used.Contains(candidate))
            candidate = $"{baseName} {suffix++}";
        return candidate;
    }

    private void ConnectClicked(object sender, RoutedEventArgs e)
    {
        if (BucketList.ItemsSource is not IEnumerable<BucketRow> all)
            return;
        List<BucketRow> chosen = all.Where(r => r.Selected).ToList();
        if (chosen.Count == 0)
        {
            StatusText.Text = "Select at least one bucket.";
            return;
        }

        // Every check runs before anything is created, so a rejected row leaves no folder, secret
        // or config behind.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        HashSet<char> letters = [];
        foreach (BucketRow row in chosen)
        {
            string name = row.Name.Trim();
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                StatusText.Text = "Every selected drive needs a unique folder name.";
                return;
            }
            if (_existingNames.Contains(name) || !names.Add(name))
            {
                StatusText.Text = $"\"{name}\" is already used. Each drive needs a unique name.";
                return;
            }
            string drive = row.Drive;
            // Any entry longer than one character other than "(none)" counts as a letter, using
            // its first character; for example, "e:" is checked as E.
            if (drive is { Length: > 1 } && drive != "(none)")
            {
                char letter = char.ToUpperInvariant(drive[0]);
                if (_takenLetters.Contains(letter) || !letters.Add(letter))
                {
                    StatusText.Text = $"Drive {letter}: is already used.";
                    return;
                }
            }
        }

        // MibeVik Drive buckets always live on the MibeVik endpoint.
        if (!AppConstants.IsMibeVikEndpoint(_info.Endpoint))
        {
            StatusText.Text = "Only the MibeVik endpoint can be connected.";
            return;
        }

        foreach (BucketRow row in chosen)
        {
            char? drive = row.Drive is { Length: > 1 } && row.Drive != "(none)" ? row.Drive[0] : null;
            S3ConnectionConfig config = new()
            {
                Name = row.Name.Trim(),
                Bucket = row.Bucket,
                Endpoint = _info.Endpoint.Trim(),
                Region = string.IsNullOrWhiteSpace(_info.Region) ? "us-east-1" : _info.Region,
                AccessKeyId = _info.AccessKey ?? "",
                ForcePathStyle = _info.PathStyle,
                AllowInsecureHttp = false,
                DriveLetter = drive,
                PollIntervalSeconds = AppConstants.DefaultPollSeconds,
            };
            // The folder comes from the finished config, so it is set after construction and
            // created on disk before the secret is saved.
            config.LocalRootPath = PathMapper.DefaultSyncRoot(config);
            Directory.CreateDirectory(config.LocalRootPath);
            CredentialStore.SaveSecret(config.Id, _info.SecretKey ?? "");
            Created.Add(config);
        }

        // Each chosen row adds one config unless a step throws, so a completed loop closes with
        // true.
        DialogResult = Created.Count > 0;
        Close();
    }

    public List<S3ConnectionConfig> Created { get; } = [];

    /// <summary>
    /// One list row; Letters is the shared option list and Drive holds the chosen entry's text.
    /// </summary>
    private sealed class BucketRow
    {
        public bool Selected { get; set; }
        public string Bucket { get; set; } = "";
        public string Name { get; set; } = "";
        public string Drive { get; set; } = "(none)";
        public List<string> Letters { get; set; } = [];
    }
}
