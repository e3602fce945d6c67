/*
 * Text formatting for the rows named in Uids; each style field is nullable, so a payload can leave
 * it unset.
 */
using System;
using System.Collections.Generic;

namespace Belnotro.Protocol.Dtos;

public sealed record TextRowsSpec
{
    /// <summary>
    /// Defaults to an empty array, so it is not null when omitted.
    /// </summary>
    public IReadOnlyList<int> Uids { get; init; } = Array.Empty<int>();
    public bool? Reset { get; init; }
    public string? Color { get; init; }
    public string? CellColor { get; init; }
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public bool? Underline { get; init; }
    public int? Size { get; init; }
    public string? Font { get; init; }
    public bool? OnTimeline { get; init; }
}
