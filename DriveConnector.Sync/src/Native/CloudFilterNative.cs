/*
 * Declares the Windows Cloud Files, kernel32 and shell32 entry points together with the structures
 * and flag values they take, and a few readers for native callback memory. A callback delegate's
 * pointer is handed to CfConnectSyncRoot in a CF_CALLBACK_REGISTRATION table. Each invocation
 * passes an info pointer, read with ReadInfo, and a parameters pointer, read with ReadFlags,
 * ReadInt64 and ReadStringAtUnionPtr. The reply goes back through CfExecute, which takes a
 * CF_OPERATION_INFO carrying the callback's keys and a CF_OPERATION_PARAMETERS whose ParamSize
 * comes from SizeFor. HRESULT-returning calls are checked with ThrowIfFailed.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DriveConnector.Sync.Native;

/// <summary>
/// The Cloud Filter API (cfapi.dll), kernel32 and shell32 imports that the sync provider calls,
/// with the structures in their 64-bit layouts.
/// </summary>
public static class CloudFilterNative
{
    /// <summary>
    /// Values follow CF_CALLBACK_TYPE. None ends the callback table passed to CfConnectSyncRoot.
    /// </summary>
    public enum CfCallbackType : uint
    {
        FetchData = 0,
        ValidateData = 1,
        CancelFetchData = 2,
        FetchPlaceholders = 3,
        CancelFetchPlaceholders = 4,
        NotifyFileOpenCompletion = 5,
        NotifyFileCloseCompletion = 6,
        NotifyDehydrate = 7,
        NotifyDehydrateCompletion = 8,
        NotifyDelete = 9,
        NotifyDeleteCompletion = 10,
        NotifyRename = 11,
        NotifyRenameCompletion = 12,
        None = 0xFFFFFFFF,
    }

    /// <summary>
    /// Values follow CF_OPERATION_TYPE. The gaps in the numbering belong to operations not declared
    /// here.
    /// </summary>
    public enum CfOperationType : uint
    {
        TransferData = 0,
        AckData = 2,
        TransferPlaceholders = 4,
        AckDelete = 6,
        AckRename = 7,
    }

    public const uint CF_CONVERT_FLAG_NONE = 0;
    public const uint CF_CONVERT_FLAG_MARK_IN_SYNC = 1;
    public const uint CF_IN_SYNC_STATE_NOT_IN_SYNC = 0;
    public const uint CF_IN_SYNC_STATE_IN_SYNC = 1;
    public const uint CF_SET_IN_SYNC_FLAG_NONE = 0;
    public const int CF_PLACEHOLDER_INFO_BASIC = 0;
    public const uint CF_PLACEHOLDER_STATE_PLACEHOLDER = 0x1;
    public const uint CF_PLACEHOLDER_STATE_PARTIAL = 0x10;
    public const uint CF_PIN_STATE_UNSPECIFIED = 0;
    public const uint CF_UPDATE_FLAG_MARK_IN_SYNC = 0x2;
    public const uint CF_UPDATE_FLAG_DEHYDRATE = 0x4;
    public const uint CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2;
    public const uint CF_CREATE_FLAG_NONE = 0;
    public const uint CF_REGISTER_FLAG_NONE = 0;
    public const uint CF_REGISTER_FLAG_UPDATE = 0x1;
    public const uint CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x2;
    public const uint CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x4;
    public const uint CF_CONNECT_FLAG_NONE = 0;
    public const ushort CF_HYDRATION_POLICY_PROGRESSIVE = 1;
    public const ushort CF_POPULATION_POLICY_FULL = 2;
    public const uint CF_INSYNC_POLICY_TRACK_ALL = 0x00FFFFFF;
    public const uint CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x2;
    public const uint CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY = 0x1;
    public const uint CF_CALLBACK_DELETE_FLAG_IS_UNDELETE = 0x2;
    public const uint CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY = 0x1;
    public const int STATUS_SUCCESS = 0;
    /// <summary>
    /// unchecked is needed because the value is above int.MaxValue, so it is stored as a negative
    /// int.
    /// </summary>
    public const int STATUS_UNSUCCESSFUL = unchecked((int)0xC0000001);

    /// <summary>
    /// With SHCNF_PATHW, SHChangeNotify reads item1 and item2 as UTF-16 paths. With SHCNF_IDLIST it
    /// reads them as item ID lists.
    /// </summary>
    public const int SHCNE_DRIVEADD = 0x00000100;
    public const int SHCNE_ASSOCCHANGED = 0x08000000;
    public const uint SHCNF_IDLIST = 0x0000;
    public const uint SHCNF_PATHW = 0x0005;

    /// <summary>
    /// Sequential layout with default packing pads StructSize to 8 bytes before ConnectionKey,
    /// which matches the native 64-bit layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_INFO
    {
        public uint StructSize;
        public long ConnectionKey;
        public nint CallbackContext;
        public nint VolumeGuidName;
        public nint VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public nint SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        /// <summary>
        /// FetchDataAsync clips the requested range to this size.
        /// </summary>
        public long FileSize;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public nint NormalizedPath;
        public long TransferKey;
        /// <summary>
        /// Seven padding bytes follow PriorityHint so that the next pointer is aligned to 8.
        /// </summary>
        public byte PriorityHint;
        public nint CorrelationVector;
        public nint ProcessInfo;
        public long RequestKey;
    }

    /// <summary>
    /// The times are FILETIME values, 100-ns ticks since 1601 UTC, as ToFileTime produces. Padding
    /// after FileAttributes makes the struct 40 bytes, so CF_FS_METADATA is 48.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FILE_BASIC_INFO
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_FS_METADATA
    {
        public FILE_BASIC_INFO BasicInfo;
        public long FileSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        /// <summary>
        /// This points at an unmanaged UTF-16 name, and that memory must outlive the
        /// CfCreatePlaceholders call. PlaceholderBatch holds it until disposal.
        /// </summary>
        public nint RelativeFileName;
        public CF_FS_METADATA FsMetadata;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public uint Flags;
        /// <summary>
        /// Result and CreateUsn are written by the native call for each entry.
        /// </summary>
        public int Result;
        public long CreateUsn;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_SYNC_REGISTRATION
    {
        public uint StructSize;
        public nint ProviderName;
        public nint ProviderVersion;
        public nint SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public Guid ProviderId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_SYNC_POLICIES
    {
        public uint StructSize;
        /// <summary>
        /// Each policy is a primary/modifier pair of 16-bit values.
        /// </summary>
        public ushort HydrationPrimary;
        public ushort HydrationModifier;
        public ushort PopulationPrimary;
        public ushort PopulationModifier;
        public uint InSync;
        public uint HardLink;
        public uint PlaceholderManagement;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_REGISTRATION
    {
        public CfCallbackType Type;
        /// <summary>
        /// This holds a pointer from Marshal.GetFunctionPointerForDelegate. The delegate itself
        /// must stay referenced for as long as the connection lives.
        /// </summary>
        public nint Callback;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_OPERATION_INFO
    {
        public uint StructSize;
        public CfOperationType Type;
        public long ConnectionKey;
        public long TransferKey;
        public nint CorrelationVector;
        public nint SyncStatus;
        public long RequestKey;
    }

    /// <summary>
    /// ParamSize, then the union at 8: Flags and CompletionStatus, followed by the fields of the
    /// operation that <see cref="CF_OPERATION_INFO.Type"/> names.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct CF_OPERATION_PARAMETERS
    {
        /// <summary>
        /// Flags and the CompletionStatus that follows fill 8 bytes, so AckDelete and AckRename get
        /// 8 + 8 = 16. Size 48 is the union start at 8 plus the largest member, 32 bytes, plus the
        /// 8-byte lead-in.
        /// </summary>
        [FieldOffset(0)] public uint ParamSize;
        [FieldOffset(8)] public uint Flags;
        [FieldOffset(12)] public int CompletionStatus;
        // TransferData: Buffer, Offset, Length.
        [FieldOffset(16)] public nint Buffer;
        /// <summary>
        /// The fields overlap, so only those of the operation being executed should be set.
        /// TransferData's struct is 4 + 4 + 8 + 8 + 8 = 32 bytes, so SizeFor gives 40.
        /// </summary>
        [FieldOffset(24)] public long TransferOffset;
        [FieldOffset(32)] public long TransferLength;
        // AckData: Offset, Length.
        [FieldOffset(16)] public long AckOffset;
        /// <summary>
        /// AckData's struct is 4 + 4 + 8 + 8 = 24 bytes, so SizeFor gives 32.
        /// </summary>
        [FieldOffset(24)] public long AckLength;
        // TransferPlaceholders: total count, array, count, entries processed.
        [FieldOffset(16)] public long PlaceholderTotalCount;
        [FieldOffset(24)] public nint PlaceholderArray;
        [FieldOffset(32)] public uint PlaceholderCount;
        [FieldOffset(36)] public uint EntriesProcessed;

        /// <summary>Offset of the union plus the size of the operation's own struct.</summary>
        public static uint SizeFor(CfOperationType type) => type switch
        {
            CfOperationType.TransferData or CfOperationType.TransferPlaceholders => 8 + 32,
            CfOperationType.AckData => 8 + 24,
            _ => 8 + 8,
        };
    }

    /// <summary>
    /// On x64 the calling convention makes no difference. The delegate must not be collected while
    /// native code can still call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CfCallback(nint callbackInfo, nint callbackParameters);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfRegisterSyncRoot(string syncRootPath, ref CF_SYNC_REGISTRATION registration,
        ref CF_SYNC_POLICIES policies, uint registerFlags);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfUnregisterSyncRoot(string syncRootPath);

    /// <summary>
    /// The table must end with a None entry. The returned connection key appears in every
    /// callback's info and is needed for CfDisconnectSyncRoot.
    /// </summary>
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfConnectSyncRoot(string syncRootPath, CF_CALLBACK_REGISTRATION[] callbackTable,
        nint callbackContext, uint connectFlags, out long connectionKey);

    [DllImport("cldapi.dll")]
    public static extern int CfDisconnectSyncRoot(long connectionKey);

    /// <summary>
    /// ParamSize must already match the operation type. The keys in opInfo tie the reply to the
    /// pending callback.
    /// </summary>
    [DllImport("cldapi.dll")]
    public static extern int CfExecute(ref CF_OPERATION_INFO opInfo, ref CF_OPERATION_PARAMETERS opParams);

    /// <summary>
    /// [In, Out] copies the Result and CreateUsn of each entry back into the managed array.
    /// </summary>
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfCreatePlaceholders(string baseDirectoryPath, [In, Out] CF_PLACEHOLDER_CREATE_INFO[] placeholderArray,
        uint placeholderCount, uint createFlags, out uint entriesProcessed);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfOpenFileWithOplock(string filePath, uint flags, out nint protectedHandle);

    /// <summary>
    /// The native return type is a one-byte BOOLEAN, hence U1 rather than the four-byte default.
    /// </summary>
    [DllImport("cldapi.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CfReferenceProtectedHandle(nint protectedHandle);

    /// <summary>
    /// A protected handle is referenced before its Win32 handle is taken, and released once that
    /// handle is no longer used.
    /// </summary>
    [DllImport("cldapi.dll")]
    public static extern nint CfGetWin32HandleFromProtectedHandle(nint protectedHandle);

    [DllImport("cldapi.dll")]
    public static extern void CfReleaseProtectedHandle(nint protectedHandle);

    [DllImport("cldapi.dll")]
    public static extern void CfCloseHandle(nint fileHandle);

    /// <summary>
    /// The identity is passed as a raw pointer and length. The USN and overlapped pointers may be
    /// zero for a synchronous call.
    /// </summary>
    [DllImport("cldapi.dll")]
    public static extern int CfConvertToPlaceholder(nint fileHandle, nint fileIdentity, uint fileIdentityLength,
        uint convertFlags, nint convertUsn, nint overlapped);

    [DllImport("cldapi.dll")]
    public static extern int CfRevertPlaceholder(nint fileHandle, uint revertFlags, nint overlapped);

    [DllImport("cldapi.dll")]
    public static extern int CfSetInSyncState(nint fileHandle, uint inSyncState, uint inSyncFlags, nint inSyncUsn);

    [DllImport("cldapi.dll")]
    public static extern int CfGetPlaceholderInfo(nint fileHandle, int infoClass, nint infoBuffer, uint infoBufferLength,
        out uint returnedLength);

    /// <summary>
    /// This returns a bitmask of CF_PLACEHOLDER_STATE values. SyncDirectoryAsync tests its PARTIAL
    /// bit to skip folders never listed.
    /// </summary>
    [DllImport("cldapi.dll")]
    public static extern uint CfGetPlaceholderStateFromAttributeTag(uint fileAttributes, uint reparseTag);

    [DllImport("cldapi.dll")]
    public static extern int CfUpdatePlaceholder(nint fileHandle, nint fsMetadata, nint fileIdentity,
        uint fileIdentityLength, nint dehydrateRangeArray, uint dehydrateRangeCount, uint updateFlags,
        nint updateUsn, nint overlapped);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why the call returned false.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DefineDosDevice(uint flags, string deviceName, string? targetPath);

    /// <summary>
    /// The result is the number of characters written to targetPath, or zero on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern void SHChangeNotify(int eventId, uint flags, string? item1, string? item2);

    public static CF_CALLBACK_INFO ReadInfo(nint infoPtr) => Marshal.PtrToStructure<CF_CALLBACK_INFO>(infoPtr);

    /// <summary>
    /// A null pointer becomes an empty string, whereas ReadStringAtUnionPtr returns null for one.
    /// </summary>
    public static string ReadString(nint ptr) => ptr == nint.Zero ? "" : Marshal.PtrToStringUni(ptr) ?? "";

    /// <summary>Reads the Flags that open every struct of the CF_CALLBACK_PARAMETERS union.</summary>
    public static uint ReadFlags(nint paramPtr) => (uint)Marshal.ReadInt32(paramPtr);

    /// <summary>
    /// Callers pass the start of the parameters union, so the offset is counted from there.
    /// </summary>
    public static long ReadInt64(nint paramPtr, int offset) => Marshal.ReadInt64(paramPtr, offset);

    /// <summary>Follows the string pointer stored at <paramref name="offset"/> in the union.</summary>
    public static string? ReadStringAtUnionPtr(nint paramPtr, int offset)
    {
        // This reads a pointer-sized value, then follows it to a zero-terminated UTF-16 string.
        var ptr = Marshal.ReadIntPtr(paramPtr, offset);
        return ptr == nint.Zero ? null : Marshal.PtrToStringUni(ptr);
    }

    public static void ThrowIfFailed(int hr, string operation)
    {
        // HRESULT failures have the top bit set and so are negative. Success codes, including ones
        // above zero, pass. STATUS_UNSUCCESSFUL, for example, would print as 0xC0000001.
        if (hr < 0)
            throw new InvalidOperationException($"{operation} failed (0x{hr:X8}).");
    }

    /// <summary>
    /// This gives UTC ticks since 1601, the unit of FILE_BASIC_INFO's times.
    /// </summary>
    public static long ToFileTime(DateTimeOffset value) => value.ToFileTime();
}
