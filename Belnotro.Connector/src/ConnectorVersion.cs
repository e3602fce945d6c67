namespace Belnotro.Connector;

/// <summary>This build's version, as the connector reports it to the hub and compares it with the
/// published one: the connector assembly's version.</summary>
internal static class ConnectorVersion
{
    /// <summary>The assembly version, e.g. 1.4.2.0.</summary>
    public static Version Parsed { get; } = typeof(ConnectorVersion).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>Major.minor.build, e.g. "1.4.2".</summary>
    public static string Current { get; } = Parsed.ToString(3);
}
