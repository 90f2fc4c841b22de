// Stand-in for the MibeVik account service, for tests and tries on a machine without it: the same
// JSON API, with accounts read from accounts.json, tokens kept in memory, one-time codes written to
// outbox.txt and the console instead of being e-mailed, and the activity log appended to
// activity.log. Start: dotnet run --project stubs/AccountServer -- --urls http://127.0.0.1:5080
// Options: --accounts <file> (default: accounts.json beside the server), --data <folder> (where
// outbox.txt and activity.log go; default: the current folder).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var accountsPath = builder.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
var dataDir = builder.Configuration["data"] ?? Directory.GetCurrentDirectory();
Directory.CreateDirectory(dataDir);
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accountsPath), web) ?? [];
var tokens = new ConcurrentDictionary<string, string>();
var challenges = new ConcurrentDictionary<string, (string Email, string Code)>();
var loginCodes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var fileLock = new object();

var app = builder.Build();
var api = app.MapGroup("/api/v1");

Account? Find(string? email) =>
    accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

string? Caller(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header[7..], out var email) ? email : null;
}

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

string SendCode(string email, string purpose)
{
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    var line = $"{DateTimeOffset.Now:u} {email} {purpose} code: {code}";
    lock (fileLock)
        File.AppendAllText(Path.Combine(dataDir, "outbox.txt"), line + Environment.NewLine);
    Console.WriteLine(line);
    return code;
}

IResult SignedIn(Account account)
{
    var token = NewToken();
    tokens[token] = account.Email;
    return Results.Ok(new { token, email = account.Email });
}

IResult Refuse(int status, string message) => Results.Json(new { error = message }, statusCode: status);

api.MapPost("/auth/login", (Credentials body) =>
{
    var account = Find(body.Email);
    if (account is null || account.Password != body.Password)
        return Refuse(401, "Wrong email or password.");
    if (string.IsNullOrEmpty(account.TwoFactor))
        return SignedIn(account);
    var challengeToken = NewToken();
    challenges[challengeToken] = (account.Email, SendCode(account.Email, "two-factor"));
    return Results.Ok(new { twoFactorRequired = true, challengeToken, method = account.TwoFactor });
});

api.MapPost("/auth/two-factor", (TwoFactor body) =>
    challenges.TryGetValue(body.ChallengeToken ?? "", out var challenge) && challenge.Code == body.Code?.Trim()
        && challenges.TryRemove(body.ChallengeToken!, out _)
        ? SignedIn(Find(challenge.Email)!)
        : Refuse(401, "That code is not valid. Sign in again to get a new one."));

api.MapPost("/auth/login-code", (Credentials body) =>
{
    // Unknown addresses get the same answer, so the form does not reveal who has an account.
    if (Find(body.Email) is { } account)
        loginCodes[account.Email] = SendCode(account.Email, "login");
    return Results.Ok(new { });
});

api.MapPost("/auth/login-code/verify", (Credentials body) =>
    Find(body.Email) is { } account && loginCodes.TryGetValue(account.Email, out var code) && code == body.Code?.Trim()
        && loginCodes.TryRemove(account.Email, out _)
        ? SignedIn(account)
        : Refuse(401, "That code is not valid. Ask for a new one."));

api.MapGet("/auth/session", (HttpContext context) =>
    Caller(context) is { } email ? Results.Ok(new { email }) : Refuse(401, "Your session has ended. Sign in again."));

api.MapPost("/auth/logout", (HttpContext context) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    if (header.StartsWith("Bearer ", StringComparison.Ordinal))
        tokens.TryRemove(header[7..], out _);
    return Results.Ok(new { });
});

api.MapGet("/drives", (HttpContext context) =>
{
    if (Caller(context) is not { } email)
        return Refuse(401, "Your session has ended. Sign in again.");
    var drives = Find(email)!.Drives ?? new JsonObject();
    // Drives live on the MibeVik endpoint unless the account names another.
    drives["endpoint"] ??= "https://s3.drives.example";
    return Results.Json(drives);
});

api.MapPost("/activity", (HttpContext context, JsonObject entry) =>
{
    entry["account"] = Caller(context);
    entry["received"] = DateTimeOffset.Now.ToString("O");
    lock (fileLock)
        File.AppendAllText(Path.Combine(dataDir, "activity.log"), entry.ToJsonString() + Environment.NewLine);
    return Results.Ok(new { });
});

app.Run();

internal sealed record Account(string Email, string Password, string? TwoFactor, JsonObject? Drives);

internal sealed record Credentials(string? Email, string? Password, string? Code);

internal sealed record TwoFactor(string? ChallengeToken, string? Code);
