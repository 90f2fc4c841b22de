using System.Collections.Concurrent;
using DriveConnector.Core;
using DriveConnector.S3;
using DriveConnector.Sync.Native;

namespace DriveConnector.Sync;

/// Owns one SyncRootSession per enabled connection.
public sealed class SyncEngine : IDisposable
{
    private readonly ConcurrentDictionary<Guid, SyncRootSession> _sessions = new();
    private CancellationTokenSource? _lifetime;

    public event Action? StatusChanged;
    public event Action<string, string>? ErrorReported;

    public IReadOnlyList<ConnectionStatus> Statuses =>
        _sessions.Values.Select(s => s.Snapshot()).OrderBy(s => s.Name).ToList();

    public async Task StartAllAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        // Any running sessions are stopped and the old lifetime token is cancelled before a new
        // one is made.
        await StopAllAsync().ConfigureAwait(false);
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Connections are started one at a time. A failed start is logged and does not stop the
        // rest.
        foreach (var connection in config.Connections.Where(c => c.Connected))
        {
            try
            {
                await StartConnectionAsync(connection, _lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Error("Failed to start " + connection.Name, ex);
            }
        }
    }

    public async Task StartConnectionAsync(S3ConnectionConfig connection, CancellationToken cancellationToken = default)
    {
        // Only the supported storage endpoint may be connected.
        if (!AppConstants.IsMibeVikEndpoint(connection.Endpoint))
            throw new InvalidOperationException("Only MibeVik storage at https://s3.mibevik.example can be connected.");

        // This replaces an existing session for the same id instead of running two.
        await StopConnectionAsync(connection.Id).ConfigureAwait(false);
        // A missing secret becomes an empty string, and the session is started anyway.
        var secret = CredentialStore.LoadSecret(connection.Id) ?? "";
        var session = new SyncRootSession(connection, secret);
        session.Paused = connection.Paused;
        session.Changed += () => StatusChanged?.Invoke();
        session.ErrorReported += message => ErrorReported?.Invoke(connection.Name, message);
        // The session is registered before it starts, so its status shows while it is starting and
        // stays listed if the start throws.
        _sessions[connection.Id] = session;
        await session.StartAsync(cancellationToken).ConfigureAwait(false);
        StatusChanged?.Invoke();
    }

    public async Task StopConnectionAsync(Guid id)
    {
        if (!_sessions.TryRemove(id, out var session)) return;
        await session.StopAsync().ConfigureAwait(false);
        session.Dispose();
        StatusChanged?.Invoke();
    }

    public static void UnregisterSyncRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { CloudFilterNative.CfUnregisterSyncRoot(path); }
        catch (Exception ex) { AppLog.Warn($"Unregister {path}: {ex.Message}"); }
    }

    public async Task RemoveConnectionAsync(Guid id, bool unregister)
    {
        if (_sessions.TryRemove(id, out var session))
        {
            await session.StopAsync().ConfigureAwait(false);
            // The sync root is unregistered after stopping and before disposing.
            if (unregister) session.Unregister();
            session.Dispose();
        }
        // Fires even when no session matched the id.
        StatusChanged?.Invoke();
    }

    public async Task SyncNowAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(id, out var session))
            throw new InvalidOperationException("Connection is not running.");
        await session.SyncNowAsync(cancellationToken).ConfigureAwait(false);
        StatusChanged?.Invoke();
    }

    public void SetPaused(Guid id, bool paused)
    {
        if (_sessions.TryGetValue(id, out var session)) session.Paused = paused;
        StatusChanged?.Invoke();
    }

    public async Task StopAllAsync()
    {
        // Cancel may throw from callbacks or on an already-disposed source. Stopping the sessions
        // must still go ahead.
        try { _lifetime?.Cancel(); } catch { }
        foreach (var id in _sessions.Keys.ToArray()) await StopConnectionAsync(id).ConfigureAwait(false);
        _lifetime?.Dispose();
        _lifetime = null;
    }

    public static async Task TestConnectionAsync(S3ConnectionConfig connection, string secret, CancellationToken cancellationToken)
    {
        using var client = new S3StorageClient(connection, secret);
        await client.TestAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks until every session has stopped.
    /// </summary>
    public void Dispose() => StopAllAsync().GetAwaiter().GetResult();
}
