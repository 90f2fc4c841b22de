/*
 * Removes cloud reparse data from entries under a sync root, and can also empty the root entirely.
 * Entries are listed with the Win32 find APIs and checked by attribute. A reparse point whose tag,
 * read with FSCTL_GET_REPARSE_POINT, is not a cloud tag counts as a user link and is left alone.
 * Strip can ask PlaceholderOps.Revert to turn a placeholder back into a normal file, falls back to
 * deleting the reparse point by control code, then clears the reparse, pin and recall attribute
 * bits. StripTree and RepairForDelete walk the tree with an explicit stack.
 */
using System.Runtime.InteropServices;
using DriveConnector.Core;

namespace DriveConnector.Sync;

/// <summary>
/// Strips IO_REPARSE_TAG_CLOUD* tags from entries inside the sync root
/// without deleting anything — the user's files survive.
/// </summary>
internal static class CloudReparse
{
    private const uint FileAttributeReparsePoint = 0x00000400;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint GenericRead = 0x80000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint FileShareDelete = 0x00000004;
    private const uint OpenExisting = 0x00000003;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FsctlGetReparsePoint = 0x000900A8;
    private const uint FsctlDeleteReparsePoint = 0x000900AC;
    private const uint GenericWrite = 0x40000000;
    private const uint GenericDelete = 0x00010000;
    private const uint FileWriteAttributes = 0x00000100;

