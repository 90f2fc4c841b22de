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
    public MibeVik.DriveConnection? Drives { get; private set; }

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
        _mutex = new Mutex(true, @"Local\S3DriveConnector.SingleInstance", out bool created);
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
    public async Task ApplyAccountKeys(MibeVik.DriveConnection info)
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
            MibeVik.DriveConnection info = await Account.GetDrivesAsync();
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

    protected override async void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // Every engine stops before the mutex is released, so a new copy cannot start while sync
        // is still shutting down.
        await Engine.StopAllAsync();
        Engine.Dispose();
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
