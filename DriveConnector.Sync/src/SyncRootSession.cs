using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using DriveConnector.Core;
using DriveConnector.S3;
using DriveConnector.Sync.Native;
using static DriveConnector.Sync.Native.CloudFilterNative;

namespace DriveConnector.Sync;

/// <summary>
/// One connected drive: its folder registered as a Cloud Files sync root, the platform's callbacks
/// answered from the bucket, and the poll loop that carries changes both ways.
/// </summary>
internal sealed class SyncRootSession : IDisposable
{
    /// <summary>A multiple of 4 KB, as TRANSFER_DATA requires of every range short of the end of file.</summary>
    private const int ChunkSize = 1024 * 1024;

    private readonly S3ConnectionConfig _connection;
    private readonly S3StorageClient _client;
    private readonly PathMapper _mapper;
    private readonly SemaphoreSlim _listings = new(AppConstants.MaxListings);
    private readonly SemaphoreSlim _hydrations = new(AppConstants.MaxHydrations);
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private readonly ConcurrentDictionary<(long TransferKey, long Offset), CancellationTokenSource> _fetches = new();
    /// <summary>The platform calls these through raw pointers, so they must outlive the connection.</summary>
    private readonly List<CfCallback> _callbacks = [];
    private readonly object _gate = new();
    private CancellationTokenSource _lifetime = new();
    private Task? _pollLoop;
    private long _connectionKey;
    private bool _connected;
    private char? _boundLetter;
    private volatile bool _paused;
    private EngineState _state = EngineState.Disconnected;
    private string _activity = "";
    private string? _lastError;
    private DateTimeOffset? _lastPoll;
    private int _pendingOps;
    /// <summary>The entry the poll is removing because the bucket no longer holds it; its delete callbacks leave the bucket alone.</summary>
    private volatile string? _removing;

    public SyncRootSession(S3ConnectionConfig connection, string secret)
    {
        _connection = connection;
        _client = new S3StorageClient(connection, secret);
        _mapper = new PathMapper(PathMapper.DefaultSyncRoot(connection), connection.Prefix);
    }

    public event Action? Changed;
    public event Action<string>? ErrorReported;

    /// <summary>Stops polling and uploads; downloads and other callbacks still run.</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            _paused = value;
            Changed?.Invoke();
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        SetState(EngineState.Connecting, "Connecting");
        var root = _mapper.SyncRoot;
        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(root);
                try
                {
                    Register(root);
                }
                catch (Exception ex)
                {
                    // Cloud tags left by a crash or another provider can keep the root from
                    // registering. They are stripped only then: the drive's own placeholders stay
                    // valid across a restart, and stripping them with no provider connected leaves
                    // files never downloaded as zeros.
                    AppLog.Warn($"Registering {root} failed, repairing its cloud tags: {ex.Message}");
                    var repaired = PlaceholderOps.RepairTree(root);
                    if (repaired > 0)
                        AppLog.Info($"Stripped {repaired} leftover cloud tags under {root}");
                    if (CloudReparse.HasCorruptPlaceholders(root))
                        CloudReparse.ForceClearContents(root);
                    Register(root);
                }
                Connect(root);
                if (_connection.DriveLetter is { } letter)
                {
                    DriveLetterBinder.Bind(letter, root, _connection.Name);
                    _boundLetter = letter;
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Fail("Could not connect " + _connection.Name, ex);
            throw;
        }

