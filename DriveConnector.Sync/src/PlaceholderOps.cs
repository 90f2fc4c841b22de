using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DriveConnector.Core;
using DriveConnector.Sync.Native;
using static DriveConnector.Sync.Native.CloudFilterNative;

namespace DriveConnector.Sync;

/// The day-to-day placeholder maintenance calls, which run in the user process.
internal static class PlaceholderOps
{
    private const uint OpenFlagNone = 0;
    private const uint OpenFlagExclusive = 1;
    private const uint OpenFlagWriteAccess = 2;
    private const uint OpenFlagDeleteAccess = 4;
    internal const uint ReparseTagCloud1 = 0x9000101A;
    private const int ShcneUpdateItem = 0x2000;

    /// Converts an existing, content-complete file into a placeholder. Nothing is
    /// downloaded or hydrated. The identity is recorded as the placeholder's file identity
    /// through CfConvertToPlaceholder.
    public static void ConvertToPlaceholder(
        string path, PlaceholderIdentity identity, bool directory, bool inSync = true)
    {
        var blob = identity.ToBytes();
        // The identity bytes are pinned so their address stays valid for the native call. They are
        // freed last, after the handle is closed.
        var handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
        try
        {
            // The exclusive open stops other handles from changing the file while it is converted.
            var hr = CfOpenFileWithOplock(path, OpenFlagExclusive | OpenFlagWriteAccess, out var lockHandle);
            // ThrowIfFailed throws for a negative HRESULT, so the return is only reached if it
            // does not.
            if (hr < 0) { ThrowIfFailed(hr, "CfOpenFileWithOplock"); return; }
            try
            {
                // The protected handle must be referenced before its Win32 handle is used, and
                // released before it is closed.
                if (!CfReferenceProtectedHandle(lockHandle))
                    throw new InvalidOperationException("CfReferenceProtectedHandle failed.");
                try
                {
                    var win32 = CfGetWin32HandleFromProtectedHandle(lockHandle);
                    // Without the in-sync flag the converted file is shown as pending sync.
                    var flags = inSync ? CF_CONVERT_FLAG_MARK_IN_SYNC : CF_CONVERT_FLAG_NONE;
                    hr = CfConvertToPlaceholder(win32, handle.AddrOfPinnedObject(), (uint)blob.Length,
                        flags, IntPtr.Zero, IntPtr.Zero);
                    ThrowIfFailed(hr, "CfConvertToPlaceholder");
                }
                finally { CfReleaseProtectedHandle(lockHandle); }
            }
            finally { CfCloseHandle(lockHandle); }
        }
        finally { handle.Free(); }
    }

    /// Returns a placeholder to an ordinary file: the reparse point is removed but the
    /// directory entry stays. Existing content is left in place.
    public static bool Revert(string path)
    {
        // Unlike convert, this open is not exclusive. Any failure gives false rather than an
        // exception.
        var hr = CfOpenFileWithOplock(path, OpenFlagWriteAccess | OpenFlagDeleteAccess, out var handle);
        if (hr < 0) return false;
        try
        {
            if (!CfReferenceProtectedHandle(handle)) return false;
            try
            {
                return CfRevertPlaceholder(CfGetWin32HandleFromProtectedHandle(handle), 0, IntPtr.Zero) >= 0;
            }
            finally { CfReleaseProtectedHandle(handle); }
        }
        finally { CfCloseHandle(handle); }
    }

    /// <summary>
    /// Returns whatever count StripTree returns.
    /// </summary>
    public static int RepairTree(string root) => CloudReparse.StripTree(root);

    public static void SetInSync(string path, bool inSync)
    {
        var hr = CfOpenFileWithOplock(path, OpenFlagWriteAccess, out var handle);
        // Failures are silently ignored. This method reports nothing.
        if (hr < 0) return;
        try
        {
            if (!CfReferenceProtectedHandle(handle)) return;
            try
            {
                var win32 = CfGetWin32HandleFromProtectedHandle(handle);
                CfSetInSyncState(win32, inSync ? CF_IN_SYNC_STATE_IN_SYNC : CF_IN_SYNC_STATE_NOT_IN_SYNC,
                    CF_SET_IN_SYNC_FLAG_NONE, IntPtr.Zero);
                // Without this notification Explorer keeps the old sync overlay until it
                // refreshes.
                SHChangeNotify(ShcneUpdateItem, SHCNF_PATHW, path, null);
            }
            finally { CfReleaseProtectedHandle(handle); }
        }
        finally { CfCloseHandle(handle); }
    }

