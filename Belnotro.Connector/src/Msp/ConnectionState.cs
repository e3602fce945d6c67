namespace Belnotro.Connector.Msp;

/// <summary>Whether the session holds a live MS Project instance.</summary>
public enum ConnectionState
{
    Disconnected,
    Connected,
}
