/*
 * Runs S3StorageClient against a real S3 server from moto_server. Each test uses its own bucket,
 * so all can share the one server the collection fixture starts. BucketAsync creates the bucket
 * through a raw SDK client and seeds objects whose body is "content of " plus the key. It returns
 * both the client under test and the raw client, which KeysAsync uses to check bucket contents
 * without going through the code under test.
 */
using Amazon.S3;
using Amazon.S3.Model;
using DriveConnector.S3;

namespace DriveConnector.Tests;

[Collection(MotoCollection.Name)]
public sealed class S3StorageClientTests(MotoServer moto)
{
    private async Task<(S3StorageClient Client, IAmazonS3 Raw)> BucketAsync(string bucket, params string[] keys)
    {
        var raw = await moto.CreateBucketAsync(bucket);
        foreach (var key in keys)
            await raw.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = "content of " + key });
        // The client gets the same "test" value that the raw client uses in its credentials.
        return (new S3StorageClient(moto.Connection(bucket), "test"), raw);
    }

    private static async Task<List<string>> KeysAsync(IAmazonS3 raw, string bucket)
    {
        var response = await raw.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket });
        // A null S3Objects list is treated as empty. Ordinal sorting makes the expected key lists
        // independent of listing order.
        return (response.S3Objects ?? []).Select(o => o.Key).Order(StringComparer.Ordinal).ToList();
    }

    [Fact]
    public async Task ListChildren_GivesFoldersAndFilesOnce()
    {
        var (client, _) = await BucketAsync("children",
            "docs/a.txt", "docs/sub/b.txt", "docs/docs/pseudo.txt", "docs/README.md", "docs/Readme.md", "docs-old/x.txt");
        // Deconstruction alone does not dispose the client, so this using disposes it when the
        // test ends.
        using var _client = client;

        var items = await client.ListChildrenAsync("docs", CancellationToken.None);

        // One level under docs must show sub as its only folder. The nested docs/docs/ pseudo
        // entry is skipped, and docs-old, which only shares the text prefix, is left out.
        var folder = Assert.Single(items, i => i.IsDirectory);
        Assert.Equal(("docs/sub/", "sub"), (folder.Key, folder.Name));
        // Of the two names that differ only in case the first listed wins; the pseudo entry
        // docs/docs/ is skipped.
        Assert.Equal(["README.md", "a.txt"], items.Where(i => !i.IsDirectory).Select(i => i.Name).Order(StringComparer.Ordinal));
        var file = items.Single(i => i.Name == "a.txt");
        // Size is the byte length of the seeded body, and a non-empty ETag must come back.
        Assert.Equal(("docs/a.txt", "content of docs/a.txt".Length), (file.Key, (int)file.Size));
        Assert.False(string.IsNullOrEmpty(file.ETag));
    }

    [Fact]
    public async Task ListAll_ListsEveryKeyWithMarkersAsFolders()
    {
        var (client, _) = await BucketAsync("recursive", "a/", "a/b/c.txt", "d.txt");
        using var _client = client;

        // Names are full keys, and a key ending in a slash is a folder. a/b/ has no marker object,
        // so it does not appear.
        var items = await client.ListAllAsync("", CancellationToken.None);

        Assert.Equal(["a/", "a/b/c.txt", "d.txt"], items.Select(i => i.Name));
        Assert.Equal([true, false, false], items.Select(i => i.IsDirectory));
    }

    [Fact]
    public async Task HeadAndReadRange_HandleMissingKeysAndShortReads()
    {
        var (client, raw) = await BucketAsync("ranges");
        using var _client = client;
        await raw.PutObjectAsync(new PutObjectRequest { BucketName = "ranges", Key = "digits", ContentBody = "0123456789" });

        // A missing key gives null rather than an exception.
        Assert.Null(await client.HeadAsync("missing", CancellationToken.None));
        var buffer = new byte[50];
        // Asking for 50 bytes from offset 5 of a ten-byte object returns the 5 that exist. The
        // returned count, not the buffer size, tells how many bytes were filled.
        var read = await client.ReadRangeAsync("digits", 5, 50, buffer, CancellationToken.None);

        Assert.Equal("56789", System.Text.Encoding.ASCII.GetString(buffer, 0, read));
    }

    [Fact]
    public async Task Upload_SmallAndMultipartFilesAndTheFolderMarker()
    {
        var (client, _) = await BucketAsync("uploads");
        using var _client = client;
        var small = Path.GetTempFileName();
        var large = Path.GetTempFileName();
        try
        {
            File.WriteAllText(small, "hello");
            // The data is 8 MiB plus 100 bytes for the multipart case, with a fixed seed so it is
            // the same every run. The tail read from offset 8 MiB checks the bytes past the first
            // 8 MiB.
            var data = new byte[8 * 1024 * 1024 + 100];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(large, data);

            var smallHead = await client.UploadFileAsync("dir/small.txt", small, CancellationToken.None);
            var largeHead = await client.UploadFileAsync("dir/large.bin", large, CancellationToken.None);
            // The marker is requested as dir/empty and is read back as a zero-byte object at
            // dir/empty/.
            await client.UploadDirectoryMarkerAsync("dir/empty", CancellationToken.None);

            Assert.Equal(5, smallHead.Size);
            Assert.Equal(data.Length, largeHead.Size);
            Assert.False(string.IsNullOrEmpty(largeHead.ETag));
            var tail = new byte[100];
            Assert.Equal(100, await client.ReadRangeAsync("dir/large.bin", 8 * 1024 * 1024, 100, tail, CancellationToken.None));
            Assert.Equal(data[^100..], tail);
            Assert.Equal(0, (await client.HeadAsync("dir/empty/", CancellationToken.None))!.Size);
        }
        finally
        {
            File.Delete(small);
            File.Delete(large);
        }
    }

    [Fact]
    public async Task CopyPrefix_CopiesEveryKeyAndRefusesSelfCopies()
    {
        var (client, raw) = await BucketAsync("copies", "src/a.txt", "src/b/c.txt");
        using var _client = client;
        var counts = new List<int>();

        // Copying a prefix onto itself, or into a prefix inside itself, must leave the bucket
        // unchanged.
        await client.CopyPrefixAsync("src/", "src/", null, CancellationToken.None);
        await client.CopyPrefixAsync("src", "src/inner", null, CancellationToken.None);
        Assert.Equal(["src/a.txt", "src/b/c.txt"], await KeysAsync(raw, "copies"));

        // Progress reports a running count of copied objects: 1, then 2, for the two source keys.
        await client.CopyPrefixAsync("src", "dst", new SyncProgress(counts), CancellationToken.None);

        Assert.Equal(["dst/a.txt", "dst/b/c.txt", "src/a.txt", "src/b/c.txt"], await KeysAsync(raw, "copies"));
        Assert.Equal([1, 2], counts);
    }

    [Fact]
    public async Task DeletePrefix_DeletesEveryKeyUnderIt()
    {
        var (client, raw) = await BucketAsync("deletes", "gone/a.txt", "gone/b/c.txt", "kept.txt");
        using var _client = client;

        // Everything under gone/, nested keys included, is removed, and the trailing slash keeps
        // kept.txt out.
        await client.DeletePrefixAsync("gone/", CancellationToken.None);

        Assert.Equal(["kept.txt"], await KeysAsync(raw, "deletes"));
    }

    /// <summary>Reports on the calling thread, unlike Progress, so the counts are there at once.</summary>
    private sealed class SyncProgress(List<int> counts) : IProgress<int>
    {
        public void Report(int value) => counts.Add(value);
    }
}
