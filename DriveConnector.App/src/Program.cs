using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using DriveConnector.App.MibeVik;
using DriveConnector.Core;
using DriveConnector.Sync;
using Forms = System.Windows.Forms;

namespace DriveConnector.App;

public partial class App : Application
{
    public ConfigStore Store { get; } = new();
    public AppConfig Config { get; private set; } = new();
    public SyncEngine Engine { get; } = new();
    public MibeVikAccount Account { get; } = new();
    public DriveConnection? Drives { get; private set; }

    /// <summary>
    /// Held for the whole process lifetime; releasing it lets a second copy start.
    /// </summary>
    private Mutex? _mutex;
    private TrayService? _tray;
    private SettingsWindow? _settings;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Owning a named mutex in the Local namespace limits the app to one copy per user session;
        // a second launch finds it already exists and shuts down.
        _mutex = new Mutex(true, AppConstants.MutexName, out bool created);
        if (!created)
        {
            // The second copy never owned the mutex, so it is disposed here and nulled so OnExit
            // does not try to release a mutex this instance never held.
            _mutex.Dispose();
            _mutex = null;
            System.Windows.MessageBox.Show("MibeVik Drives is already running.", "MibeVik Drives");
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error("UI exception", args.Exception);
            // Marking the exception handled keeps a UI error from ending a tray app that is meant
            // to stay running.
            args.Handled = true;
        };

        // Config must be loaded before the account restore and key refresh, because
        // ApplyAccountKeys edits and saves Config.Connections.
        Config = Store.Load();
        StartupRegistration.Apply(Config.StartWithWindows);
        await Account.TryRestoreAsync();

        // Refresh this account's connections against its current keys (which can
        // rotate between sign-ins), so a registering instance uses the live keys.
        if (Account.IsSignedIn)
            await RefreshSavedDrivesAsync();

        _tray = new TrayService(this);

        Engine.ErrorReported += (name, message) =>
            Account.Log("drive", "error", name + ": " + message, [name]);

        // The engine raises this from background threads, so the refresh is marshalled onto the
        // dispatcher before touching tray or window controls.
        Engine.StatusChanged += () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                _tray?.Refresh();
                _settings?.Refresh();
            });
        };

        try
        {
            // Off the UI thread so a network error never freezes the window.
            if (Account.IsSignedIn)
                await Task.Run(() => Engine.StartAllAsync(Config));
        }
        catch (Exception ex)
        {
            AppLog.Error("Engine start failed", ex);
        }

        // Runs even if the engine failed to start, so the tray still reflects the current state.
        _tray.Refresh();

        // Always open the window so the app is visible (especially when launched
        // from the Start menu) and never appears to do nothing.
        ShowSettings();
    }

    public void ShowSettings()
    {
        if (_settings == null)
        {
            _settings = new SettingsWindow(this);
            // Clearing the field on close lets ShowSettings build a fresh window next time instead
            // of showing a closed one.
            _settings.Closed += (_, _) => _settings = null;
        }

        _settings.Show();
        _settings.Activate();
    }

    public async Task<bool> EnsureSignedInAsync(Window? owner)
    {
        if (Account.IsSignedIn)
            return true;

        LoginWindow login = new(Account) { Owner = owner };
        return login.ShowDialog() == true && Account.IsSignedIn;
    }

    public async Task SignOutAsync(bool clearConnections)
    {
        // Best effort cleanup of sync and S3 state; never blocks the sign-out itself.
        try
        {
            if (clearConnections)
            {
                // Iterates over a copy because forgetting a connection can change the engine state
                // while the loop walks the list.
                foreach (S3ConnectionConfig connection in Config.Connections.ToArray())
                    await ForgetConnectionAsync(connection);
                Config.Connections.Clear();
                SaveConfig();
            }
            else
            {
                await Engine.StopAllAsync();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Sign-out cleanup failed", ex);
        }

        // Sign-out runs even when cleanup threw, so a sync or S3 failure cannot leave the user
        // signed in.
        await Account.SignOutAsync();

        // When connections are cleared, the engine is stopped only after sign-out, so sync does
        // not restart with the removed credentials.
        if (clearConnections)
            await Engine.StopAllAsync();
    }

    public async Task ForgetConnectionAsync(S3ConnectionConfig connection)
    {
        // Order matters: sync stops first, then the sync root, drive letter and stored secret are
        // removed, so no running sync sees half-deleted state.
        await Engine.RemoveConnectionAsync(connection.Id, true);
        SyncEngine.UnregisterSyncRoot(connection.LocalRootPath);
        if (connection.DriveLetter is { } drive)
            DriveLetterBinder.Unbind(drive);
        CredentialStore.DeleteSecret(connection.Id);
    }

    /// <summary>
    /// Drops saved connections for buckets that are no longer part of this
    /// MibeVik account and refreshes access keys for the ones that are.
    /// </summary>
    public async Task ApplyAccountKeys(DriveConnection info)
    {
        // Bucket matching ignores case, so "Photos" and "photos" count as the same bucket; a null
        // bucket name counts as the empty string.
        HashSet<string> allowed = new(info.Buckets.Select(b => b.Bucket ?? ""), StringComparer.OrdinalIgnoreCase);
        // Connections are forgotten before they are removed from Config, so each one's Id, path
        // and drive letter are still available for cleanup.
        foreach (S3ConnectionConfig connection in Config.Connections.Where(c => !allowed.Contains(c.Bucket)).ToArray())
            await ForgetConnectionAsync(connection);
        Config.Connections.RemoveAll(c => !allowed.Contains(c.Bucket));

        // Only buckets still on the account get keys here, which replaces keys that rotated since
        // the last sign-in.
        foreach (S3ConnectionConfig connection in Config.Connections)
            Account.ApplyKeys(connection, info);

        SaveConfig();
    }

    public async Task<string?> LoadDrivesAsync()
    {
        if (!Account.IsSignedIn)
        {
            Drives = null;
            return "Sign in to see your MibeVik Drives.";
        }

        try
        {
            Drives = await Account.GetDrivesAsync();
            await ApplyAccountKeys(Drives);
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not load MibeVik drives", ex);
            // The message is returned for the caller to show, and Drives keeps its previous value.
            return ex.Message;
        }
    }

    public async Task RefreshAndStartAsync()
    {
        if (!Account.IsSignedIn)
            return;

        await RefreshSavedDrivesAsync();
        await Engine.StartAllAsync(Config);
    }

    private async Task RefreshSavedDrivesAsync()
    {
        try
        {
            DriveConnection info = await Account.GetDrivesAsync();
            await ApplyAccountKeys(info);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so startup and RefreshAndStartAsync still go on to start
            // the engine with the saved keys.
            AppLog.Error("Could not refresh MibeVik drives", ex);
        }
    }

    public void SaveConfig()
    {
        Store.Save(Config);
        // Startup registration is applied again on every save, so a change to StartWithWindows
        // takes effect without a restart.
        StartupRegistration.Apply(Config.StartWithWindows);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // Every engine stops before the mutex is released, so a new copy cannot start while sync
        // is still shutting down. The wait blocks: the dispatcher ends when OnExit returns, and
        // the mutex can only be released on this thread. The engine never resumes on it.
        Engine.StopAllAsync().GetAwaiter().GetResult();
        Engine.Dispose();
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>The per-user Run entry that starts the program when the user signs in.</summary>
public static class StartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool enabled)
    {
        // Called on every save, so a registry that refuses the write must not fail the save.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
                key.SetValue(AppConstants.RunValueName, "\"" + Environment.ProcessPath + "\"");
            else
                key.DeleteValue(AppConstants.RunValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not update the startup entry: " + ex.Message);
        }
    }
}

