/*
 * Immutable snapshot of one connection's engine state, activity, last error, last poll, pending
 * operation count and local location.
 */
namespace DriveConnector.Core;

public sealed class ConnectionStatus
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public EngineState State { get; init; }
    public string Activity { get; init; } = "";
    public string? LastError { get; init; }
    public DateTimeOffset? LastPoll { get; init; }
    public int PendingOps { get; init; }
    public string LocalRoot { get; init; } = "";
    public char? DriveLetter { get; init; }
}
