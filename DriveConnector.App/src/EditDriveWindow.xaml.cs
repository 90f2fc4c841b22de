/*
 * A dialog for renaming one stored connection and choosing its drive letter. The constructor
 * collects the names and letters used by the other connections, then fills the letter list with
 * "(none)" plus the free letters. SaveClicked checks the input against those sets. Only when every
 * check passes does it write the name and letter onto the passed-in connection object and close
 * with DialogResult true.
 */
using System.IO;
using System.Windows;
using DriveConnector.Core;
using DriveConnector.Sync;

namespace DriveConnector.App;

/// <summary>Rename a drive and (re)assign its drive letter.</summary>
public partial class EditDriveWindow : Window
{
    private readonly S3ConnectionConfig _connection;
    private readonly HashSet<string> _takenNames;
    private readonly HashSet<char> _takenLetters;

    public EditDriveWindow(S3ConnectionConfig connection, IEnumerable<S3ConnectionConfig> others)
    {
        _connection = connection;
        // The connection being edited is dropped by Id, so its own name and letter never count as
        // taken.
        var list = others.Where(c => c.Id != connection.Id).ToList();
        // The comparison ignores case, so "Work" clashes with an existing "work".
        _takenNames = new HashSet<string>(list.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        // Letters are upper-cased here and again when saving, so 'e' and 'E' are treated as the
        // same drive.
        _takenLetters = list.Where(c => c.DriveLetter != null)
                            .Select(c => char.ToUpperInvariant(c.DriveLetter!.Value))
                            .ToHashSet();

        InitializeComponent();
        BucketText.Text = "Bucket: " + connection.Bucket;
        NameBox.Text = connection.Name;

        DriveLetterBox.Items.Add("(none)");
        foreach (var letter in DriveLetterBinder.AvailableLetters().Where(c => !_takenLetters.Contains(c)))
            DriveLetterBox.Items.Add($"{letter}:");

        if (connection.DriveLetter is { } current)
        {
            var item = $"{current}:";
            // The current letter may be missing from AvailableLetters. It is inserted at index 1,
            // right after "(none)", so it can still be selected.
            if (!DriveLetterBox.Items.Contains(item))
                DriveLetterBox.Items.Insert(1, item);
            DriveLetterBox.SelectedItem = item;
        }
        else
        {
            DriveLetterBox.SelectedIndex = 0;
        }
    }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Name is required.";
            return;
        }
        // The name must be usable as a folder name. Any character from GetInvalidFileNameChars is
        // rejected, as is a name that clashes with another connection.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || _takenNames.Contains(name))
        {
            StatusText.Text = "Choose a unique name that can be used as a folder.";
            return;
        }

        char? letter = null;
        // Items have the form "E:", so the first character is the letter.
        if (DriveLetterBox.SelectedItem is string sel && sel != "(none)" && sel.Length > 0)
        {
            letter = char.ToUpperInvariant(sel[0]);
            if (_takenLetters.Contains(letter.Value))
            {
                StatusText.Text = $"Drive {letter}: is already used.";
                return;
            }
        }

        // This check runs after validation but before any change, so on failure the connection is
        // left untouched.
        if (!AppConstants.IsMibeVikEndpoint(_connection.Endpoint))
        {
            StatusText.Text = "This connection is not a DiskSpace drive.";
            return;
        }
        _connection.Name = name;
        _connection.DriveLetter = letter;
        DialogResult = true;
        Close();
    }
}
