namespace Belnotro.Protocol.Dtos;

/// <summary>
/// The payload for the view/bars command.
/// </summary>
public sealed record ViewBarsPayload
{
    /// <summary>
    /// A property with no initializer stays null when a payload omits it.
    /// </summary>
    public BarStyleSpec Style { get; init; }

    public string DeleteStyle { get; init; }

    public BarTogglesSpec Toggles { get; init; }

    public BarTaskFormatSpec TaskFormat { get; init; }
}
