namespace Belnotro.Connector.Msp;

/// <summary>A selected task: its unique ID, its row ID and its name.</summary>
public sealed record TaskSelection(int UniqueId, int Id, string Name)
{
    /// <summary>
    /// Renders as #12 "Design" (uid 305): row ID first, unique ID last.
    /// </summary>
    public override string ToString() => $"#{Id} \"{Name}\" (uid {UniqueId})";
}
