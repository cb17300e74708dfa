namespace Hint.Domain.Sessions;

/// <summary>State of the real-time connection.</summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
}
