/*
 * Text formatting for one Category, with TextRowsSpec's style fields but no Uids, Reset or
 * OnTimeline.
 */
namespace Belnotro.Protocol.Dtos;

public sealed record TextStyleSpec
{
    public string Category { get; init; } = "";
    public string? Color { get; init; }
    public string? CellColor { get; init; }
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public bool? Underline { get; init; }
    public int? Size { get; init; }
    public string? Font { get; init; }
}
