namespace Belnotro.Protocol.Dtos;

/// <summary>Payload of <c>ping</c>; intentionally empty.</summary>
public sealed record PingPayload;

/// <summary>Result of <c>ping</c>: enough to tell a healthy connector from a broken one.</summary>
public sealed record PingResult
{
  /// <summary>Host name of the machine running the connector.</summary>
  public string  Machine         { get; init; } = "";

  /// <summary>Belnotro.Protocol version the connector implements.</summary>
  public string  ConnectorVersion{ get; init; } = "";

  /// <summary>True when an MS Project application instance is reachable.</summary>
  public bool    MspRunning      { get; init; }

  /// <summary>True when a project is open right now.</summary>
  public bool    ProjectOpen     { get; init; }

  /// <summary>Open project name, or null when no project is open.</summary>
  public string? ProjectName     { get; init; }

  /// <summary>True when the connector is running without write support.</summary>
  public bool    ReadOnlyMode    { get; init; }
}

/// <summary>Payload of <c>project.summary</c>; intentionally empty.</summary>
public sealed record ProjectSummaryPayload;
