using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DriveConnector.App.MibeVik;

namespace DriveConnector.Tests;

/// <summary>
/// Starts the account service stand-in (stubs/AccountServer) on a free loopback port, points the
/// account client at it and the credential store stand-in at a folder of its own.
/// </summary>
public sealed class AccountServer : IDisposable
{
    private readonly Process _process;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("mibevik-account-").FullName;

    public string Url { get; }

    public AccountServer()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/api/v1";
        // The credential stand-in is native code, which reads the process environment itself.
        setenv("CREDENTIAL_STORE_DIR", Path.Combine(DataDir, "credentials"), 1);
        Environment.SetEnvironmentVariable(MibeVikAccount.ServerVariable, Url);
        var server = Path.Combine(AppContext.BaseDirectory, "AccountServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", [server, "--urls", $"http://127.0.0.1:{port}", "--data", DataDir])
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
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The last code the stand-in "mailed" to this address for this purpose.</summary>
    public string LastCode(string email, string purpose) =>
        File.ReadLines(Path.Combine(DataDir, "outbox.txt"))
            .Select(line => Regex.Match(line, $@" {Regex.Escape(email)} {purpose} code: (\d{{6}})$"))
            .Last(match => match.Success).Groups[1].Value;

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit(10_000);
        _process.Dispose();
        Directory.Delete(DataDir, recursive: true);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

[CollectionDefinition(Name)]
public sealed class AccountCollection : ICollectionFixture<AccountServer>
{
    public const string Name = "account";
}
