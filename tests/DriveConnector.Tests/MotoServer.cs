using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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
    private readonly Process _process;

    public int Port { get; }

    public MotoServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {Port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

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

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit(10_000);
        _process.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class MotoCollection : ICollectionFixture<MotoServer>
{
    public const string Name = "moto";
}
