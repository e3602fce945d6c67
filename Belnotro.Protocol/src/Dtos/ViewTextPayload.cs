/*
 * Bundles row-targeted Items and category-based Styles; either list may be null.
 */
using System.Collections.Generic;

namespace Belnotro.Protocol.Dtos;

public sealed record ViewTextPayload
{
    public IReadOnlyList<TextRowsSpec>? Items { get; init; }
    public IReadOnlyList<TextStyleSpec>? Styles { get; init; }
}
