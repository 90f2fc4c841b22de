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
    private readonly ServerProcess _server;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("mibevik-account-").FullName;

    public string Url { get; }

    public AccountServer()
    {
        // The credential stand-in is native code, which reads the process environment itself.
        setenv("CREDENTIAL_STORE_DIR", Path.Combine(DataDir, "credentials"), 1);
        var server = Path.Combine(AppContext.BaseDirectory, "AccountServer.dll");
        _server = new ServerProcess("dotnet", port => [server, "--urls", $"http://127.0.0.1:{port}", "--data", DataDir]);
        Url = $"http://127.0.0.1:{_server.Port}/api/v1";
        Environment.SetEnvironmentVariable(MibeVikAccount.ServerVariable, Url);
    }

    /// <summary>The last code the stand-in "mailed" to this address for this purpose.</summary>
    public string LastCode(string email, string purpose) =>
        File.ReadLines(Path.Combine(DataDir, "outbox.txt"))
            .Select(line => Regex.Match(line, $@" {Regex.Escape(email)} {purpose} code: (\d{{6}})$"))
            .Last(match => match.Success).Groups[1].Value;

    public void Dispose()
    {
        _server.Dispose();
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
