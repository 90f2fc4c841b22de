/*
 * Shows the buckets the signed-in account exposes as drives, with one ConnectionRow per bucket,
 * and lets the user name each one, pick a drive letter, and connect, disconnect, open or sync it.
 * LoadCatalogAsync merges the catalog in _app.Drives with the saved connections in _app.Config
 * into Rows, then AutoConfigureAsync connects buckets marked for automatic setup. Rows, config
 * entries and button Tags are matched by bucket name, case-insensitively. ApplyStatus copies
 * engine statuses back onto the rows. The _loading flag keeps the name and letter handlers from
 * saving programmatic changes as user edits.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using DriveConnector.App.MibeVik;
using DriveConnector.Core;
using Button = System.Windows.Controls.Button;

namespace DriveConnector.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Bindable model for one bucket's row. Bucket is init-only and serves as the key for matching
    /// this row against config entries, catalog entries and control Tags.
    /// </summary>
    public sealed class ConnectionRow : INotifyPropertyChanged
    {
        private string _name = "";
        private string _drive = "";
        private string _lastPoll = "";
        private string _activity = "";
        private bool _connected;
        private bool _isBusy;
        private string _connectIcon = "\uE768";
        private string _connectToolTip = "Connect";
        /// <summary>
        /// Letters holds only "(none)" until LetterChoices fills it. Drive holds either "X:" or
        /// "(none)", which ParseLetter turns back into a letter or null.
        /// </summary>
        private List<string> _letters = ["(none)"];
        public required string Bucket { get; init; }
        public string Name { get => _name; set => Set(ref _name, value); }
        public string Drive { get => _drive; set => Set(ref _drive, value); }
        /// <summary>Local time of the most recent poll cycle.</summary>
        public string LastPoll { get => _lastPoll; set => Set(ref _lastPoll, value); }
        public string Activity { get => _activity; set => Set(ref _activity, value); }
        public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
        public bool Connected { get => _connected; set => Set(ref _connected, value); }
        public string ConnectIcon { get => _connectIcon; set => Set(ref _connectIcon, value); }
        public string ConnectToolTip { get => _connectToolTip; set => Set(ref _connectToolTip, value); }
        public List<string> Letters { get => _letters; set => Set(ref _letters, value); }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when the value differs under default equality.
        /// List&lt;string&gt; compares by reference, so assigning a freshly built Letters list
        /// always notifies.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private readonly App _app;
    public ObservableCollection<ConnectionRow> Rows { get; } = [];
    /// <summary>
    /// Starts true so handlers that fire while the window is built and first filled do not write
    /// config. LoadCatalogAsync clears it.
    /// </summary>
    private bool _loading = true;

    public SettingsWindow(App app)
    {
        _app = app;
        InitializeComponent();
        ConnectionList.ItemsSource = Rows;
        // Set before the window is loaded, while _loading is true, so StartWithWindowsChanged
        // ignores this assignment instead of saving it back.
        StartWithWindowsCheck.IsChecked = _app.Config.StartWithWindows;
        UpdateAccount();
    }

    private async void WindowLoaded(object sender, RoutedEventArgs e) => await LoadCatalogAsync();

    private async void RefreshBucketsClicked(object sender, RoutedEventArgs e)
    {
        // Prompts for sign-in only when signed out. If the prompt is declined, nothing is
        // reloaded.
        if (!_app.Account.IsSignedIn && !await _app.EnsureSignedInAsync(this))
            return;
        RefreshBucketsButton.IsEnabled = false;
        try
        {
            await LoadCatalogAsync();
            // LoadCatalogAsync leaves the status empty only when rows were found, so its error and
            // empty-list messages are kept rather than overwritten.
            if (string.IsNullOrEmpty(StatusText.Text))
                StatusText.Text = "Drive list updated.";
        }
        finally
        {
            // Runs even if loading throws, and re-enables the button only while an account is
            // still signed in.
            RefreshBucketsButton.IsEnabled = _app.Account.IsSignedIn;
        }
    }

    private async void SignInOutClicked(object sender, RoutedEventArgs e)
    {
        if (_app.Account.IsSignedIn)
        {
            // Yes clears this account's connections, No signs out but keeps them, and Cancel
            // aborts without signing out.
            var choice = MessageBox.Show(this,
                "Remove this account's drives from this PC?\n\n" +
                "Yes: clear the connections so another account can use this computer.\n" +
                "No: sign out and keep the drives for this account.",
                "Sign out", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel) return;
            await _app.SignOutAsync(clearConnections: choice == MessageBoxResult.Yes);
            if (choice == MessageBoxResult.Yes)
                Rows.Clear();
            StatusText.Text = "";
            UpdateAccount();
        }
        else
        {
            try
            {
                if (!await _app.EnsureSignedInAsync(this))
                    return;
                // After a successful sign-in, the app is refreshed and started before the catalog
                // is reloaded into rows.
                await _app.RefreshAndStartAsync();
                await LoadCatalogAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Sign in");
            }
        }
    }

    /// <summary>
    /// Lets other code re-apply engine statuses to the rows without reloading the catalog.
    /// </summary>
    public void Refresh() => ApplyStatus();

    private async Task LoadCatalogAsync()
    {
        // Stays true through the merge so that changes made to rows and their letter lists do not
        // trigger saves. Each exit path below clears it.
        _loading = true;
        UpdateAccount();
        if (!_app.Account.IsSignedIn)
        {
            Rows.Clear();
            StatusText.Text = "Sign in to see buckets enabled as MibeVik Drives.";
            return;
        }

        StatusText.Text = "Looking for MibeVik Drives…";
        var error = await _app.LoadDrivesAsync();
        // A null catalog means the load produced nothing. The returned error text is shown, or a
        // fallback message when there is none.
        if (_app.Drives is null)
        {
            StatusText.Text = error ?? "No MibeVik Drives were returned.";
            // Rows from an earlier load stay on screen, so their edits must still be saved.
            _loading = false;
            return;
        }

        // Seeded with saved names so that a new row never takes a name an existing connection
        // already owns.
        var usedNames = new HashSet<string>(_app.Config.Connections.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        // Buckets with a null or empty name are skipped. The catalog order decides the row order.
        var discovered = _app.Drives.Buckets.Select(b => b.Bucket ?? "")
            .Where(b => b.Length > 0).ToList();
        for (var order = 0; order < discovered.Count; order++)
        {
            var bucket = discovered[order];
            var saved = _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase));
            var row = Rows.FirstOrDefault(r => r.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                var configured = _app.Drives.Buckets.First(b => b.Bucket == bucket);
                var suggestedName = string.IsNullOrWhiteSpace(configured.DisplayName)
                    ? configured.Name ?? bucket
                    : configured.DisplayName;
                // A saved name wins. Otherwise the display name, then Name, then the bucket is
                // deduplicated, e.g. suggestion "Photos" with "Photos" already used gives "Photos
                // 2".
                var name = saved?.Name ?? NextName(usedNames, suggestedName);
                usedNames.Add(name);
                // The catalog's assigned letter takes precedence over the letter saved in config.
                var letter = configured.AssignedLetter ?? saved?.DriveLetter;
                Rows.Insert(order, new ConnectionRow
                {
                    Bucket = bucket,
                    Name = name,
                    Drive = letter is { } value ? value + ":" : "(none)",
                    Letters = LetterChoices(letter, bucket),
                });
            }
            else
            {
                // An existing row keeps the user's current name and letter. Only its letter list
                // is rebuilt and it is moved to its catalog position. Earlier positions already
                // hold earlier buckets, so the move is always toward the front.
                row.Letters = LetterChoices(ParseLetter(row.Drive), row.Bucket);
                var current = Rows.IndexOf(row);
                if (current != order) Rows.Move(current, order);
            }
        }

        // Walks backwards so RemoveAt does not shift rows not yet checked. This drops rows for
        // buckets the catalog no longer returns.
        for (var i = Rows.Count - 1; i >= 0; i--)
            if (!discovered.Contains(Rows[i].Bucket, StringComparer.OrdinalIgnoreCase))
                Rows.RemoveAt(i);

        // Done after every row exists, because each row's list excludes letters that other rows
        // have selected.
        RefreshLetterChoices();
        _loading = false;
        ApplyStatus();
        StatusText.Text = Rows.Count == 0
            ? "No buckets are enabled as MibeVik Drives. Turn that on for a bucket, then sign in again."
            : "";
        // Runs after the status is set, so auto-setup messages can replace it.
        await AutoConfigureAsync();
    }

    /// <summary>Connects the buckets marked for automatic setup and shows a ready dialog for each one that connected.</summary>
    private async Task AutoConfigureAsync()
    {
        // Collects configs that connected so the ready dialogs can be shown after every bucket has
        // been tried.
        if (_app.Drives is null) return;
        var ready = new List<S3ConnectionConfig>();
        foreach (var bucket in _app.Drives.Buckets.Where(b => b.AutoConfigure && !string.IsNullOrWhiteSpace(b.Bucket)))
        {
            var row = Rows.FirstOrDefault(r => r.Bucket.Equals(bucket.Bucket, StringComparison.OrdinalIgnoreCase));
            // Rows already connected are left as they are.
            if (row is null || row.Connected) continue;
            var suggested = string.IsNullOrWhiteSpace(bucket.DisplayName) ? bucket.Name ?? bucket.Bucket : bucket.DisplayName;
            // Characters invalid in file names become spaces, because TryValidate rejects any name
            // that contains them.
            foreach (var invalid in Path.GetInvalidFileNameChars())
                suggested = suggested.Replace(invalid, ' ');
            suggested = suggested.Trim();
            // The name is deduplicated against the other rows only, so the row can keep its own
            // suggestion when nothing else uses it.
            row.Name = NextName(Rows.Where(r => !ReferenceEquals(r, row)).Select(r => r.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase), suggested);
            if (bucket.AssignedLetter is { } letter)
            {
                row.Drive = letter + ":";
                RefreshLetterChoices();
                // An assigned letter is required, not a preference. On a conflict the bucket is
                // logged, reported and skipped without connecting.
                if (!IsLetterAvailable(letter, row.Bucket))
                {
                    var message = $"{row.Name} cannot be installed unless {letter}: is free. That drive letter is already in use.";
                    StatusText.Text = message;
                    _app.Account.Log("drive", "error", message, new { bucket = bucket.Bucket, letter = letter.ToString() });
                    MessageBox.Show(this, message, "MibeVik Drive");
                    continue;
                }
            }
            else
            {
                // Without an assigned letter, the first letter not taken by another row is picked,
                // or "(none)" if none is free.
                row.Drive = FirstAvailableLetter(row) is { } auto ? auto + ":" : "(none)";
                RefreshLetterChoices();
            }
            // Failures are not shown as dialogs here. Only successful connections are collected
            // for the ready dialogs.
            var config = await ConnectRowAsync(row, showErrors: false);
            if (config is not null) ready.Add(config);
        }

        foreach (var config in ready)
            new DriveReadyWindow(config) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// A letter is refused when a mounted drive uses it that is not this bucket's own connected
    /// mapping, when another bucket's connected config holds it, or when another row has selected
    /// it. Example: a bucket connected on M: sees M: among the mounted drives, but ownByBucket is
    /// true, so M: stays available to it.
    /// </summary>
    private bool IsLetterAvailable(char letter, string bucket)
    {
        letter = char.ToUpperInvariant(letter);
        var used = DriveInfo.GetDrives().Any(drive => drive.Name.Length > 0 && char.ToUpperInvariant(drive.Name[0]) == letter);
        var ownByBucket = _app.Config.Connections.Any(c => c.Connected
                                                           && c.DriveLetter == letter
                                                           && c.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase));
        if (used && !ownByBucket) return false;
        if (_app.Config.Connections.Any(c => c.Connected
                                             && c.DriveLetter == letter
                                             && !c.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase)))
            return false;
        return !Rows.Any(r => !r.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase)
                              && ParseLetter(r.Drive) is { } selected
                              && char.ToUpperInvariant(selected) == letter);
    }

    private char? FirstAvailableLetter(ConnectionRow row)
    {
        // Passing null as the current letter means only letters that are unclaimed by other rows
        // are offered, in the order of AvailableLetters.
        var item = LetterChoices(null, row.Bucket).FirstOrDefault(item => item != "(none)");
        // Entries have the form "X:", so the first character is the letter.
        return string.IsNullOrEmpty(item) ? null : item[0];
    }

    private void ApplyStatus()
    {
        // Statuses are keyed by connection Id for lookup per row.
        var statuses = _app.Engine.Statuses.ToDictionary(s => s.Id);
        foreach (var row in Rows)
        {
            var config = _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase));
            // A row counts as connected only when its config is marked Connected and the engine
            // also reports a status for that Id.
            var connected = config is not null && config.Connected && statuses.ContainsKey(config.Id);
            row.Connected = connected;
            row.ConnectIcon = connected ? "\uE894" : "\uE768";
            row.ConnectToolTip = connected ? "Disconnect" : "Connect";
            if (config is not null && statuses.TryGetValue(config.Id, out var status))
            {
                row.LastPoll = status.LastPoll?.ToLocalTime().ToString("g") ?? "";
                // Explicit activity text wins. Otherwise pending operations show as "Syncing",
                // e.g. empty Activity with PendingOps 3 shows "Syncing" and marks the row busy.
                row.Activity = string.IsNullOrWhiteSpace(status.Activity)
                    ? status.PendingOps > 0 ? "Syncing" : ""
                    : status.Activity;
                row.IsBusy = !string.IsNullOrWhiteSpace(row.Activity) || status.State == EngineState.Connecting;
            }
            else
            {
                // Rows with no config or no engine status are reset, which also clears the busy
                // flags set by the connect and sync handlers.
                row.LastPoll = "";
                row.Activity = "";
                row.IsBusy = false;
            }
        }
        UpdateAccount();
    }

    private void UpdateAccount()
    {
        AccountText.Text = _app.Account.IsSignedIn ? $"Signed in as {_app.Account.Email}" : "Not signed in";
        TestModeBanner.Visibility = _app.Account.IsTestMode ? Visibility.Visible : Visibility.Collapsed;
        Title = _app.Account.IsTestMode ? "MibeVik Drives — TEST MODE" : "MibeVik Drives";
        SignInOutButton.Content = _app.Account.IsSignedIn ? "Sign out" : "Sign in";
        // Refreshing the buckets needs an account, so the button follows the sign-in state.
        RefreshBucketsButton.IsEnabled = _app.Account.IsSignedIn;
    }

    private void OpenDriveClicked(object sender, RoutedEventArgs e)
    {
        // Buttons carry their bucket name in Tag.
        if (sender is not Button { Tag: string bucket }) return;
        var config = _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase) && c.Connected);
        if (config is null) return;
        // Opens the drive root when a letter is mapped, otherwise the local root or the default
        // sync root. If the drive root is not present, the local folder is used instead when it
        // exists.
        var path = config.DriveLetter is { } letter ? letter + ":\\" : config.LocalRootPath ?? PathMapper.DefaultSyncRoot(config);
        if (!Directory.Exists(path) && config.LocalRootPath is { } folder && Directory.Exists(folder))
            path = folder;
        // UseShellExecute lets the shell open the path, for example as a folder window.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private async void ConnectClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string bucket }) return;
        var row = Rows.FirstOrDefault(r => r.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase));
        if (row is null) return;
        // The same button toggles between connecting and disconnecting, depending on the row's
        // state.
        if (row.Connected) await DisconnectAsync(row);
        else await ConnectRowAsync(row, showErrors: true);
    }

    /// <summary>
    /// Returns the saved config on success, or null after any refusal or failure. Config is written
    /// and saved before the engine starts, and Connected is reverted and saved again if starting
    /// throws.
    /// </summary>
    private async Task<S3ConnectionConfig?> ConnectRowAsync(ConnectionRow row, bool showErrors)
    {
        {
            // A catalog-assigned letter overrides whatever the user picked and must be free.
            if (_app.Drives?.Buckets.FirstOrDefault(b => b.Bucket?.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase) == true)?.AssignedLetter is { } assigned)
            {
                row.Drive = assigned + ":";
                if (!IsLetterAvailable(assigned, row.Bucket))
                {
                    var error = $"{row.Name} cannot be installed unless {assigned}: is free. That drive letter is already in use.";
                    StatusText.Text = error;
                    if (showErrors) MessageBox.Show(this, error, "MibeVik Drive");
                    return null;
                }
            }
            if (!TryValidate(row, out var message)) { if (showErrors) MessageBox.Show(this, message, "Connect"); return null; }
            if (_app.Drives is null) return null;
            // Reuses an existing config for the bucket so its Id and local root carry over.
            // Otherwise a new one is created.
            var config = _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase)) ?? new S3ConnectionConfig { Bucket = row.Bucket };
            config.Name = row.Name.Trim();
            config.DriveLetter = ParseLetter(row.Drive);
            config.Connected = true;
            // The ??= keeps an existing root and assigns the default only when none is set.
            config.LocalRootPath ??= PathMapper.DefaultSyncRoot(config);
            Directory.CreateDirectory(config.LocalRootPath);
            _app.Account.ApplyKeys(config, _app.Drives);
            // Adds the config only once, so reconnecting does not duplicate it.
            if (!_app.Config.Connections.Contains(config))
                _app.Config.Connections.Add(config);
            _app.SaveConfig();
            // Marks the row busy while the engine starts. ApplyStatus afterwards recomputes the
            // flag from engine status.
            row.IsBusy = true;
            try
            {
                await _app.Engine.StartConnectionAsync(config);
                _app.Account.Log("bucket", "drive_connected", $"Connected MibeVik Drive \"{config.Name}\".", new { config.Bucket, config.Name, drive = config.DriveLetter?.ToString() });
                StatusText.Text = "";
                ApplyStatus();
                return config;
            }
            catch (Exception ex)
            {
                config.Connected = false;
                _app.SaveConfig();
                _app.Account.Log("drive", "error", $"Could not connect \"{config.Name}\": {ex.Message}", new { config.Bucket, config.Name });
                if (showErrors) MessageBox.Show(this, ex.Message, "Connect");
                ApplyStatus();
                return null;
            }
        }
    }

    private async Task DisconnectAsync(ConnectionRow row)
    {
        var config = _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase));
        if (config is null) return;
        // The engine connection is removed by Id before the config is marked disconnected and
        // saved.
        await _app.Engine.RemoveConnectionAsync(config.Id, true);
        _app.Account.Log("bucket", "drive_disconnected", $"Disconnected MibeVik Drive \"{config.Name}\".", new { config.Bucket, config.Name });
        config.Connected = false;
        _app.SaveConfig();
        ApplyStatus();
    }

    /// <summary>
    /// The first click on an unfocused name box only focuses it. Marking the event handled stops
    /// that click from going further.
    /// </summary>
    private void NamePreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box || box.IsKeyboardFocusWithin) return;
        box.Focus();
        e.Handled = true;
    }

    private void NameLostFocus(object sender, RoutedEventArgs e)
    {
        // Ignored while loading, so names filled in by the merge are not saved.
        if (_loading || sender is not System.Windows.Controls.TextBox { Tag: string bucket }) return;
        var row = Rows.FirstOrDefault(r => r.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase));
        if (row is null) return;
        // An invalid name leaves the config untouched and only shows the problem.
        if (!TryValidate(row, out var message))
        {
            StatusText.Text = message;
            return;
        }
        var config = _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase));
        // Rows without a saved config keep the edited name on the row until they connect.
        if (config is null) return;
        config.Name = row.Name.Trim();
        _app.SaveConfig();
        // The drive label is updated only when a letter is mounted, while the folder display name
        // is updated whenever a local root is set.
        if (config.Connected && config.DriveLetter is { } letter)
            Sync.DriveLetterBinder.SetLabel(letter, config.Name);
        if (!string.IsNullOrWhiteSpace(config.LocalRootPath))
            Sync.DriveLetterBinder.SetFolderDisplayName(config.LocalRootPath, config.Name);
        StatusText.Text = "";
    }

    private async void DriveChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || e.AddedItems.Count == 0 || sender is not System.Windows.Controls.ComboBox { Tag: string bucket })
            return;
        // Rebuilt first so the other rows' lists reflect this new pick.
        RefreshLetterChoices();
        var row = Rows.FirstOrDefault(r => r.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase));
        var config = row is null ? null : _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase));
        // For a row that is not connected, the choice stays on the row until ConnectRowAsync saves
        // it.
        if (row is null || config is null || !config.Connected) return;
        if (ParseLetter(row.Drive) is { } chosen && _app.Config.Connections.Any(c => c.Connected
                                                                           && c.Id != config.Id
                                                                           && c.DriveLetter == chosen))
        {
            StatusText.Text = $"Drive {chosen}: is already used.";
            // On a clash with another connected drive, the row reverts to its saved letter, or to
            // "(none)".
            row.Drive = config.DriveLetter is { } current ? current + ":" : "(none)";
            return;
        }
        config.DriveLetter = ParseLetter(row.Drive);
        _app.SaveConfig();
        // Restarts the connection with the new letter. A failure is shown in the status text only.
        try { await _app.Engine.StartConnectionAsync(config); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        ApplyStatus();
    }

    private async void SyncClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string bucket) return;
        var row = Rows.FirstOrDefault(r => r.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase));
        var config = row is null ? null : _app.Config.Connections.FirstOrDefault(c => c.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase) && c.Connected);
        if (config is null) return;
        // The busy flag and disabled button last until the finally block re-enables the button and
        // ApplyStatus recomputes busy from the engine.
        row.IsBusy = true;
        SpinSyncIcon(button);
        button.IsEnabled = false;
        try
        {
            await _app.Engine.SyncNowAsync(config.Id);
        }
        catch (Exception ex)
        {
            _app.Account.Log("drive", "error", $"Sync failed for \"{config.Name}\": {ex.Message}", new { config.Bucket, config.Name });
            StatusText.Text = ex.Message;
        }
        finally
        {
            button.IsEnabled = true;
            ApplyStatus();
        }
    }

    /// <summary>
    /// Checks, in order, a non-empty trimmed name with no invalid file-name characters, a name
    /// unique among the other rows ignoring case, and a letter not held by another bucket's
    /// connected config. Letters selected by other rows are kept out through LetterChoices.
    /// </summary>
    private bool TryValidate(ConnectionRow row, out string message)
    {
        var name = row.Name.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { message = "Each drive needs a unique folder name."; return false; }
        if (Rows.Any(r => !r.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase)
                          && r.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
        { message = $"\"{name}\" is already used. Each drive needs a unique name."; return false; }
        if (ParseLetter(row.Drive) is { } chosen && _app.Config.Connections.Any(c => c.Connected
                                                                           && !c.Bucket.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase)
                                                                           && c.DriveLetter == chosen))
        { message = $"Drive {chosen}: is already used."; return false; }
        message = "";
        return true;
    }

    private void RefreshLetterChoices()
    {
        // The previous value is restored rather than false, so a call from inside LoadCatalogAsync
        // keeps loading true. Selection changes raised while the lists are swapped are ignored by
        // DriveChanged.
        var wasLoading = _loading;
        _loading = true;
        foreach (var row in Rows)
            row.Letters = LetterChoices(ParseLetter(row.Drive), row.Bucket);
        _loading = wasLoading;
    }

    /// <summary>
    /// "(none)" always comes first, then the letters from AvailableLetters that no other row has
    /// selected, always keeping current. Example: if row A selects M:, row B's list omits M: while
    /// row A's keeps it. A current letter missing from the available list is inserted right after
    /// "(none)".
    /// </summary>
    private List<string> LetterChoices(char? current, string bucket)
    {
        var otherSelections = Rows.Where(r => !r.Bucket.Equals(bucket, StringComparison.OrdinalIgnoreCase))
            .Select(r => ParseLetter(r.Drive)).Where(c => c.HasValue).Select(c => c!.Value).ToHashSet();
        var choices = new List<string> { "(none)" };
        foreach (var letter in Sync.DriveLetterBinder.AvailableLetters())
            if (letter == current || !otherSelections.Contains(letter))
                choices.Add(letter + ":");
        if (current is { } selected && !choices.Contains(selected + ":"))
            choices.Insert(1, selected + ":");
        return choices;
    }

    private static char? ParseLetter(string? value)
    {
        // Null, a single character and "(none)" all mean no letter. Otherwise the first character
        // is upper-cased, e.g. "m:" gives 'M'.
        if (value is null || value.Length <= 1 || value == "(none)") return null;
        return char.ToUpperInvariant(value[0]);
    }

    private static string NextName(HashSet<string> used, string suggested)
    {
        // Blank suggestions fall back to "Drive". Numbering starts at 2, e.g. with {"Drive",
        // "Drive 2"} used the result is "Drive 3". Whether the match ignores case depends on the
        // set's comparer.
        var baseName = string.IsNullOrWhiteSpace(suggested) ? "Drive" : suggested.Trim();
        var candidate = baseName;
        var counter = 2;
        while (used.Contains(candidate))
            candidate = $"{baseName} {counter++}";
        return candidate;
    }

    /// <summary>
    /// Spins the TextBlock icon one full turn around its centre over 650 ms with ease-in-out,
    /// reusing an existing RotateTransform if there is one. Any other button content is left alone.
    /// </summary>
    private static void SpinSyncIcon(Button button)
    {
        if (button.Content is not System.Windows.Controls.TextBlock icon) return;
        icon.RenderTransformOrigin = new Point(0.5, 0.5);
        var rotation = icon.RenderTransform as System.Windows.Media.RotateTransform;
        if (rotation is null)
        {
            rotation = new System.Windows.Media.RotateTransform();
            icon.RenderTransform = rotation;
        }
        rotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(650))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
    }

    private void StartWithWindowsChanged(object sender, RoutedEventArgs e)
    {
        // Skips only the change raised before the window has loaded. After that every toggle is
        // saved.
        if (_loading && !IsLoaded) return;
        _app.Config.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        _app.SaveConfig();
    }
}
