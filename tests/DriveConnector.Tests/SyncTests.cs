/*
 * Checks the interop with the platform's cloud files API and the sync engine's start and test
 * calls. CallbackSnapshotTests writes callback blocks into unmanaged memory and checks what
 * CallbackSnapshot.Capture copies out. CloudFilterLayoutTests pins the interop structures' sizes
 * and offsets. SyncEngineTests uses the moto server to check endpoint refusal and the bucket test.
 */
using System.Runtime.InteropServices;
using System.Text;
using Amazon.S3;
using DriveConnector.Core;
using DriveConnector.Sync;
using DriveConnector.Sync.Native;

namespace DriveConnector.Tests;

public sealed class CallbackSnapshotTests
{
    /// <summary>
    /// CF_CALLBACK_INFO and CF_CALLBACK_PARAMETERS as the platform hands them on 64-bit Windows,
    /// written at the documented offsets.
    /// </summary>
    private sealed class NativeCallback : IDisposable
    {
        /// <summary>
        /// Every block, strings included, is recorded so that Dispose frees them all.
        /// </summary>
        private readonly List<nint> _blocks = [];
        public nint Info { get; }
        public nint Parameters { get; }

        public NativeCallback(string path, byte[] identity, long fileSize)
        {
            // Both blocks start zero-filled. Info's first field, its own size, is set to 152, and
            // only the fields written below carry values.
            Info = Alloc(152);
            Parameters = Alloc(64);
            Marshal.WriteInt32(Info, 0, 152);
            Marshal.WriteInt64(Info, 8, 11);                   // ConnectionKey
            Marshal.WriteInt64(Info, 80, fileSize);            // FileSize
            // The identity bytes live in a block of their own; the info block holds only a pointer
            // and length.
            var blob = Alloc(identity.Length);
            Marshal.Copy(identity, 0, blob, identity.Length);
            Marshal.WriteIntPtr(Info, 88, blob);               // FileIdentity
            Marshal.WriteInt32(Info, 96, identity.Length);     // FileIdentityLength
            Marshal.WriteIntPtr(Info, 104, String(path));      // NormalizedPath
            Marshal.WriteInt64(Info, 112, 22);                 // TransferKey
            Marshal.WriteInt64(Info, 144, 33);                 // RequestKey
        }

        public nint String(string value)
        {
            var ptr = Marshal.StringToHGlobalUni(value);
            _blocks.Add(ptr);
            return ptr;
        }

        private nint Alloc(int size)
        {
            var ptr = Marshal.AllocHGlobal(size);
            _blocks.Add(ptr);
            // AllocHGlobal does not clear memory, so each byte is zeroed to keep unset fields at
            // zero.
            for (var i = 0; i < size; i++) Marshal.WriteByte(ptr, i, 0);
            return ptr;
        }

        public void Dispose() => _blocks.ForEach(Marshal.FreeHGlobal);
    }

    private static readonly PlaceholderIdentity Identity = new() { Key = "docs/a.txt", ETag = "\"e1\"", Size = 5000 };

    [Fact]
    public void Capture_CopiesAFetchDataRange()
    {
        using var native = new NativeCallback(@"\Users\me\Drive\a.txt", Identity.ToBytes(), 5000);
        // Capture receives Parameters + 8, the part after the ParamSize header. The fields written
        // at 8, 16 and 24 are therefore read at 0, 8 and 16.
        Marshal.WriteInt32(native.Parameters, 0, 56);        // ParamSize
        Marshal.WriteInt32(native.Parameters, 8, 1);         // FetchData.Flags
        Marshal.WriteInt64(native.Parameters, 16, 4096);     // RequiredFileOffset
        Marshal.WriteInt64(native.Parameters, 24, 8192);     // RequiredLength

        var snapshot = CallbackSnapshot.Capture(CloudFilterNative.CfCallbackType.FetchData, native.Info, native.Parameters + 8);

        // 11, 22, 33 and 5000 are distinct markers, so each must come back in its own field.
        Assert.Equal((11L, 22L, 33L, 5000L), (snapshot.ConnectionKey, snapshot.TransferKey, snapshot.RequestKey, snapshot.FileSize));
        Assert.Equal(@"\Users\me\Drive\a.txt", snapshot.NormalizedPath);
        Assert.Equal((1u, 4096L, 8192L), (snapshot.Flags, snapshot.RequiredOffset, snapshot.RequiredLength));
        Assert.Equal(("docs/a.txt", "\"e1\""), (snapshot.Identity?.Key, snapshot.Identity?.ETag));
        Assert.Null(snapshot.ExtraPath);
    }

