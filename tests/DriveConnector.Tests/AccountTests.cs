using System.Net;
using DriveConnector.App.MibeVik;
using DriveConnector.Core;

namespace DriveConnector.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel. That matters here because they change a
/// process-wide environment variable and share the single saved session secret.
/// </summary>
[Collection(AccountCollection.Name)]
public sealed class MibeVikAccountTests(AccountServer server)
{
    private const string Alice = "alice@mail.example";

    /// <summary>As LoginWindow does: the server is picked from the email before signing in.</summary>
    private static MibeVikAccount For(string email)
    {
        var account = new MibeVikAccount();
        account.UseServer(email);
        return account;
    }

    [Fact]
    public async Task SignIn_WithThePassword()
    {
        var account = For(Alice);

        await account.SignInAsync(Alice, "alice-password", remember: false);

        Assert.True(account.IsSignedIn);
        Assert.Equal(Alice, account.Email);
        Assert.False(account.IsTestMode);
    }

    [Fact]
    public async Task SignIn_WrongPasswordIsRefusedWithTheServersMessage()
    {
        var account = For(Alice);

        // A wrong password surfaces as HttpRequestException. It carries the server's own message
        // text and the 401 status, and the client stays signed out.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => account.SignInAsync(Alice, "nope", remember: false));

        Assert.Equal("Wrong email or password.", error.Message);
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.False(account.IsSignedIn);
    }

    [Fact]
    public async Task SignIn_TwoFactorNeedsTheMailedCode()
    {
        const string bob = "bob@mail.example";
        var account = For(bob);

        // For this account a correct password does not finish sign-in. The client throws
        // NeedsTwoFactorException with the challenge token and method, and stays signed out until
        // a code is sent.
        var challenge = await Assert.ThrowsAsync<NeedsTwoFactorException>(() => account.SignInAsync(bob, "bob-password", remember: false));
        Assert.Equal("email", challenge.Method);
        Assert.False(account.IsSignedIn);
        // A malformed seven-character code must be refused first. The same challenge token is then
        // still used with the real code, so one refusal does not end the challenge.
        await Assert.ThrowsAsync<HttpRequestException>(() => account.CompleteTwoFactorAsync(challenge.ChallengeToken, "000000x", bob, remember: false));

        await account.CompleteTwoFactorAsync(challenge.ChallengeToken, server.LastCode(bob, "two-factor"), bob, remember: false);

        Assert.True(account.IsSignedIn);
        Assert.Equal(bob, account.Email);
    }

    [Fact]
    public async Task SignIn_WithAnEmailedCode()
    {
        var account = For(Alice);

        // The code is requested before it is read, so the outbox holds a fresh login code; reading
        // first could find none, and Last would then throw.
        await account.RequestLoginCodeAsync(Alice);
        await account.VerifyLoginCodeAsync(Alice, server.LastCode(Alice, "login"), remember: false);

        Assert.True(account.IsSignedIn);
    }

