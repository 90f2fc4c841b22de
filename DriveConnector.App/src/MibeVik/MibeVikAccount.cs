using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DriveConnector.Core;

namespace DriveConnector.App.MibeVik;

/// <summary>
/// HTTP JSON client of the MibeVik account API: sign-in, the remembered session, the account's
/// drives and the activity log. A refusal from the server throws an HttpRequestException whose
/// message is the server's own and whose StatusCode is set; an unreachable server leaves it unset.
/// </summary>
public sealed class MibeVikAccount
{
    /// <summary>Points the client at another server (a stand-in on this machine, say).</summary>
    public const string ServerVariable = "MIBEVIK_API_URL";
    /// <summary>The same for the test account's server.</summary>
    public const string TestServerVariable = "MIBEVIK_TEST_API_URL";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private string? _token;

    public MibeVikAccount() => UseServer(null);

    public string? Email { get; private set; }
    public bool IsSignedIn => _token is not null;
    public bool IsTestMode { get; private set; }
    internal string BaseUrl { get; private set; } = AppConstants.ProductionApiBaseUrl;

    /// <summary>Picks the server for this email: the test server for the test account only.</summary>
    public void UseServer(string? email)
    {
        IsTestMode = AppConstants.IsTestAccount(email);
        var overridden = Environment.GetEnvironmentVariable(IsTestMode ? TestServerVariable : ServerVariable);
        BaseUrl = string.IsNullOrWhiteSpace(overridden) ? AppConstants.ApiBaseUrlFor(email) : overridden.Trim();
    }

    public async Task SignInAsync(string email, string password, bool remember)
    {
        var reply = await SendAsync(HttpMethod.Post, "auth/login", new { email, password }).ConfigureAwait(false);
        if (reply.TwoFactorRequired)
            throw new NeedsTwoFactorException(reply.ChallengeToken ?? "", reply.Method ?? "email");
        Accept(reply, email, remember);
    }

    public async Task CompleteTwoFactorAsync(string challengeToken, string code, string email, bool remember)
    {
        var reply = await SendAsync(HttpMethod.Post, "auth/two-factor", new { challengeToken, code }).ConfigureAwait(false);
        Accept(reply, email, remember);
    }

    public async Task RequestLoginCodeAsync(string email)
    {
        await SendAsync(HttpMethod.Post, "auth/login-code", new { email }).ConfigureAwait(false);
    }

    public async Task VerifyLoginCodeAsync(string email, string code, bool remember)
    {
        var reply = await SendAsync(HttpMethod.Post, "auth/login-code/verify", new { email, code }).ConfigureAwait(false);
        Accept(reply, email, remember);
    }

    /// <summary>
    /// Brings back a remembered session. A token the server rejects is forgotten; while the server
    /// can't be reached the token is kept, so the saved drives still start.
    /// </summary>
    public async Task TryRestoreAsync()
    {
        var saved = CredentialStore.LoadSecret(AppConstants.SessionCredentialId);
        if (string.IsNullOrEmpty(saved))
            return;
        try
        {
            var session = JsonSerializer.Deserialize<Reply>(saved, JsonOptions);
            if (string.IsNullOrEmpty(session?.Token))
                throw new JsonException("No token in the saved session.");
            UseServer(session.Email);
            Email = session.Email;
            _token = session.Token;
            await SendAsync(HttpMethod.Get, "auth/session", null).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
        {
            AppLog.Warn("Saved session dropped: " + ex.Message);
            Forget();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn("Account server unreachable; keeping the saved session: " + ex.Message);
        }
    }

    /// <summary>Ends the session on the server when it can, and always forgets it here.</summary>
    public async Task SignOutAsync()
    {
        try
        {
            if (_token is not null)
                await SendAsync(HttpMethod.Post, "auth/logout", new { }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Sign-out on the server failed: " + ex.Message);
        }
        Forget();
    }

    public async Task<DriveConnection> GetDrivesAsync()
    {
        using var response = await SendRawAsync(HttpMethod.Get, "drives", null).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<DriveConnection>(JsonOptions).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The account service returned no drives.");
    }

    /// <summary>
    /// Puts the account's current keys on a saved connection; the secret goes to the credential
    /// store under the connection's id, never on the connection.
    /// </summary>
    public void ApplyKeys(S3ConnectionConfig connection, DriveConnection info)
    {
        connection.Endpoint = info.Endpoint.Trim();
        connection.Region = string.IsNullOrWhiteSpace(info.Region) ? "us-east-1" : info.Region;
        connection.AccessKeyId = info.AccessKey ?? "";
        connection.ForcePathStyle = info.PathStyle;
        CredentialStore.SaveSecret(connection.Id, info.SecretKey ?? "");
    }

    public void Log(string area, string eventName, string message, IEnumerable<string> details) =>
        Log(area, eventName, message, (object)details.ToArray());

    /// <summary>Posts an activity entry in the background; a failure is only written to the local log.</summary>
    public void Log(string area, string eventName, string message, object? details = null)
    {
        var entry = new { area, @event = eventName, message, details, email = Email, time = DateTimeOffset.Now };
        _ = Task.Run(async () =>
        {
            try
            {
                await SendAsync(HttpMethod.Post, "activity", entry).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Activity {area}/{eventName} not sent: {ex.Message}");
            }
        });
    }

    private void Accept(Reply reply, string email, bool remember)
    {
        if (string.IsNullOrEmpty(reply.Token))
            throw new InvalidOperationException("The account service did not sign you in.");
        _token = reply.Token;
        Email = reply.Email ?? email.Trim();
        if (remember)
            CredentialStore.SaveSecret(AppConstants.SessionCredentialId, JsonSerializer.Serialize(new Reply { Email = Email, Token = _token }, JsonOptions));
        else
            CredentialStore.DeleteSecret(AppConstants.SessionCredentialId);
    }

    private void Forget()
    {
        _token = null;
        Email = null;
        CredentialStore.DeleteSecret(AppConstants.SessionCredentialId);
        // Test mode belongs to the test account's session only.
        UseServer(null);
    }

    private async Task<Reply> SendAsync(HttpMethod method, string path, object? body)
    {
        using var response = await SendRawAsync(method, path, body).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<Reply>(JsonOptions).ConfigureAwait(false) ?? new Reply();
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + "/" + path);
        if (_token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        var response = await _http.SendAsync(request).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return response;
        using (response)
        {
            string? error = null;
            try
            {
                error = (await response.Content.ReadFromJsonAsync<Reply>(JsonOptions).ConfigureAwait(false))?.Error;
            }
            catch (JsonException)
            {
                // Not the service's JSON: the status line says enough.
            }
            throw new HttpRequestException(error ?? $"The account service answered {(int)response.StatusCode} {response.ReasonPhrase}.",
                null, response.StatusCode);
        }
    }

    /// <summary>Every reply of the service, and the remembered session.</summary>
    private sealed class Reply
    {
        public string? Token { get; set; }
        public string? Email { get; set; }
        public bool TwoFactorRequired { get; set; }
        public string? ChallengeToken { get; set; }
        public string? Method { get; set; }
        public string? Error { get; set; }
    }
}