    [Fact]
    public void Capture_CopiesARenameTarget()
    {
        // These identity bytes are not JSON, so Capture must give a null Identity instead of
        // failing.
        using var native = new NativeCallback(@"\Users\me\Drive\a.txt", Encoding.UTF8.GetBytes("not json"), 0);
        // The rename flags and target path start where the fetch-data fields did. RequiredLength
        // stays 0 because a rename carries no range.
        Marshal.WriteInt32(native.Parameters, 8, 5);                                      // Rename.Flags
        Marshal.WriteIntPtr(native.Parameters, 16, native.String(@"\Users\me\Drive\b.txt")); // TargetPath

        var snapshot = CallbackSnapshot.Capture(CloudFilterNative.CfCallbackType.NotifyRename, native.Info, native.Parameters + 8);

        Assert.Equal(@"\Users\me\Drive\b.txt", snapshot.ExtraPath);
        Assert.Equal(5u, snapshot.Flags);
        Assert.Null(snapshot.Identity);
        Assert.Equal(0, snapshot.RequiredLength);
    }
}

public sealed class CloudFilterLayoutTests
{
    /// <summary>
    /// OffsetOf returns an IntPtr, which is cast to int for the tuple comparisons.
    /// </summary>
    private static int Offset<T>(string field) => (int)Marshal.OffsetOf<T>(field);

    [Fact]
    public void Structures_HaveTheDocumented64BitLayouts()
    {
        // These numbers hold for a 64-bit process, where each pointer field takes 8 bytes.
        Assert.Equal((48, 40), (Marshal.SizeOf<CloudFilterNative.CF_OPERATION_INFO>(), Offset<CloudFilterNative.CF_OPERATION_INFO>("RequestKey")));
        Assert.Equal((16, 24, 36), (Offset<CloudFilterNative.CF_OPERATION_PARAMETERS>("Buffer"),
            Offset<CloudFilterNative.CF_OPERATION_PARAMETERS>("PlaceholderArray"), Offset<CloudFilterNative.CF_OPERATION_PARAMETERS>("EntriesProcessed")));
        Assert.Equal((88, 48, 56, 80), (Marshal.SizeOf<CloudFilterNative.CF_PLACEHOLDER_CREATE_INFO>(),
            Marshal.SizeOf<CloudFilterNative.CF_FS_METADATA>(), Offset<CloudFilterNative.CF_PLACEHOLDER_CREATE_INFO>("FileIdentity"),
            Offset<CloudFilterNative.CF_PLACEHOLDER_CREATE_INFO>("CreateUsn")));
        Assert.Equal((72, 52), (Marshal.SizeOf<CloudFilterNative.CF_SYNC_REGISTRATION>(), Offset<CloudFilterNative.CF_SYNC_REGISTRATION>("ProviderId")));
        Assert.Equal((24, 16), (Marshal.SizeOf<CloudFilterNative.CF_SYNC_POLICIES>(), Marshal.SizeOf<CloudFilterNative.CF_CALLBACK_REGISTRATION>()));
    }
}

[Collection(MotoCollection.Name)]
public sealed class SyncEngineTests(MotoServer moto)
{
    [Fact]
    public async Task StartConnection_RefusesAnEndpointThatIsNotMibeVik()
    {
        using var engine = new SyncEngine();
        var connection = moto.Connection("refused");

        // moto's loopback endpoint is not an accepted host, so starting throws
        // InvalidOperationException and adds no status.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartConnectionAsync(connection));

        Assert.Empty(engine.Statuses);
    }

    [Fact]
    public async Task TestConnection_PassesForABucketThatExistsOnly()
    {
        (await moto.CreateBucketAsync("tested")).Dispose();

        // The call passes when the bucket exists. For a missing bucket the S3 exception comes
        // through with status 404.
        await SyncEngine.TestConnectionAsync(moto.Connection("tested"), "test", CancellationToken.None);
        var error = await Assert.ThrowsAnyAsync<AmazonS3Exception>(
            () => SyncEngine.TestConnectionAsync(moto.Connection("absent"), "test", CancellationToken.None));

        Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
    }
}