    [Fact]
    public async Task RememberMe_RestoresTheSessionUntilSignOut()
    {
        var first = For(Alice);
        await first.SignInAsync(Alice, "alice-password", remember: true);

        // This new client has no UseServer call and no sign-in. It finds the session only because
        // remember: true stored it under SessionCredentialId.
        var restored = new MibeVikAccount();
        await restored.TryRestoreAsync();
        Assert.True(restored.IsSignedIn);
        Assert.Equal(Alice, restored.Email);

        // Signing out through the first client must also clear the stored secret, which is checked
        // through the store directly.
        await first.SignOutAsync();

        Assert.False(first.IsSignedIn);
        Assert.Null(CredentialStore.LoadSecret(AppConstants.SessionCredentialId));
        // The session ended on the server too, so the copy restored from it is refused.
        var error = await Assert.ThrowsAsync<HttpRequestException>(restored.GetDrivesAsync);
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task TryRestore_DropsARejectedTokenAndKeepsOneTheServerCannotCheck()
    {
        // A stored session whose token the server rejects is removed from the store, and the
        // client stays signed out.
        CredentialStore.SaveSecret(AppConstants.SessionCredentialId, $$"""{"email":"{{Alice}}","token":"stale"}""");
        var rejected = new MibeVikAccount();
        await rejected.TryRestoreAsync();
        Assert.False(rejected.IsSignedIn);
        Assert.Null(CredentialStore.LoadSecret(AppConstants.SessionCredentialId));

        CredentialStore.SaveSecret(AppConstants.SessionCredentialId, $$"""{"email":"{{Alice}}","token":"kept"}""");
        // A port that was just freed has no listener, so the server cannot be reached. A token
        // that cannot be checked is then kept, and the client counts as signed in.
        Environment.SetEnvironmentVariable(MibeVikAccount.ServerVariable, $"http://127.0.0.1:{ServerProcess.FreePort()}/api/v1");
        try
        {
            var offline = new MibeVikAccount();
            await offline.TryRestoreAsync();
            Assert.True(offline.IsSignedIn);
            Assert.NotNull(CredentialStore.LoadSecret(AppConstants.SessionCredentialId));
        }
        finally
        {
            // Restoring the fixture URL and removing the secret lets later tests in the collection
            // start with the shared server and no remembered session.
            Environment.SetEnvironmentVariable(MibeVikAccount.ServerVariable, server.Url);
            CredentialStore.DeleteSecret(AppConstants.SessionCredentialId);
        }
    }

    [Fact]
    public async Task GetDrivesThenApplyKeys_PutsTheKeysOnTheConnection()
    {
        var account = For(Alice);
        await account.SignInAsync(Alice, "alice-password", remember: false);

        var drives = await account.GetDrivesAsync();
        var connection = new S3ConnectionConfig { Bucket = "alice-photos" };
        // The test expects ApplyKeys to set endpoint, region, access key and path style on the
        // connection. It must keep the secret key in the credential store under the connection's
        // Id, which is deleted at the end.
        account.ApplyKeys(connection, drives);

        Assert.Equal(["alice-photos", "alice-work"], drives.Buckets.Select(b => b.Bucket));
        var work = drives.Buckets[1];
        // The second bucket brings its drive letter and auto-configure flag from the server, while
        // DisplayName stays null.
        Assert.Equal(('W', true, "work", null), (work.AssignedLetter, work.AutoConfigure, work.Name, work.DisplayName));
        Assert.Equal(("https://s3.drives.example", "us-east-1", "ALICEACCESSKEY", true),
            (connection.Endpoint, connection.Region, connection.AccessKeyId, connection.ForcePathStyle));
        Assert.Equal("alice-secret-key", CredentialStore.LoadSecret(connection.Id));
        CredentialStore.DeleteSecret(connection.Id);
    }

    [Fact]
    public async Task UseServer_GivesTheTestAccountTheTestServerUntilSignOut()
    {
        // Even with surrounding spaces this counts as the test account, so the client goes to the
        // test server instead of the environment's URL.
        var account = For(" QA.Tester@mail.example ");

        Assert.True(account.IsTestMode);
        Assert.Equal(AppConstants.TestApiBaseUrl, account.BaseUrl);

        account.UseServer(Alice);
        Assert.False(account.IsTestMode);
        Assert.Equal(server.Url, account.BaseUrl);

        // After the test account is chosen again, signing out must leave test mode and return to
        // the environment's server.
        account.UseServer(AppConstants.TestAccountEmail);
        await account.SignOutAsync();
        Assert.False(account.IsTestMode);
        Assert.Equal(server.Url, account.BaseUrl);
    }
}

[Collection(AccountCollection.Name)]
public sealed class CredentialStoreTests
{
    [Fact]
    public void SaveLoadDelete_KeepsMissingAndEmptyApart()
    {
        // A new Guid keeps this id apart from any secret other tests store. An id never saved
        // loads as null, while a saved empty string loads as empty, so callers can tell the two
        // apart.
        var id = Guid.NewGuid();
        Assert.Null(CredentialStore.LoadSecret(id));

        CredentialStore.SaveSecret(id, "");
        Assert.Equal("", CredentialStore.LoadSecret(id));

        // The non-ASCII character checks that the value comes back unchanged through the store's
        // encoding.
        CredentialStore.SaveSecret(id, "s3cr€t key");
        Assert.Equal("s3cr€t key", CredentialStore.LoadSecret(id));

        CredentialStore.DeleteSecret(id);
        Assert.Null(CredentialStore.LoadSecret(id));
    }
}