/// <summary>
/// The notification-area icon: its tooltip sums up the drives, a double-click opens the settings
/// window, and its menu reaches the dialogs for connecting and editing drives.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly App _app;
    private readonly Forms.NotifyIcon _icon;

    public TrayService(App app)
    {
        _app = app;
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = AppConstants.ProductName,
            ContextMenuStrip = new Forms.ContextMenuStrip(),
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => _app.ShowSettings();
        // Rebuilt on each opening, so the drive list and the pause state are current. A menu with no
        // items yet opens cancelled, so the opening is let through once the items are there.
        _icon.ContextMenuStrip.Opening += (_, e) =>
        {
            BuildMenu(_icon.ContextMenuStrip);
            e.Cancel = false;
        };
    }

    public void Refresh()
    {
        var statuses = _app.Engine.Statuses;
        var summary = statuses.Count == 0
            ? "no drives connected"
            : string.Join(", ", statuses.GroupBy(s => s.State).Select(g => $"{g.Count()} {g.Key.ToString().ToLowerInvariant()}"));
        var text = AppConstants.ProductName + ": " + summary;
        // The notify icon refuses a tooltip longer than 127 characters.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    private void BuildMenu(Forms.ContextMenuStrip menu)
    {
        menu.Items.Clear();
        menu.Items.Add("Open " + AppConstants.ProductName, null, (_, _) => _app.ShowSettings());
        menu.Items.Add("Connect drives…", null, async (_, _) => await ConnectDrivesAsync());
        menu.Items.Add(new Forms.ToolStripSeparator());
        foreach (var connection in _app.Config.Connections)
            menu.Items.Add($"Edit {connection.Name}…", null, async (_, _) => await EditDriveAsync(connection));
        var paused = _app.Config.Connections.Count > 0 && _app.Config.Connections.All(c => c.Paused);
        menu.Items.Add(paused ? "Resume syncing" : "Pause syncing", null, (_, _) => SetPaused(!paused));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => _app.Shutdown());
    }

    private async Task ConnectDrivesAsync()
    {
        if (!await _app.EnsureSignedInAsync(null))
            return;
        var error = await _app.LoadDrivesAsync();
        if (_app.Drives is null)
        {
            System.Windows.MessageBox.Show(error ?? "No MibeVik Drives were returned.", AppConstants.ProductName);
            return;
        }

        var setup = new DriveSetupWindow(_app.Drives, _app.Config.Connections);
        if (setup.ShowDialog() != true)
            return;
        foreach (var connection in setup.Created)
        {
            connection.Connected = true;
            _app.Config.Connections.Add(connection);
            _app.SaveConfig();
            try
            {
                await _app.Engine.StartConnectionAsync(connection);
                new DriveReadyWindow(connection).ShowDialog();
            }
            catch (Exception ex)
            {
                // As in the settings window: a drive that fails to start is saved as not connected.
                connection.Connected = false;
                _app.SaveConfig();
                System.Windows.MessageBox.Show(ex.Message, "Connect");
            }
        }
    }

    private async Task EditDriveAsync(S3ConnectionConfig connection)
    {
        if (new EditDriveWindow(connection, _app.Config.Connections).ShowDialog() != true)
            return;
        _app.SaveConfig();
        if (!connection.Connected)
            return;
        // Restarted so the drive letter and its label follow the edit.
        try { await _app.Engine.StartConnectionAsync(connection); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Edit drive"); }
    }

    private void SetPaused(bool paused)
    {
        foreach (var connection in _app.Config.Connections)
        {
            connection.Paused = paused;
            _app.Engine.SetPaused(connection.Id, paused);
        }
        _app.SaveConfig();
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