        SetState(EngineState.Idle, "");
        _pollLoop = Task.Run(() => PollLoopAsync(_lifetime.Token));
    }

    public Task SyncNowAsync(CancellationToken cancellationToken) => PollOnceAsync(cancellationToken);

    public async Task StopAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        if (_pollLoop is not null)
        {
            // The loop ends on the cancellation; its errors were already reported.
            try { await _pollLoop.ConfigureAwait(false); } catch { }
        }

        if (_connected)
        {
            _connected = false;
            var hr = CfDisconnectSyncRoot(_connectionKey);
            if (hr < 0)
                AppLog.Warn($"CfDisconnectSyncRoot {_mapper.SyncRoot}: 0x{hr:X8}");
        }

        if (_boundLetter is { } letter)
        {
            DriveLetterBinder.Unbind(letter);
            _boundLetter = null;
        }

        SetState(EngineState.Disconnected, "");
    }

    /// <summary>
    /// Removes the sync root registration and strips the cloud tags, so the files that were
    /// downloaded stay usable as ordinary files.
    /// </summary>
    public void Unregister()
    {
        var hr = CfUnregisterSyncRoot(_mapper.SyncRoot);
        if (hr < 0)
            AppLog.Warn($"CfUnregisterSyncRoot {_mapper.SyncRoot}: 0x{hr:X8}");
        var stripped = CloudReparse.RepairForDelete(_mapper.SyncRoot);
        AppLog.Info($"Unregistered {_mapper.SyncRoot}; stripped {stripped} cloud tags");
    }

    public ConnectionStatus Snapshot()
    {
        lock (_gate)
        {
            return new ConnectionStatus
            {
                Id = _connection.Id,
                Name = _connection.Name,
                State = _paused && _state is EngineState.Idle or EngineState.Syncing ? EngineState.Paused : _state,
                Activity = _activity,
                LastError = _lastError,
                LastPoll = _lastPoll,
                PendingOps = _pendingOps,
                LocalRoot = _mapper.SyncRoot,
                DriveLetter = _connection.DriveLetter,
            };
        }
    }

    public void Dispose()
    {
        _lifetime.Dispose();
        _client.Dispose();
        _listings.Dispose();
        _hydrations.Dispose();
        _pollGate.Dispose();
    }

    private static void Register(string root)
    {
        var name = Marshal.StringToHGlobalUni(AppConstants.ProviderName);
        var version = Marshal.StringToHGlobalUni(AppConstants.ProviderVersion);
        try
        {
            var registration = new CF_SYNC_REGISTRATION
            {
                StructSize = (uint)Marshal.SizeOf<CF_SYNC_REGISTRATION>(),
                ProviderName = name,
                ProviderVersion = version,
                ProviderId = AppConstants.ProviderId,
            };
            // Folders are listed on demand in full, files are downloaded progressively, and any
            // local change clears the in-sync state that the poll loop looks for. The root is
            // filled by the poll instead: it keeps the files of earlier runs, and only folders
            // made from the bucket, with nothing local in them, are listed on demand.
            var policies = new CF_SYNC_POLICIES
            {
                StructSize = (uint)Marshal.SizeOf<CF_SYNC_POLICIES>(),
                HydrationPrimary = CF_HYDRATION_POLICY_PROGRESSIVE,
                PopulationPrimary = CF_POPULATION_POLICY_FULL,
                InSync = CF_INSYNC_POLICY_TRACK_ALL,
            };
            const uint flags = CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT | CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT;
            var hr = CfRegisterSyncRoot(root, ref registration, ref policies, flags);
            // A root registered by an earlier run needs the update flag.
            if (hr < 0)
                hr = CfRegisterSyncRoot(root, ref registration, ref policies, flags | CF_REGISTER_FLAG_UPDATE);
            ThrowIfFailed(hr, "CfRegisterSyncRoot");
        }
        finally
        {
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(version);
        }
    }

    private void Connect(string root)
    {
        CfCallbackType[] types =
        [
            CfCallbackType.FetchPlaceholders, CfCallbackType.FetchData, CfCallbackType.CancelFetchData,
            CfCallbackType.ValidateData, CfCallbackType.NotifyDelete, CfCallbackType.NotifyRename,
            CfCallbackType.NotifyRenameCompletion,
        ];
        var table = new CF_CALLBACK_REGISTRATION[types.Length + 1];
        for (var i = 0; i < types.Length; i++)
        {
            var type = types[i];
            CfCallback callback = (info, parameters) => OnCallback(type, info, parameters);
            _callbacks.Add(callback);
            table[i] = new CF_CALLBACK_REGISTRATION { Type = type, Callback = Marshal.GetFunctionPointerForDelegate(callback) };
        }
        table[^1] = new CF_CALLBACK_REGISTRATION { Type = CfCallbackType.None };
        ThrowIfFailed(CfConnectSyncRoot(root, table, nint.Zero, CF_CONNECT_FLAG_NONE, out _connectionKey), "CfConnectSyncRoot");
        _connected = true;
    }

    /// <summary>
    /// Runs on a platform thread: copies what it needs and returns, so the platform is never held
    /// up by the network. No exception may escape into native code.
    /// </summary>
    private void OnCallback(CfCallbackType type, nint info, nint parameters)
    {
        try
        {
            // The union of CF_CALLBACK_PARAMETERS follows its 32-bit size, aligned to 8.
            var snapshot = CallbackSnapshot.Capture(type, info, parameters + 8);
            if (type == CfCallbackType.CancelFetchData)
            {
                foreach (var (key, fetch) in _fetches)
                    if (key.TransferKey == snapshot.TransferKey)
                        _ = fetch.CancelAsync();
                return;
            }

            Interlocked.Increment(ref _pendingOps);
            Changed?.Invoke();
            _ = Task.Run(() => HandleAsync(snapshot));
        }
        catch (Exception ex)
        {
            AppLog.Error("Callback " + type, ex);
        }
    }

    private async Task HandleAsync(CallbackSnapshot snapshot)
    {
        try
        {
            switch (snapshot.Type)
            {
                case CfCallbackType.FetchPlaceholders:
                    await FetchPlaceholdersAsync(snapshot).ConfigureAwait(false);
                    break;
                case CfCallbackType.FetchData:
                    await FetchDataAsync(snapshot).ConfigureAwait(false);
                    break;
                case CfCallbackType.ValidateData:
                    Execute(snapshot, CfOperationType.AckData, new CF_OPERATION_PARAMETERS
                    {
                        AckOffset = snapshot.RequiredOffset,
                        AckLength = snapshot.RequiredLength,
                    });
                    break;
                case CfCallbackType.NotifyDelete:
                    await DeleteAsync(snapshot).ConfigureAwait(false);
                    break;
                case CfCallbackType.NotifyRename:
                    await RenameAsync(snapshot).ConfigureAwait(false);
                    break;
                case CfCallbackType.NotifyRenameCompletion:
                    RenameCompleted(snapshot);
                    break;
            }
        }
        catch (Exception ex)
        {
            Report($"{snapshot.Type} failed for {Path.GetFileName(snapshot.NormalizedPath)}", ex);
        }
        finally
        {
            Interlocked.Decrement(ref _pendingOps);
            SetActivity("");
        }
    }

    private async Task FetchPlaceholdersAsync(CallbackSnapshot snapshot)
    {
        var directory = ToFullPath(snapshot.NormalizedPath);
        var relative = _mapper.ToRelative(directory);
        IReadOnlyList<S3Item> items = [];
        var status = STATUS_SUCCESS;
        try
        {
            await _listings.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            try
            {
                SetActivity("Listing " + (relative.Length == 0 ? _connection.Name : relative));
                items = await _client.ListChildrenAsync(_mapper.ToS3Prefix(relative), _lifetime.Token).ConfigureAwait(false);
            }
            finally { _listings.Release(); }
        }
        catch (Exception ex)
        {
            status = STATUS_UNSUCCESSFUL;
            Report("Could not list " + directory, ex);
        }

        var children = Children(relative, items).ToList();
        using var batch = new PlaceholderBatch(children, _mapper);
        Execute(snapshot, CfOperationType.TransferPlaceholders, new CF_OPERATION_PARAMETERS
        {
            Flags = status == STATUS_SUCCESS ? CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION : 0,
            CompletionStatus = status,
            PlaceholderTotalCount = children.Count,
            PlaceholderArray = batch.Pointer,
            PlaceholderCount = (uint)children.Count,
        });
    }

    private async Task FetchDataAsync(CallbackSnapshot snapshot)
    {
        var path = ToFullPath(snapshot.NormalizedPath);
        var key = _mapper.ToS3Key(path, isDirectory: false);
        var offset = snapshot.RequiredOffset;
        // The platform asks for whole pages, so the range may run past the end of the file.
        var end = Math.Min(snapshot.RequiredOffset + snapshot.RequiredLength, snapshot.FileSize);
        var fetchKey = (snapshot.TransferKey, snapshot.RequiredOffset);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _fetches[fetchKey] = cancel;
        try
        {
            await _hydrations.WaitAsync(cancel.Token).ConfigureAwait(false);
            try
            {
                SetActivity("Downloading " + Path.GetFileName(path));
                var buffer = new byte[ChunkSize];
                while (offset < end)
                {
                    var length = (int)Math.Min(ChunkSize, end - offset);
                    var read = await _client.ReadRangeAsync(key, offset, length, buffer, cancel.Token).ConfigureAwait(false);
                    if (read == 0)
                        throw new IOException($"{key} is shorter than its placeholder.");
                    TransferData(snapshot, buffer, offset, read, STATUS_SUCCESS);
                    offset += read;
                }
            }
            finally { _hydrations.Release(); }
        }
        catch (Exception ex)
        {
            // The rest of the range is failed, so the reading program gets an error at once
            // instead of waiting for the platform's timeout.
            if (offset < end)
            {
                try { TransferData(snapshot, null, offset, end - offset, STATUS_UNSUCCESSFUL); }
                catch (Exception transferError) { AppLog.Warn("Failing the download: " + transferError.Message); }
            }
            if (!cancel.IsCancellationRequested)
                Report("Could not download " + Path.GetFileName(path), ex);
        }
        finally
        {
            _fetches.TryRemove(fetchKey, out _);
        }
    }

    private async Task DeleteAsync(CallbackSnapshot snapshot)
    {
        var path = ToFullPath(snapshot.NormalizedPath);
        var status = STATUS_SUCCESS;
        try
        {
            var isDirectory = (snapshot.Flags & CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY) != 0;
            // An undelete, or a removal the poll makes itself, is only acknowledged.
            var removedByPoll = _removing is { } removing && (path.Equals(removing, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(removing + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            if (!removedByPoll && (snapshot.Flags & CF_CALLBACK_DELETE_FLAG_IS_UNDELETE) == 0)
            {
                SetActivity("Deleting " + Path.GetFileName(path));
                await DeleteRemoteAsync(_mapper.ToS3Key(path, isDirectory), isDirectory).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            status = STATUS_UNSUCCESSFUL;
            Report("Could not delete " + Path.GetFileName(path), ex);
        }
        Execute(snapshot, CfOperationType.AckDelete, new CF_OPERATION_PARAMETERS { CompletionStatus = status });
    }

    private async Task RenameAsync(CallbackSnapshot snapshot)
    {
        var source = ToFullPath(snapshot.NormalizedPath);
        var status = STATUS_SUCCESS;
        try
        {
            var target = ToFullPath(snapshot.ExtraPath ?? "");
            var isDirectory = (snapshot.Flags & CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY) != 0;
            var sourceKey = _mapper.ToS3Key(source, isDirectory);
            SetActivity("Moving " + Path.GetFileName(source));
            // Moved out of the drive, the item leaves the bucket; moved inside, it is copied first.
            if (_mapper.ToRelative(target).Length > 0)
            {
                var targetKey = _mapper.ToS3Key(target, isDirectory);
                if (isDirectory)
                    await _client.CopyPrefixAsync(sourceKey, targetKey, null, _lifetime.Token).ConfigureAwait(false);
                else
                    await _client.CopyObjectAsync(sourceKey, targetKey, _lifetime.Token).ConfigureAwait(false);
            }
            await DeleteRemoteAsync(sourceKey, isDirectory).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            status = STATUS_UNSUCCESSFUL;
            Report("Could not move " + Path.GetFileName(source), ex);
        }
        Execute(snapshot, CfOperationType.AckRename, new CF_OPERATION_PARAMETERS { CompletionStatus = status });
    }

    /// <summary>
    /// Records the new key in the moved placeholder. A file with local changes is left alone: the
    /// poll uploads it under its new key and writes its identity then.
    /// </summary>
    private void RenameCompleted(CallbackSnapshot snapshot)
    {
        var path = ToFullPath(snapshot.NormalizedPath);
        if (snapshot.Identity is not { } identity || !PlaceholderOps.IsInSync(path))
            return;
        identity.Key = _mapper.ToS3Key(path, identity.IsDirectory);
        PlaceholderOps.UpdateIdentity(path, identity, identity.Size, identity.LastModified);
    }

    private async Task DeleteRemoteAsync(string key, bool isDirectory)
    {
        // The root maps to the prefix itself; deleting it would empty the whole drive.
        if (key.Length == 0 || key == _mapper.Prefix)
            return;
        if (isDirectory)
            await _client.DeletePrefixAsync(key, _lifetime.Token).ConfigureAwait(false);
        else
            await _client.DeleteObjectAsync(key, _lifetime.Token).ConfigureAwait(false);
    }

    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // PollOnceAsync reported it; the next round tries again.
            }
            // The wait ends quietly on cancellation, and the loop with it.
            await Task.Delay(TimeSpan.FromSeconds(_connection.PollIntervalSeconds), cancellationToken)
                .ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        }
    }

    private async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        if (_paused || !_connected)
            return;
        await _pollGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetState(EngineState.Syncing, "Checking for changes");
            var remote = new Dictionary<string, S3Item>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in await _client.ListAllAsync(_mapper.Prefix, cancellationToken).ConfigureAwait(false))
            {
                remote[item.Key] = item;
                // Folders exist in S3 only as the prefixes of their keys, unless a marker was made.
                var parent = item.Key.TrimEnd('/');
                for (var slash = parent.LastIndexOf('/'); slash > 0 && slash >= _mapper.Prefix.Length; slash = parent.LastIndexOf('/', slash - 1))
                {
                    var folder = parent[..(slash + 1)];
                    if (!remote.TryAdd(folder, new S3Item { Key = folder, Name = folder, IsDirectory = true, LastModified = item.LastModified }))
                        break;
                }
            }

            await SyncFolderAsync(_mapper.SyncRoot, remote, cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                _lastPoll = DateTimeOffset.Now;
                _lastError = null;
            }
            SetState(EngineState.Idle, "");
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Fail("Sync failed for " + _connection.Name, ex);
            throw;
        }
        finally
        {
            _pollGate.Release();
        }
    }

    /// <summary>
    /// Brings one populated folder in line with the listing: each local entry is uploaded,
    /// refreshed or removed, and remote entries not on disk yet become placeholders.
    /// </summary>
    private async Task SyncFolderAsync(string directory, Dictionary<string, S3Item> remote, CancellationToken cancellationToken)
    {
        var relative = _mapper.ToRelative(directory);
        var prefix = _mapper.ToS3Prefix(relative);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFileSystemEntries(directory).ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // An entry removed since the enumeration (an editor's temporary file) fails here.
                var attributes = File.GetAttributes(path);
                // desktop.ini and the like belong to Explorer, not to the drive.
                if (attributes.HasFlag(FileAttributes.Hidden | FileAttributes.System))
                    continue;
                var isDirectory = attributes.HasFlag(FileAttributes.Directory);
                var key = _mapper.ToS3Key(path, isDirectory);
                seen.Add(key);
                remote.TryGetValue(key, out var item);
                if (isDirectory)
                    await SyncDirectoryAsync(path, key, item, remote, cancellationToken).ConfigureAwait(false);
                else
                    await SyncFileAsync(path, key, item, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Report("Could not sync " + _mapper.ToRelative(path), ex);
            }
        }

        var missing = Children(relative, remote.Values.Where(i => IsDirectChild(i.Key, prefix) && !seen.Contains(i.Key))).ToList();
        if (missing.Count == 0)
            return;
        using var batch = new PlaceholderBatch(missing, _mapper);
        ThrowIfFailed(CfCreatePlaceholders(directory, batch.Infos, (uint)batch.Infos.Length, CF_CREATE_FLAG_NONE, out _), "CfCreatePlaceholders");
    }

    private async Task SyncFileAsync(string path, string key, S3Item? item, CancellationToken cancellationToken)
    {
        if (!PlaceholderOps.IsPlaceholder(path))
        {
            var local = new FileInfo(path);
            // A plain file matching the remote one is left from stripped tags; its content may be
            // the empty range of a file never downloaded, so it is adopted without its content.
            if (item is not null && item.Size == local.Length && local.LastWriteTimeUtc <= item.LastModified.UtcDateTime)
            {
                PlaceholderOps.ConvertToPlaceholder(path, ToIdentity(item), directory: false);
                PlaceholderOps.UpdateIdentity(path, ToIdentity(item), item.Size, item.LastModified, dehydrate: true);
                return;
            }
            await UploadAsync(path, key, convert: true, cancellationToken).ConfigureAwait(false);
            return;
        }

        var identity = PlaceholderOps.ReadIdentity(path);
        if (PlaceholderOps.IsInSync(path))
        {
            if (item is null)
            {
                SetActivity("Removing " + Path.GetFileName(path));
                RemoveLocally(path, () => File.Delete(path));
            }
            else if (identity?.ETag != item.ETag)
            {
                // Dehydrated, so the next read downloads the new content.
                PlaceholderOps.UpdateIdentity(path, ToIdentity(item), item.Size, item.LastModified, dehydrate: true);
            }
            return;
        }

        // Changed on both sides: the local edit is kept as a conflict copy beside the remote file.
        if (item is not null && identity is not null && identity.ETag != item.ETag)
        {
            var conflict = ConflictNames.MakeConflictPath(path);
            File.Copy(path, conflict);
            // A placeholder is only dehydrated in sync; the local edit is safe in the copy.
            PlaceholderOps.SetInSync(path, true);
            PlaceholderOps.UpdateIdentity(path, ToIdentity(item), item.Size, item.LastModified, dehydrate: true);
            AppLog.Warn($"Conflict on {key}; the local copy is kept as {conflict}");
            return;
        }
        await UploadAsync(path, key, convert: false, cancellationToken).ConfigureAwait(false);
    }

    private async Task SyncDirectoryAsync(string path, string key, S3Item? item, Dictionary<string, S3Item> remote, CancellationToken cancellationToken)
    {
        if (PathMapper.HasSelfNesting(_mapper.ToRelative(path)))
            return;
        var removedRemotely = false;
        if (!PlaceholderOps.IsPlaceholder(path))
        {
            if (item is null)
            {
                SetActivity("Uploading " + Path.GetFileName(path));
                await _client.UploadDirectoryMarkerAsync(key, cancellationToken).ConfigureAwait(false);
            }
            PlaceholderOps.ConvertToPlaceholder(path, item is null
                ? new PlaceholderIdentity { Key = key, LastModified = DateTimeOffset.UtcNow, IsDirectory = true }
                : ToIdentity(item), directory: true);
            PlaceholderOps.SetInSync(path, true);
        }
        else if (item is null && PlaceholderOps.IsInSync(path))
        {
            removedRemotely = true;
        }

        // A folder never opened holds nothing local; walking it would list it from the bucket.
        var state = CfGetPlaceholderStateFromAttributeTag((uint)File.GetAttributes(path), PlaceholderOps.ReparseTagCloud1);
        if ((state & CF_PLACEHOLDER_STATE_PARTIAL) != 0)
        {
            if (removedRemotely)
                RemoveLocally(path, () => Directory.Delete(path, recursive: true));
            return;
        }

        await SyncFolderAsync(path, remote, cancellationToken).ConfigureAwait(false);
        // Local files that were new in it were uploaded above and keep the folder.
        if (removedRemotely && !Directory.EnumerateFileSystemEntries(path).Any())
            RemoveLocally(path, () => Directory.Delete(path));
    }

    /// <summary>
    /// Removes an entry that the poll's listing lacked. Its key may have come back since (a rename,
    /// a folder listed on demand), so the delete callbacks it raises touch nothing in the bucket.
    /// </summary>
    private void RemoveLocally(string path, Action remove)
    {
        _removing = path;
        try { remove(); }
        finally { _removing = null; }
    }

    private async Task UploadAsync(string path, string key, bool convert, CancellationToken cancellationToken)
    {
        if (_paused)
            return;
        SetActivity("Uploading " + Path.GetFileName(path));
        var head = await _client.UploadFileAsync(key, path, cancellationToken).ConfigureAwait(false);
        var identity = new PlaceholderIdentity { Key = key, ETag = head.ETag, LastModified = head.LastModified, Size = head.Size };
        if (convert)
            PlaceholderOps.ConvertToPlaceholder(path, identity, directory: false);
        else
            PlaceholderOps.UpdateIdentity(path, identity, head.Size, head.LastModified);
        PlaceholderOps.SetInSync(path, true);
    }

    /// <summary>Leaves out entries whose folder names would nest into themselves.</summary>
    private IEnumerable<S3Item> Children(string relativeDirectory, IEnumerable<S3Item> items) =>
        items.Where(i => !PathMapper.HasSelfNesting(Path.Combine(relativeDirectory, _mapper.FileNameFromKey(i.Key))));

    private static bool IsDirectChild(string key, string prefix) =>
        key.Length > prefix.Length
        && key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
        && key.AsSpan(prefix.Length).TrimEnd('/').IndexOf('/') < 0;

    private static PlaceholderIdentity ToIdentity(S3Item item) => new()
    {
        Key = item.Key,
        ETag = item.ETag,
        LastModified = item.LastModified,
        Size = item.IsDirectory ? 0 : item.Size,
        IsDirectory = item.IsDirectory,
    };

    /// <summary>Callback paths start at the root of the volume, without its drive.</summary>
    private string ToFullPath(string volumePath) =>
        Path.GetFullPath(Path.GetPathRoot(_mapper.SyncRoot)!.TrimEnd('\\', '/') + volumePath);

    private static void Execute(CallbackSnapshot snapshot, CfOperationType type, CF_OPERATION_PARAMETERS parameters)
    {
        var info = new CF_OPERATION_INFO
        {
            StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
            Type = type,
            ConnectionKey = snapshot.ConnectionKey,
            TransferKey = snapshot.TransferKey,
            RequestKey = snapshot.RequestKey,
        };
        parameters.ParamSize = CF_OPERATION_PARAMETERS.SizeFor(type);
        ThrowIfFailed(CfExecute(ref info, ref parameters), "CfExecute " + type);
    }

    private static void TransferData(CallbackSnapshot snapshot, byte[]? buffer, long offset, long length, int status)
    {
        var pin = buffer is null ? default : GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            Execute(snapshot, CfOperationType.TransferData, new CF_OPERATION_PARAMETERS
            {
                CompletionStatus = status,
                Buffer = buffer is null ? nint.Zero : pin.AddrOfPinnedObject(),
                TransferOffset = offset,
                TransferLength = length,
            });
        }
        finally
        {
            if (pin.IsAllocated)
                pin.Free();
        }
    }

    private void SetState(EngineState state, string activity)
    {
        lock (_gate)
        {
            _state = state;
            _activity = activity;
        }
        Changed?.Invoke();
    }

    private void SetActivity(string activity)
    {
        lock (_gate)
            _activity = activity;
        Changed?.Invoke();
    }

    private void Report(string message, Exception exception)
    {
        AppLog.Error(message, exception);
        var text = message + ": " + exception.Message;
        lock (_gate)
            _lastError = text;
        ErrorReported?.Invoke(text);
        Changed?.Invoke();
    }

    private void Fail(string message, Exception exception)
    {
        Report(message, exception);
        SetState(EngineState.Error, "");
    }

    /// <summary>
    /// Native CF_PLACEHOLDER_CREATE_INFO entries for a set of items, with their names and identity
    /// blobs held in unmanaged memory until disposed.
    /// </summary>
    private sealed class PlaceholderBatch : IDisposable
    {
        private readonly List<nint> _memory = [];
        private GCHandle _pin;

        public PlaceholderBatch(IReadOnlyList<S3Item> items, PathMapper mapper)
        {
            Infos = new CF_PLACEHOLDER_CREATE_INFO[items.Count];
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var identity = ToIdentity(item).ToBytes();
                var identityPtr = Marshal.AllocHGlobal(identity.Length);
                _memory.Add(identityPtr);
                Marshal.Copy(identity, 0, identityPtr, identity.Length);
                var name = Marshal.StringToHGlobalUni(mapper.FileNameFromKey(item.Key));
                _memory.Add(name);
                var time = ToFileTime(item.LastModified);
                Infos[i] = new CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = name,
                    FsMetadata = new CF_FS_METADATA
                    {
                        BasicInfo = new FILE_BASIC_INFO
                        {
                            CreationTime = time,
                            LastAccessTime = time,
                            LastWriteTime = time,
                            ChangeTime = time,
                            FileAttributes = (uint)(item.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal),
                        },
                        FileSize = item.IsDirectory ? 0 : item.Size,
                    },
                    FileIdentity = identityPtr,
                    FileIdentityLength = (uint)identity.Length,
                    Flags = CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC,
                };
            }
            _pin = GCHandle.Alloc(Infos, GCHandleType.Pinned);
        }

        public CF_PLACEHOLDER_CREATE_INFO[] Infos { get; }

        public nint Pointer => _pin.AddrOfPinnedObject();

        public void Dispose()
        {
            _pin.Free();
            foreach (var block in _memory)
                Marshal.FreeHGlobal(block);
        }
    }
}