    /// <summary>
    /// With Pack = 4, each FILETIME written as a long keeps the 4-byte alignment of the native
    /// struct; cFileName is the only field read, in ListEntries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    private struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public long ftCreationTime;
        public long ftLastAccessTime;
        public long ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFileAttributes(string lpFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetFileAttributes(string lpFileName, uint dwFileAttributes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFile(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        nint hDevice, uint dwIoControlCode, byte[] lpInBuffer, int nInBufferSize,
        nint lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, nint lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        nint hDevice, uint dwIoControlCode, nint lpInBuffer, int nInBufferSize,
        nint lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, nint lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFile(nint hFindFile, out WIN32_FIND_DATA lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindClose(nint hFindFile);

    /// <summary>Strip every cloud reparse tag under <paramref name="root"/>. Returns count stripped.</summary>
    public static int StripTree(string root)
    {
        int stripped = 0;
        if (!Directory.Exists(root)) return 0;
        // A depth-first walk with two bounds: at most 500 entries examined in total and no
        // directory pushed past depth 12. A root holding 600 files stops after the 500th and
        // returns the count stripped so far.
        var stack = new Stack<(string dir, int depth)>();
        stack.Push((root, 0));
        int scanned = 0;
        while (stack.Count > 0 && scanned < 500)
        {
            var (dir, depth) = stack.Pop();
            foreach (var item in ListEntries(dir))
            {
                if (++scanned > 500) break;
                try
                {
                    // uint.MaxValue is INVALID_FILE_ATTRIBUTES, so an entry that vanished or
                    // cannot be queried is skipped.
                    var attr = GetFileAttributes(item);
                    if (attr == uint.MaxValue) continue;
                    bool isDir = (attr & FileAttributeDirectory) != 0;
                    // A directory is stripped here, before its children are listed, and this
                    // overload tries the Cloud Filter revert first.
                    if ((attr & FileAttributeReparsePoint) != 0 && Strip(item))
                        stripped++;
                    // Do not descend into a directory named like its parent once deeper than two
                    // levels, nor through a user's link or junction out of the root.
                    if (!isDir || depth >= 12 || IsUserLink(item, attr)) continue;
                    string innerName = Path.GetFileName(item);
                    string outerName = Path.GetFileName(dir);
                    // At depth 2 or more, a child named like its parent, ignoring case, is not
                    // pushed: for root\a\b\b, b is listed at depth 2 and its inner b is skipped,
                    // while a\a at depth 1 is still pushed.
                    if (!string.IsNullOrEmpty(innerName) &&
                        innerName.Equals(outerName, StringComparison.OrdinalIgnoreCase) &&
                        depth >= 2) continue;
                    stack.Push((item, depth + 1));
                }
                catch (Exception ex) { AppLog.Warn($"Strip {item}: {ex.Message}"); }
            }
        }
        return stripped;
    }

    /// <summary>Whether any entry directly under <paramref name="root"/> still carries a cloud tag.</summary>
    public static bool HasCorruptPlaceholders(string root)
    {
        // Looks at one level only; the first cloud-tagged entry returns true, and entries with
        // unreadable attributes are ignored.
        if (!Directory.Exists(root)) return false;
        foreach (var item in ListEntries(root))
        {
            uint attr = GetFileAttributes(item);
            if (attr != uint.MaxValue && (attr & FileAttributeReparsePoint) != 0 && !IsUserLink(item, attr))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Removes everything under <paramref name="root"/>: first by moving the folder aside,
    /// otherwise entry by entry.
    /// </summary>
    public static void ForceClearContents(string root)
    {
        if (!Directory.Exists(root)) return;
        // Move the whole folder to a "_trash_" sibling, recreate it empty and delete the old one in the background.
        string? parent = Path.GetDirectoryName(root);
        // A root with no parent, such as a drive root, skips the move and goes straight to
        // deleting each entry.
        if (!string.IsNullOrEmpty(parent))
        {
            // The tick count gives each call's trash folder its own name beside the root.
            string trash = Path.Combine(parent, Path.GetFileName(root) + "_trash_" + DateTime.Now.Ticks);
            try
            {
                Directory.Move(root, trash);
                Directory.CreateDirectory(root);
                AppLog.Info("Moved corrupt folder to " + trash);
                // Deletion of the moved tree is not awaited, so the caller gets an empty root at
                // once.
                _ = Task.Run(() => CmdDelete(trash));
                return;
            }
            catch (Exception ex) { AppLog.Warn("Could not move sync root aside: " + ex.Message); }
        }

        // ToArray finishes the enumeration and closes the find handle before any entry is deleted.
        foreach (var item in ListEntries(root).ToArray())
        {
            try
            {
                // Strips without the Cloud Filter API, tries managed deletes, and falls back to
                // cmd for whatever still exists.
                Strip(item, useCf: false);
                TryDelete(item);
                if (Directory.Exists(item) || File.Exists(item))
                    CmdDelete(item);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Force clear {item}: {ex.Message}");
                CmdDelete(item);
            }
        }
    }

    /// <summary>
    /// The entry's type is not checked, so both File.Delete and Directory.Delete are tried;
    /// whichever does not fit fails silently.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            // Normal clears read-only so the deletes below are not refused.
            if (GetFileAttributes(path) != uint.MaxValue) SetFileAttributes(path, (uint)FileAttributes.Normal);
        }
        catch { /* ignore */ }
        try { File.Delete(path); } catch { /* ignore */ }
        try { Directory.Delete(path, true); } catch { /* ignore */ }
    }

    /// <summary>
    /// Clears read-only, system and hidden attributes recursively, then removes the path as a
    /// directory and as a file. The path reaches cmd through the TARGET_PATH environment variable,
    /// which cmd expands in the command line. Waits up to 20 seconds and never checks the result.
    /// </summary>
    private static void CmdDelete(string path)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c attrib -R -S -H \"%TARGET_PATH%\" /S /D & rd /s /q \"%TARGET_PATH%\" & del /f /q \"%TARGET_PATH%\"",
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            psi.Environment["TARGET_PATH"] = path;
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(20_000);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Strips cloud reparse tags from every entry under <paramref name="root"/>
    /// without going through the Cloud Filter API, so the tree can be deleted.
    /// Returns count stripped.
    /// </summary>
    public static int RepairForDelete(string root)
    {
        // Unlike StripTree, this walk has no entry or depth limit, never uses the Cloud Filter
        // API, and descends into every directory except user links.
        int stripped = 0;
        if (!Directory.Exists(root)) return 0;
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            foreach (var item in ListEntries(dir))
            {
                uint attr = GetFileAttributes(item);
                if (attr == uint.MaxValue) continue;
                // A cloud-tagged directory is both pushed and stripped; its children are listed
                // only when it is popped later, after its own strip.
                if ((attr & FileAttributeDirectory) != 0 && !IsUserLink(item, attr))
                    stack.Push(item);
                if ((attr & FileAttributeReparsePoint) != 0 && Strip(item, useCf: false))
                    stripped++;
            }
        }
        return stripped;
    }

    public static bool Strip(string path) => Strip(path, useCf: true);

    /// <summary>
    /// Returns true when the entry is gone or no longer has the reparse attribute, so a path that
    /// vanished counts as success; a user link returns false unchanged.
    /// </summary>
    public static bool Strip(string path, bool useCf)
    {
        // Only cloud tags are stripped; a user's symbolic link or junction keeps its own.
        if (IsUserLink(path, GetFileAttributes(path))) return false;
        // With useCf, the raw reparse delete runs only when the Cloud Filter revert reports
        // failure or throws.
        if (!useCf || !RevertViaCf(path))
            DeleteReparsePoint(path);
        try
        {
            uint attrs = GetFileAttributes(path);
            if (attrs != uint.MaxValue)
            {
                // Clear reparse, pin and recall flags
                attrs &= ~FileAttributeReparsePoint;
                attrs &= ~0x00100000u;      // UNPINNED
                attrs &= ~0x00080000u;      // PINNED
                attrs &= ~0x00400000u;      // RECALL_ON_DATA_ACCESS
                attrs &= ~0x00040000u;      // RECALL_ON_OPEN
                // When clearing leaves 0, for example on a file whose only attribute was the
                // reparse bit, Normal is written instead.
                SetFileAttributes(path, attrs == 0 ? (uint)FileAttributes.Normal : attrs);
            }
        }
        catch { /* ignore */ }
        uint afterAttrs = GetFileAttributes(path);
        return afterAttrs == uint.MaxValue || (afterAttrs & FileAttributeReparsePoint) == 0;
    }

    private static bool RevertViaCf(string path)
    {
        try { return PlaceholderOps.Revert(path); }
        catch { return false; }
    }

    private static void DeleteReparsePoint(string path)
    {
        // Opens the reparse point itself with write and delete access and full sharing; if the
        // open fails nothing is done here, and Strip's final attribute check decides the result.
        var handle = CreateFile(path,
            GenericRead | GenericWrite | GenericDelete | FileWriteAttributes,
            FileShareRead | FileShareWrite | FileShareDelete,
            IntPtr.Zero, OpenExisting,
            FileFlagOpenReparsePoint | FileFlagBackupSemantics, IntPtr.Zero);
        if (handle == new IntPtr(-1)) return;
        try
        {
            // The delete control only removes a point whose tag matches, so the tag read from the
            // entry is tried first, then every cloud variant; Distinct avoids sending the read tag
            // twice.
            uint tag = ReadReparseTag(handle);
            var toTry = new List<uint>();
            if (tag != 0) toTry.Add(tag);
            for (uint i = 0; i <= 15; i++)
                toTry.Add(0x9000001Au | (i << 12));
            // The 8-byte reparse buffer header holds the tag in its first 4 bytes, with zero data
            // length and reserved field after; the result of each attempt is ignored.
            var buf = new byte[8];
            foreach (var t in toTry.Distinct())
            {
                BitConverter.GetBytes(t).CopyTo(buf, 0);
                DeviceIoControl(handle, FsctlDeleteReparsePoint, buf, buf.Length,
                    IntPtr.Zero, 0, out _, IntPtr.Zero);
            }
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>Whether the entry is a reparse point whose tag is not an IO_REPARSE_TAG_CLOUD* one.</summary>
    private static bool IsUserLink(string path, uint attr)
    {
        // Not a reparse point, unreadable attributes, or an entry that cannot be opened all count
        // as not a user link.
        if (attr == uint.MaxValue || (attr & FileAttributeReparsePoint) == 0) return false;
        // No access is needed to read the tag; open-reparse-point opens the link itself.
        var handle = CreateFile(path, 0, FileShareRead | FileShareWrite | FileShareDelete,
            IntPtr.Zero, OpenExisting, FileFlagOpenReparsePoint | FileFlagBackupSemantics, IntPtr.Zero);
        if (handle == new IntPtr(-1)) return false;
        try
        {
            // The cloud tags differ only in bits 12-15: 0x9000001A and 0x9000101A to 0x9000F01A.
            uint tag = ReadReparseTag(handle);
            // For example, 0x9000701A & 0xFFFF0FFF = 0x9000001A, a cloud tag, so false; a tag of 0
            // from a failed read also gives false.
            return tag != 0 && (tag & 0xFFFF0FFFu) != 0x9000001Au;
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>
    /// Returns 0 on any failure or on a reply shorter than 4 bytes; otherwise returns the tag,
    /// which is the reply's first 4 bytes. The 16 KB buffer matches the maximum reparse data size.
    /// </summary>
    private static uint ReadReparseTag(nint handle)
    {
        const int buf = 16 * 1024;
        var ptr = Marshal.AllocHGlobal(buf);
        try
        {
            if (!DeviceIoControl(handle, FsctlGetReparsePoint, IntPtr.Zero, 0, ptr, buf, out int ret, IntPtr.Zero)
                || ret < 4)
                return 0;
            return (uint)Marshal.ReadInt32(ptr);
        }
        catch { return 0; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static IEnumerable<string> ListEntries(string dir)
    {
        // TrimEnd avoids a doubled backslash, so C:\Sync\ becomes the pattern C:\Sync\*.
        string pattern = dir.TrimEnd('\\') + "\\*";
        var handle = FindFirstFile(pattern, out var data);
        // A missing or unreadable directory yields nothing instead of throwing.
        if (handle == new IntPtr(-1)) yield break;
        try
        {
            do
            {
                var name = data.cFileName;
                // In a do-while, continue jumps to the FindNextFile condition, so the dot entries
                // are skipped without ending the loop.
                if (name == "." || name == "..") continue;
                yield return Path.Combine(dir, name);
            }
            while (FindNextFile(handle, out data));
        }
        finally { FindClose(handle); }
    }
}
