/*
 * Lifecycle and activity states that a connection's sync engine reports.
 */
namespace DriveConnector.Core;

public enum EngineState
{
    Disconnected,
    Connecting,
    Idle,
    Syncing,
    Paused,
    Error,
}
