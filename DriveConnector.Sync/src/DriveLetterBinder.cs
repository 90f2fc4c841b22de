using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Diagnostics;
using DriveConnector.Core;
using DriveConnector.Sync.Native;
using Microsoft.Win32;

namespace DriveConnector.Sync;

/// Maps a real drive letter onto a folder. Each letter is mapped to the folder through
/// the loopback admin share (C$), which Windows accepts as a network source, with a
/// direct device mapping as the fallback. Drive letters are per user, so nothing here
/// is an administrator action.
public static class DriveLetterBinder
{
    /// <summary>
    /// SHCNE_UPDATEITEM; the other notify codes come from CloudFilterNative.
    /// </summary>
    private const int ShcneUpdateItem = 0x2000;

    /// <summary>
    /// Targets mapped in this process, keyed by upper-case letter. Resolve and label lookups rely
    /// on it, so letters mapped elsewhere are not listed here.
    /// </summary>
    private static readonly ConcurrentDictionary<char, string> LocalTargets = new();

    /// <summary>
    /// Invalid letters are ignored silently. Any earlier mapping of the letter is removed first, so
    /// rebinding never stacks mappings.
    /// </summary>
    public static void Bind(char letter, string path, string? label = null)
    {
        letter = char.ToUpperInvariant(letter);
        if (letter is < 'A' or > 'Z') return;
        // The trailing backslash is trimmed so the UNC share path and the recorded target have one
        // form, e.g. "C:\Sync\" becomes "C:\Sync".
        var full = Path.GetFullPath(path).TrimEnd('\\');
        Unbind(letter);
        // The folder must exist before net use or DefineDosDevice can point at it.
        Directory.CreateDirectory(full);
        var unc = ToUnc(full);
        // ToUnc returns null for paths without a drive root, which goes straight to the direct
        // map.
        if (unc is null || !NetUse(letter, unc))
        {
            AppLog.Warn($"Network map failed for {letter}:; falling back to a direct map");
            // "\??\" marks a raw NT path. ResolveDevicePath only resolves device entries with this
            // prefix.
            var device = @"\??\" + full;
            if (!CloudFilterNative.DefineDosDevice(0x00000001, $"{letter}:", device))
                AppLog.Warn($"DefineDosDevice failed for {letter}:");
        }
        // The target is recorded even when both mappings failed, so later lookups may see a letter
        // that is not mounted.
        LocalTargets[letter] = full;
        if (!string.IsNullOrWhiteSpace(label))
        {
            WriteFolderDisplayName(full, label);
            SetLabel(letter, label);
        }
    }

    /// The label Windows shows beside the mounted drive in Explorer. Explorer only reads it
    /// when the mount is created, so every change is followed by drive-change notifications.
    public static void SetLabel(char letter, string label)
    {
        letter = char.ToUpperInvariant(letter);
        if (letter is < 'A' or > 'Z' || string.IsNullOrWhiteSpace(label)) return;
        // MountKeyNames yields nothing for letters not bound in this process, so no label is
        // written for them, but the notifications still fire.
        foreach (var keyName in MountKeyNames(letter))
        {
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\" + keyName);
            key?.SetValue("_LabelFromReg", label);
        }
        var root = $"{letter}:\\";
        // DRIVEADD makes Explorer reread the drive as if newly mounted, so the new label shows up.
        CloudFilterNative.SHChangeNotify(CloudFilterNative.SHCNE_DRIVEADD, CloudFilterNative.SHCNF_PATHW, root, null);
        CloudFilterNative.SHChangeNotify(ShcneUpdateItem, CloudFilterNative.SHCNF_PATHW, root, null);
        CloudFilterNative.SHChangeNotify(CloudFilterNative.SHCNE_ASSOCCHANGED, CloudFilterNative.SHCNF_IDLIST, null, null);
    }

    /// <summary>
    /// Both kinds of mapping are removed, since Bind may have used either one. Failures are
    /// ignored, so unbinding an unmapped letter is harmless.
    /// </summary>
    public static void Unbind(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        if (letter is < 'A' or > 'Z') return;
        RunNet($"use {letter}: /delete /y");
        CloudFilterNative.DefineDosDevice(0x00000002, $"{letter}:", null);
        LocalTargets.TryRemove(letter, out _);
    }

