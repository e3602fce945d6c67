namespace Belnotro.Protocol.Dtos;

/// <summary>Where a field sits in the external-sync layer.
///
/// <para>The same shape serves two meanings on a field descriptor: its Source is where the
/// field lives, its Origin is where the field came from.</para>
///
/// <para><b>Kind names the provider, not the format,</b> and is an open set carried as a
/// string.</para>
/// </summary>
public sealed record FieldSource
{
    /// <summary>Provider identity, e.g. <c>"belnotro"</c>, <c>"msp"</c>, <c>"p6-udf"</c>.</summary>
    public string Kind { get; init; } = "";

    /// <summary>The provider's own handle for the field. For MSP, the custom field slot —
    /// <c>"Flag1"</c>, <c>"Number19"</c>.</summary>
    public string Key { get; init; } = "";
}

/// <summary>Pure helpers over <see cref="FieldSource"/> on a <see cref="FieldDef"/>.</summary>
public static class FieldOrigins
{
    /// <summary>Normalises a field descriptor whose Source is a keyed <c>{belnotro}</c> one and
    /// which declares no Origin: the key moves into an <c>{msp}</c> Origin and the Source keeps
    /// only its kind. Idempotent — a descriptor that already declares an Origin, or has no
    /// keyed <c>{belnotro}</c> Source, is returned as-is.</summary>
    public static FieldDef Normalised(FieldDef f)
    {
        var src = f.Source;
        // The pattern also rejects a null Source and a Source with an empty Key. A set Origin
        // returns early, so the result of one call passes straight through a second call.
        if (src is not { Kind: "belnotro", Key.Length: > 0 } || f.Origin is not null)
            return f;
        // For example, Source {belnotro, "Text3"} with no Origin becomes Source {belnotro, ""}
        // plus Origin {msp, "Text3"}.
        return f with
        {
            Source = new FieldSource { Kind = "belnotro" },
            Origin = new FieldSource { Kind = "msp", Key = src.Key },
        };
    }

    /// <summary>A short, user-facing label for where a field came from: its Origin, or else a
    /// Source that is not <c>{belnotro}</c>.
    /// <c>null</c> when neither names a known provider.</summary>
    public static string? Describe(FieldDef f)
    {
        // Origin wins even over a non-belnotro Source. A belnotro Source never labels itself.
        var src = f.Origin ?? (f.Source is { Kind: not "belnotro" } ? f.Source : null);
        // The specific p6 kinds must stay above the StartsWith arm or they would all read "P6". An
        // msp kind with an empty Key matches no arm and yields null.
        return src?.Kind switch
        {
            "msp" when src.Key is { Length: > 0 } => $"MS Project {src.Key}",
            "p6-udf" => "P6 user field",
            "p6-code" => "P6 activity code",
            "p6-rcat" => "P6 resource code",
            "p6-pcat" => "P6 project code",
            "p6-wbs" => "P6 WBS",
            "p6-rsrc-type" => "P6 resource type",
            var k when k?.StartsWith("p6", StringComparison.Ordinal) == true => "P6",
            _ => null,
        };
    }
}
