/*
 * Wraps an AWS SDK S3 client bound to one bucket and offers listing, metadata, ranged reads,
 * uploads, copies and deletes over its keys. The constructor builds the client from the connection
 * config and secret, and every later call reuses that client and the bucket name. Folders exist
 * only as '/'-separated keys: ListChildrenAsync shows one level using a delimiter, while
 * ListAllAsync returns every key under a prefix and feeds the bulk copy and delete methods.
 * HeadAsync turns a missing key into null, which upload and directory-marker creation rely on.
 * Dispose releases the transfer helper and then the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DriveConnector.Core;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

namespace DriveConnector.S3;

public sealed class S3StorageClient : IDisposable
{
    private readonly IAmazonS3 _s3;
    private readonly string _bucket;
    /// <summary>
    /// Multipart upload helper sharing _s3, used only for files at or above the multipart
    /// threshold.
    /// </summary>
    private readonly TransferUtility _transfer;

    /// <summary>
    /// secret is the secret access key paired with connection.AccessKeyId; the credentials stay
    /// fixed for the client's lifetime.
    /// </summary>
    public S3StorageClient(S3ConnectionConfig connection, string secret)
    {
        _bucket = connection.Bucket;
        // A blank region falls back to us-east-1, used as the signing region and, when no endpoint
        // is given, as the region endpoint too.
        var config = new AmazonS3Config
        {
            ForcePathStyle = connection.ForcePathStyle,
            AuthenticationRegion = string.IsNullOrWhiteSpace(connection.Region) ? "us-east-1" : connection.Region,
        };

        if (!string.IsNullOrWhiteSpace(connection.Endpoint))
        {
            var url = connection.Endpoint.Trim();
            if (!url.Contains("://", StringComparison.Ordinal))
                url = (connection.AllowInsecureHttp ? "http://" : "https://") + url;
            config.ServiceURL = url;
            // SDK probablo infere pelo prefixo, mas garantimos a flag
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                config.UseHttp = true;
        }
        else
        {
            // Without a custom endpoint the SDK resolves the standard AWS endpoint from the region
            // name.
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(string.IsNullOrWhiteSpace(connection.Region) ? "us-east-1" : connection.Region);
        }

        var creds = new BasicAWSCredentials(connection.AccessKeyId, secret);
        _s3 = new AmazonS3Client(creds, config);
        _transfer = new TransferUtility(_s3);
    }

    /// <summary>
    /// Connectivity probe: a one-key listing exercises credentials, endpoint and bucket access, and
    /// any SDK exception reaches the caller as the failure.
    /// </summary>
    public async Task TestAsync(CancellationToken cancellationToken)
    {
        var request = new ListObjectsV2Request
        {
            BucketName = _bucket,
            MaxKeys = 1,
        };
        await _s3.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists one level under prefix, folders before files within each page; e.g. prefix "docs"
    /// becomes "docs/", and key "docs/a/b.txt" shows up only as folder "a".
    /// </summary>
    public async Task<IReadOnlyList<S3Item>> ListChildrenAsync(string? prefix, CancellationToken cancellationToken)
    {
        prefix ??= "";
        if (prefix.Length > 0 && !prefix.EndsWith('/'))
            prefix += "/";

        var items = new List<S3Item>();
        string? token = null;
        // Shared across pages and between folders and files, so among names differing only by case
        // the first one seen is kept and the rest are logged and dropped.
        var caseFoldedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        do
        {
            var request = new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = prefix,
                Delimiter = "/",
                ContinuationToken = token,
            };

            var response = await _s3.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);

            foreach (var common in response.CommonPrefixes ?? new List<string>())
            {
                // Skips the listed prefix itself if the service returns it as a common prefix.
                if (string.Equals(common, prefix, StringComparison.Ordinal))
                    continue;

                // e.g. common "docs/a/" under "docs/" gives "a".
                var display = LastSegment(common, prefix);
                if (string.IsNullOrEmpty(display))
                    continue;

                // Pular pseudo-entradas (ex.: "blob/blob/" sob prefixo "blob/")
                if (display.Equals(LastSegment(prefix.TrimEnd('/'), ""), StringComparison.OrdinalIgnoreCase) && prefix.EndsWith(display + "/", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!caseFoldedNames.Add(display))
                {
                    AppLog.Warn($"Case-colliding prefix skipped: {common}");
                    continue;
                }

                // Common prefixes carry no metadata, so folder rows get a trailing-slash key, zero
                // size, no ETag and the current time.
                items.Add(new S3Item
                {
                    Key = common.EndsWith('/') ? common : common + "/",
                    Name = display.TrimEnd('/'),
                    IsDirectory = true,
                    Size = 0,
                    ETag = null,
                    LastModified = DateTimeOffset.UtcNow,
                });
            }

            foreach (var obj in response.S3Objects ?? new List<S3Object>())
            {
                // Skips the folder's own placeholder object, whose key equals the prefix.
                if (string.Equals(obj.Key, prefix, StringComparison.Ordinal))
                    continue;

                // Pular keys terminados em "/"
                // (ruido comum em S3/MinIO quando pastas sao criadas por placeholder)
                if (obj.Key.EndsWith('/'))
                    continue;

                var name = LastSegment(obj.Key, prefix);
                // A name still containing '/' belongs to a deeper level, so it is not listed at
                // this one.
                if (string.IsNullOrEmpty(name) || name.Contains('/'))
                    continue;

                if (!caseFoldedNames.Add(name))
                {
                    AppLog.Warn($"Case-colliding object skipped: {obj.Key}");
                    continue;
                }

                // A missing size or timestamp defaults to 0 or the current UTC time.
                items.Add(new S3Item
                {
                    Key = obj.Key,
                    Name = name,
                    IsDirectory = false,
                    Size = obj.Size ?? 0,
                    ETag = obj.ETag,
                    LastModified = obj.LastModified ?? DateTime.UtcNow,
                });
            }

            // Paging continues only while the response is truncated; a truncated page with no
            // token also ends the loop.
            token = response.IsTruncated == true ? response.NextContinuationToken : null;
        }
        while (token is not null);

        return items;
    }

    /// <summary>
    /// Flat listing without a delimiter: every key under prefix, with keys ending in '/' flagged as
    /// directories. Name is the full key, not a segment, and the prefix is used as given, so "a"
    /// also matches "ab/x".
    /// </summary>
    public async Task<IReadOnlyList<S3Item>> ListAllAsync(string? prefix, CancellationToken cancellationToken)
    {
        prefix ??= "";
        var items = new List<S3Item>();
        string? token = null;
        do
        {
            var request = new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = prefix,
                ContinuationToken = token,
            };
            var response = await _s3.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);
            foreach (var obj in response.S3Objects ?? new List<S3Object>())
            items.Add(new S3Item
            {
                Key = obj.Key,
                Name = obj.Key,
                IsDirectory = obj.Key.EndsWith('/'),
                Size = obj.Size ?? 0,
                ETag = obj.ETag,
                LastModified = obj.LastModified ?? DateTime.UtcNow,
            });
            token = response.IsTruncated == true ? response.NextContinuationToken : null;
        }
        while (token is not null);

        return items;
    }

    /// <summary>
    /// Returns null only for HTTP 404; every other error, including 403, propagates.
    /// </summary>
    public async Task<S3ObjectHead?> HeadAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _s3.GetObjectMetadataAsync(_bucket, key, cancellationToken)
                .ConfigureAwait(false);

            return new S3ObjectHead
            {
                Key = key,
                Size = response.ContentLength,
                ETag = response.ETag,
                LastModified = response.LastModified ?? DateTime.UtcNow,
            };
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Fills buffer from index 0 with up to length bytes starting at offset; the range end is
    /// inclusive, so offset 100 and length 50 request bytes 100 to 149. The loop is needed because
    /// one read may return fewer bytes, and a short total means the object ended first.
    /// </summary>
    public async Task<int> ReadRangeAsync(string key, long offset, int length, byte[] buffer, CancellationToken cancellationToken)
    {
        var request = new GetObjectRequest
        {
            BucketName = _bucket,
            Key = key,
            ByteRange = new ByteRange(offset, offset + length - 1),
        };

        using var response = await _s3.GetObjectAsync(request, cancellationToken).ConfigureAwait(false);
        await using var stream = response.ResponseStream;
        var total = 0;
        while (total < length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, length - total), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
                break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Files at or above the multipart threshold go through TransferUtility in 8 MiB parts, smaller
    /// ones through a single PUT. The result comes from a fresh HEAD, or from the local length and
    /// current time if the key is not found right after.
    /// </summary>
    public async Task<S3ObjectHead> UploadFileAsync(string key, string localPath, CancellationToken cancellationToken)
    {
        var length = new FileInfo(localPath).Length;
        if (length >= AppConstants.MultipartThresholdBytes)
        {
            var uploadRequest = new TransferUtilityUploadRequest
            {
                BucketName = _bucket,
                Key = key,
                FilePath = localPath,
                PartSize = 8 * 1024 * 1024L,
            };
            await _transfer.UploadAsync(uploadRequest, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var put = new PutObjectRequest
            {
                BucketName = _bucket,
                Key = key,
                FilePath = localPath,
            };
            await _s3.PutObjectAsync(put, cancellationToken).ConfigureAwait(false);
        }

        return await HeadAsync(key, cancellationToken).ConfigureAwait(false)
               ?? new S3ObjectHead { Key = key, Size = length, LastModified = DateTimeOffset.UtcNow };
    }

    /// <summary>
    /// Creates an empty object whose key ends in '/' to stand for a folder, skipping the PUT when
    /// HEAD already finds that key.
    /// </summary>
    public async Task UploadDirectoryMarkerAsync(string key, CancellationToken cancellationToken)
    {
        if (!key.EndsWith('/'))
            key += "/";

        var existing = await HeadAsync(key, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
            return;

        var put = new PutObjectRequest
        {
            BucketName = _bucket,
            Key = key,
            ContentBody = "",
        };
        await _s3.PutObjectAsync(put, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Server-side copy within the same bucket, so no object data passes through this process.
    /// </summary>
    public async Task CopyObjectAsync(string sourceKey, string destKey, CancellationToken cancellationToken)
    {
        var request = new CopyObjectRequest
        {
            SourceBucket = _bucket,
            SourceKey = sourceKey,
            DestinationBucket = _bucket,
            DestinationKey = destKey,
        };
        await _s3.CopyObjectAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task CopyPrefixAsync(string sourcePrefix, string destPrefix, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // guard contra destino dentro da origem e prefixo vazio/identico
        sourcePrefix = EnsurePrefix(sourcePrefix);
        // Both prefixes are normalized first, so "a" and "a/" compare equal; empty or identical
        // prefixes, or a destination nested inside the source, end the call without copying.
        destPrefix = EnsurePrefix(destPrefix);
        if (sourcePrefix.Length == 0 || destPrefix.Length == 0)
            return;
        if (string.Equals(sourcePrefix, destPrefix, StringComparison.Ordinal))
            return;
        if (destPrefix.StartsWith(sourcePrefix, StringComparison.Ordinal))
            return;

        // The listing is taken once before copying starts, so objects written later are not
        // included.
        var items = await ListAllAsync(sourcePrefix, cancellationToken).ConfigureAwait(false);
        var copied = 0;
        foreach (var item in items)
        {
            if (!item.Key.StartsWith(sourcePrefix, StringComparison.Ordinal))
                continue;
            var relative = item.Key.Substring(sourcePrefix.Length);
            var destKey = destPrefix + relative;
            if (string.Equals(item.Key, destKey, StringComparison.Ordinal))
                continue;
            // Skips keys that would land back under the source, e.g. source "a/b/", destination
            // "a/" and key "a/b/b/c" would map to "a/b/c".
            if (destKey.StartsWith(sourcePrefix, StringComparison.Ordinal))
                continue;
            await CopyObjectAsync(item.Key, destKey, cancellationToken).ConfigureAwait(false);
            copied++;
            // Reports the running count of copied objects, not a percentage.
            progress?.Report(copied);
        }
    }

    public async Task DeleteObjectAsync(string key, CancellationToken cancellationToken)
    {
        await _s3.DeleteObjectAsync(_bucket, key, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every key ListAllAsync returns for prefix, folder markers included, in batches of up
    /// to 1000, the per-request limit of S3 multi-object delete.
    /// </summary>
    public async Task DeletePrefixAsync(string prefix, CancellationToken cancellationToken)
    {
        var items = await ListAllAsync(prefix, cancellationToken).ConfigureAwait(false);
        foreach (var batch in items.Chunk(1000))
        {
            var request = new DeleteObjectsRequest { BucketName = _bucket };
            foreach (var item in batch)
                request.AddKey(item.Key);
            if (request.Objects.Count > 0)
                await _s3.DeleteObjectsAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Disposes the transfer helper before the client it wraps.
    /// </summary>
    public void Dispose()
    {
        _transfer.Dispose();
        _s3.Dispose();
    }

    /// <summary>
    /// Strips prefix when the key starts with it, then trims slashes at both ends, e.g. ("docs/a/",
    /// "docs/") gives "a"; a key outside the prefix is only trimmed.
    /// </summary>
    private static string LastSegment(string key, string prefix)
    {
        var rest = key;
        if (prefix.Length > 0 && rest.StartsWith(prefix, StringComparison.Ordinal))
            rest = rest.Substring(prefix.Length);
        return rest.Trim('/');
    }

    /// <summary>
    /// Null or empty gives an empty string; anything else ends with exactly one added '/' if it
    /// lacked one.
    /// </summary>
    private static string EnsurePrefix(string? prefix)
    {
        prefix ??= "";
        if (prefix.Length == 0)
            return prefix;
        return prefix.EndsWith('/') ? prefix : prefix + "/";
    }
}