    public static bool IsInSync(string path)
    {
        var hr = CfOpenFileWithOplock(path, OpenFlagNone, out var handle);
        if (hr < 0) return false;
        try
        {
            if (!CfReferenceProtectedHandle(handle)) return false;
            try
            {
                var win32 = CfGetWin32HandleFromProtectedHandle(handle);
                var buffer = Marshal.AllocHGlobal(4096);
                try
                {
                    hr = CfGetPlaceholderInfo(win32, CF_PLACEHOLDER_INFO_BASIC, buffer, 4096, out _);
                    if (hr < 0) return false;
                    // This reads the in-sync state from the basic info block at byte offset 4,
                    // after the 4-byte pin state.
                    var syncState = Marshal.ReadInt32(buffer, 4);
                    return syncState == (int)CF_IN_SYNC_STATE_IN_SYNC;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CfReleaseProtectedHandle(handle); }
        }
        finally { CfCloseHandle(handle); }
    }

    public static bool IsPlaceholder(string path)
    {
        try
        {
            var attr = NativeMethods.GetFileAttributes(path);
            if (attr == 0xFFFFFFFF) return false;
            // Without a reparse point the file cannot be a placeholder.
            if ((attr & (uint)FileAttributes.ReparsePoint) == 0) return false;
            var state = CfGetPlaceholderStateFromAttributeTag(attr, ReparseTagCloud1);
            return (state & CF_PLACEHOLDER_STATE_PLACEHOLDER) != 0;
        }
        catch { return false; }
    }

    public static PlaceholderIdentity? ReadIdentity(string path)
    {
        var hr = CfOpenFileWithOplock(path, OpenFlagNone, out var handle);
        if (hr < 0) return null;
        try
        {
            if (!CfReferenceProtectedHandle(handle)) return null;
            try
            {
                var win32 = CfGetWin32HandleFromProtectedHandle(handle);
                var buffer = Marshal.AllocHGlobal(8192);
                try
                {
                    hr = CfGetPlaceholderInfo(win32, CF_PLACEHOLDER_INFO_BASIC, buffer, 8192, out var returned);
                    // The returned size must cover the fixed header before the identity length at
                    // offset 24 is read.
                    if (hr < 0 || returned < 8 + 20) return null;
                    // The identity bytes start at offset 28. A length larger than the returned
                    // size is not checked here.
                    var identityLength = Marshal.ReadInt32(buffer, 24);
                    if (identityLength <= 0) return null;
                    var slice = new byte[identityLength];
                    Marshal.Copy(buffer + 28, slice, 0, identityLength);
                    return PlaceholderIdentity.TryParse(slice);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CfReleaseProtectedHandle(handle); }
        }
        finally { CfCloseHandle(handle); }
    }

    public static uint ReadPinState(string path)
    {
        var hr = CfOpenFileWithOplock(path, OpenFlagNone, out var handle);
        if (hr < 0) return CF_PIN_STATE_UNSPECIFIED;
        try
        {
            if (!CfReferenceProtectedHandle(handle)) return CF_PIN_STATE_UNSPECIFIED;
            try
            {
                var win32 = CfGetWin32HandleFromProtectedHandle(handle);
                // The basic info block ends with the stored identity, so the buffer must hold the
                // largest one or the call fails with more data.
                var buffer = Marshal.AllocHGlobal(8192);
                try
                {
                    hr = CfGetPlaceholderInfo(win32, CF_PLACEHOLDER_INFO_BASIC, buffer, 8192, out _);
                    if (hr < 0) return CF_PIN_STATE_UNSPECIFIED;
                    // The pin state is the first field of the basic info block.
                    return (uint)Marshal.ReadInt32(buffer, 0);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CfReleaseProtectedHandle(handle); }
        }
        finally { CfCloseHandle(handle); }
    }

    /// Rewrites the file's identity, size and times after an upload changes its content and
    /// marks it in sync, optionally dehydrating it.
    public static void UpdateIdentity(string path, PlaceholderIdentity identity, long size,
        DateTimeOffset lastModified, bool dehydrate = false)
    {
        var blob = identity.ToBytes();
        var handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
        // Every timestamp is set to the remote last-modified time. The attribute is directory or
        // normal.
        var metadata = GCHandle.Alloc(new CF_FS_METADATA
        {
            BasicInfo = new FILE_BASIC_INFO
            {
                CreationTime = ToFileTime(lastModified),
                LastAccessTime = ToFileTime(lastModified),
                LastWriteTime = ToFileTime(lastModified),
                ChangeTime = ToFileTime(lastModified),
                FileAttributes = (uint)(identity.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal),
            },
            FileSize = size,
        }, GCHandleType.Pinned);
        var hr = CfOpenFileWithOplock(path, OpenFlagWriteAccess, out var lockHandle);
        // The pinned buffers are freed here because the finally block below is not reached on this
        // path. A failure throws, so the caller does not take stale data for the new identity.
        if (hr < 0) { handle.Free(); metadata.Free(); ThrowIfFailed(hr, "CfOpenFileWithOplock"); return; }
        try
        {
            if (!CfReferenceProtectedHandle(lockHandle))
                throw new InvalidOperationException("CfReferenceProtectedHandle failed.");
            try
            {
                var win32 = CfGetWin32HandleFromProtectedHandle(lockHandle);
                var flags = CF_UPDATE_FLAG_MARK_IN_SYNC;
                if (dehydrate) flags |= CF_UPDATE_FLAG_DEHYDRATE;
                hr = CfUpdatePlaceholder(win32, metadata.AddrOfPinnedObject(), handle.AddrOfPinnedObject(),
                    (uint)blob.Length, IntPtr.Zero, 0, flags, IntPtr.Zero, IntPtr.Zero);
                ThrowIfFailed(hr, "CfUpdatePlaceholder");
            }
            finally { CfReleaseProtectedHandle(lockHandle); }
        }
        finally { CfCloseHandle(lockHandle); handle.Free(); metadata.Free(); }
    }

    private static class NativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributes", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetFileAttributes(string? lpFileName);
    }
}
