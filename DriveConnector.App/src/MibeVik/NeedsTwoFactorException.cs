namespace DriveConnector.App.MibeVik;

/// <summary>
/// The password was right and a second step is due; the challenge token ties the code to this
/// sign-in.
/// </summary>
public sealed class NeedsTwoFactorException(string challengeToken, string method)
    : Exception("Two-factor verification is required.")
{
    public string ChallengeToken { get; } = challengeToken;

    /// <summary>"email" or "google-authenticator".</summary>
    public string Method { get; } = method;
}
