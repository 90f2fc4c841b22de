using System.Text.Json.Serialization;

namespace DriveConnector.Core;

/// <summary>
/// Shared names, limits and server selection; the mutex, run value and credential prefix names must
/// stay stable or existing installs lose their single-instance lock, autostart entry and stored
/// secrets.
/// </summary>
public static class AppConstants
{
    /// <summary>Brand name shown to the user.</summary>
    public const string ProductName = "MibeVik Drives";
    public const string ProviderName = ProductName;

    public const string ProviderVersion = "1.0.0";

    /// <summary>Provider registration id (never change).</summary>
    public static readonly Guid ProviderId = new("8e3c9a41-6b2f-4d18-9c7a-1f5e8b4d2a90");

    public const string MutexName = "Local\\S3DriveConnector.SingleInstance";
    public const string RunValueName = "S3DriveConnector";
    public const string CredentialPrefix = "S3DriveConnector:";

    /// <summary>Per-user drives folder: %USERPROFILE%\DiskSpace\Drives\{Name}</summary>
    public const string DrivesFolderParent = "MibeVik";
    public const string DrivesFolderName = "Drives";

    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    public const int MultipartThresholdBytes = 8 * 1024 * 1024;
    public const int MaxHydrations = 4;
    public const int MaxListings = 4;
    /// <summary>
    /// Upper bound for serialized placeholder identity bytes, enforced by
    /// PlaceholderIdentity.ToBytes.
    /// </summary>
    public const int IdentityMaxBytes = 4096;
    public const int DefaultPollSeconds = 20;

    /// <summary>Production download/listing API.</summary>
    public const string ProductionApiBaseUrl = "https://drives.example/api/v1";

    /// <summary>
    /// Test server API — only for the test account below.
    /// </summary>
    public const string TestApiBaseUrl = "https://test.drives.example:50001/api/v1";

    public const string TestAccountEmail = "qa.tester@mail.example";

    /// <summary>Legacy default; prefer <see cref="ApiBaseUrlFor"/>.</summary>
    public const string ApiBaseUrl = ProductionApiBaseUrl;

    public static bool IsTestAccount(string? email)
    {
        return string.Equals(email?.Trim(), TestAccountEmail, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any email other than the test account, including null, gets the production server.
    /// </summary>
    public static string ApiBaseUrlFor(string? email)
    {
        return IsTestAccount(email) ? TestApiBaseUrl : ProductionApiBaseUrl;
    }

    /// <summary>Only the MibeVik cloud endpoint may be sent provider credentials.</summary>
    public const string MibeVikEndpointHost = "s3.drives.example";

    /// <summary>
    /// Requires an absolute https URI whose host equals the endpoint host exactly; subdomains, http
    /// and unparseable or blank input all return false.
    /// </summary>
    public static bool IsMibeVikEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint) ||
            !Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            uri.Host.Equals(MibeVikEndpointHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Credential id used for the session.</summary>
    public static readonly Guid SessionCredentialId = new("b1c2d3e4-5f60-4718-9a2b-0c1d2e3f4051");

}
