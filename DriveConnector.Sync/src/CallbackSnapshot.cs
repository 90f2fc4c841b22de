/*
 * Copies a Cloud Filter callback's native info and parameter blocks into a managed object, so
 * later code works on plain values instead of the native pointers. Capture reads the fields shared
 * by all callbacks from the info block, then reads fields specific to each callback type from the
 * parameter block at fixed offsets.
 */
using DriveConnector.Core;
using DriveConnector.Sync.Native;

namespace DriveConnector.Sync;

/// <summary>
/// Plain managed copy of a sync callback payload, captured inside the
/// Cloud Filter callback.
/// </summary>
internal sealed class CallbackSnapshot
{
    public required CloudFilterNative.CfCallbackType Type { get; init; }
    public long ConnectionKey { get; init; }
    public long TransferKey { get; init; }
    public long RequestKey { get; init; }
    public long FileSize { get; init; }
    public string NormalizedPath { get; init; }
    /// <summary>
    /// TryParse can yield null, so consumers must handle a snapshot with no identity.
    /// </summary>
    public PlaceholderIdentity? Identity { get; init; }
    public uint Flags { get; init; }

    // FETCH_DATA / VALIDATE_DATA
    public long RequiredOffset { get; set; }
    public long RequiredLength { get; set; }
    // FETCH_PLACEHOLDERS / NOTIFY_RENAME: pattern / target path
    public string? ExtraPath { get; set; }

    /// <summary>
    /// Must run while infoPtr and paramPtr still point at live callback data. Flags is read for
    /// every type; offset, length and ExtraPath are filled only for the types in the switch.
    /// </summary>
    public static CallbackSnapshot Capture(
        CloudFilterNative.CfCallbackType type, nint infoPtr, nint paramPtr)
    {
        var info = CloudFilterNative.ReadInfo(infoPtr);
        var snap = new CallbackSnapshot
        {
            Type = type,
            ConnectionKey = info.ConnectionKey,
            TransferKey = info.TransferKey,
            RequestKey = info.RequestKey,
            FileSize = info.FileSize,
            NormalizedPath = CloudFilterNative.ReadString(info.NormalizedPath),
            Identity = PlaceholderIdentity.TryParse(info.FileIdentity, info.FileIdentityLength),
            Flags = CloudFilterNative.ReadFlags(paramPtr),
        };

        // Any type not listed keeps RequiredOffset and RequiredLength at 0 and ExtraPath at null.
        switch (type)
        {
            case CloudFilterNative.CfCallbackType.FetchData:
            case CloudFilterNative.CfCallbackType.ValidateData:
                // RequiredFileOffset@8, Length@16
                snap.RequiredOffset = CloudFilterNative.ReadInt64(paramPtr, 8);
                snap.RequiredLength = CloudFilterNative.ReadInt64(paramPtr, 16);
                break;
            // Cancel requests read offset and length from the same positions as fetch and
            // validate.
            case CloudFilterNative.CfCallbackType.CancelFetchData:
                snap.RequiredOffset = CloudFilterNative.ReadInt64(paramPtr, 8);
                snap.RequiredLength = CloudFilterNative.ReadInt64(paramPtr, 16);
                break;
            // Here the field at offset 8 is a pointer, and the string it points to becomes
            // ExtraPath.
            case CloudFilterNative.CfCallbackType.FetchPlaceholders:
                snap.ExtraPath = CloudFilterNative.ReadStringAtUnionPtr(paramPtr, 8);
                break;
            case CloudFilterNative.CfCallbackType.NotifyRename:
            case CloudFilterNative.CfCallbackType.NotifyRenameCompletion:
                snap.ExtraPath = CloudFilterNative.ReadStringAtUnionPtr(paramPtr, 8);
                break;
        }
        return snap;
    }
}
