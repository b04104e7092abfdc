namespace CloudBridgeClient.Services;

/// <summary>Where the client stands against the cloud hub.</summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    /// <summary>
    /// Kept apart from Disconnected: this value marks a client lacking the settings it needs, not a
    /// lost link.
    /// </summary>
    Unconfigured
}
