using Amazon.Runtime;
using Amazon.S3;
using DriveConnector.Core;

namespace DriveConnector.Tests;

/// <summary>
/// Starts moto_server, a real S3 server, on a free loopback port for the tests and stops it after
/// them.
/// </summary>
public sealed class MotoServer : IDisposable
{
    private readonly ServerProcess _server = new("moto_server", port => ["-H", "127.0.0.1", "-p", port.ToString()]);

    public int Port => _server.Port;

    /// <summary>A connection as the program saves it, pointed at this server.</summary>
    public S3ConnectionConfig Connection(string bucket) => new()
    {
        Name = bucket,
        Bucket = bucket,
        Endpoint = $"127.0.0.1:{Port}",
        AllowInsecureHttp = true,
        ForcePathStyle = true,
        AccessKeyId = "test",
    };

    public async Task<IAmazonS3> CreateBucketAsync(string bucket)
    {
        var s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"),
            new AmazonS3Config { ServiceURL = $"http://127.0.0.1:{Port}", ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        await s3.PutBucketAsync(bucket);
        return s3;
    }

    public void Dispose() => _server.Dispose();
}

[CollectionDefinition(Name)]
public sealed class MotoCollection : ICollectionFixture<MotoServer>
{
    public const string Name = "moto";
}