    /// desktop.ini names the folder for Explorer navigation. It is hidden and system flagged.
    private static void WriteFolderDisplayName(string folder, string label)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var ini = Path.Combine(folder, "desktop.ini");
            // The label is written as given; a label with line breaks would add entries to the
            // ini. Windows refuses to overwrite a hidden or system file, so the flags from an
            // earlier write are cleared first.
            if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
            File.WriteAllText(ini, "[.ShellClassInfo]\r\nLocalizedResourceName=" + label + "\r\n");
            File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
            // Explorer only reads desktop.ini in a folder that has the System attribute.
            File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.System);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not set folder display name: " + ex.Message);
        }
    }

    public static void SetFolderDisplayName(string folder, string label) =>
        WriteFolderDisplayName(folder, label);

    /// Resolves a drive-letter path, e.g. "S:\projects", to the folder it maps to. Letters
    /// mapped in this session use the recorded target; other letters are looked up in the
    /// device table and only direct mappings are resolved.
    public static string? ResolveDevicePath(string path)
    {
        // Needs at least "X:". Anything else, including UNC paths, gives null.
        if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':') return null;
        var letter = char.ToUpperInvariant(path[0]);
        // "S:" and "S:\" both give an empty rest and resolve to the bare target.
        var rest = path.Length > 2 ? path[2..].TrimStart('\\') : "";
        if (LocalTargets.TryGetValue(letter, out var target))
            return string.IsNullOrEmpty(rest) ? target : Path.GetFullPath(Path.Combine(target, rest));

        var buffer = new System.Text.StringBuilder(1024);
        // A zero return means the letter has no device entry.
        if (CloudFilterNative.QueryDosDevice($"{letter}:", buffer, buffer.Capacity) == 0) return null;
        var answer = buffer.ToString();
        // Network mappings and real volumes have no "\??\" prefix, so they resolve to null.
        if (!answer.StartsWith(@"\??\", StringComparison.Ordinal)) return null;
        var resolved = answer[4..];
        return string.IsNullOrEmpty(rest) ? resolved : Path.GetFullPath(Path.Combine(resolved, rest));
    }

    public static IEnumerable<char> AvailableLetters()
    {
        // Letters in use by any drive, including network ones, are excluded.
        var used = new HashSet<char>(DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])));
        // A through C are never offered.
        for (var letter = 'D'; letter <= 'Z'; letter++)
            if (!used.Contains(letter)) yield return letter;
    }

    private static bool NetUse(char letter, string unc)
    {
        var result = RunNet($"use {letter}: \"{unc}\" /persistent:no");
        if (result == 0)
        {
            AppLog.Info($"Mapped {letter}: to {unc}");
            return true;
        }
        AppLog.Warn($"net use {letter}: exited {result}");
        return false;
    }

    private static int RunNet(string arguments)
    {
        try
        {
            var info = new ProcessStartInfo("net.exe", arguments)
            {
                CreateNoWindow = true, UseShellExecute = false,
            };
            using var process = Process.Start(info);
            if (process is null) return -1;
            // After 15 seconds the wait gives up and net.exe is killed, e.g. when it waits for
            // credentials. ExitCode then gives -1, or throws before the kill ends the process,
            // and the catch turns that into -1.
            if (!process.WaitForExit(15000)) process.Kill(entireProcessTree: true);
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            AppLog.Warn("net.exe failed: " + ex.Message);
            return -1;
        }
    }

    private static string? ToUnc(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return null;
        var rest = fullPath[root.Length..].TrimStart('\\');
        // The drive letter becomes its admin share, e.g. "C:\Sync\A" becomes
        // \\localhost\C$\Sync\A.
        var shareRoot = char.ToUpperInvariant(root[0]) + "$";
        return $@"\\localhost\{shareRoot}\{rest}";
    }

    /// Explorer keys a network mount by its source with '#' for each backslash. The keys
    /// matching the letter's source are returned, or the expected name when none exists yet.
    private static IEnumerable<string> MountKeyNames(char letter)
    {
        if (!LocalTargets.TryGetValue(letter, out var target)) yield break;
        var unc = ToUnc(target);
        if (unc is null) yield break;
        // For example, \\localhost\C$\Sync becomes "##localhost#C$#Sync".
        var expected = "##" + unc.TrimStart('\\').Replace('\\', '#');
        using var mountPoints = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2");
        var names = mountPoints?.GetSubKeyNames().Where(n => n.Equals(expected, StringComparison.OrdinalIgnoreCase))
            .ToArray() ?? Array.Empty<string>();
        if (names.Length == 0) { yield return expected; yield break; }
        foreach (var name in names) yield return name;
    }
}
