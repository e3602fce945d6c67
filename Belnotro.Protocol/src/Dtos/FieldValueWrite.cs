namespace Belnotro.Protocol.Dtos;

/// <summary>A text column's value; the column is picked by <see cref="Index"/>. See also
/// <see cref="FlagFieldValue"/>, <see cref="NumberFieldValue"/>, <see cref="CostFieldValue"/>,
/// <see cref="DurationFieldValue"/> and <see cref="DateFieldValue"/>.</summary>
public sealed record TextFieldValue
{
    /// <summary>
    /// An omitted Index reads as 0, the same as an explicit 0.
    /// </summary>
    public int Index { get; init; }
    /// <summary>
    /// Defaults to empty rather than null when the JSON leaves the value out.
    /// </summary>
    public string Value { get; init; } = "";
}

/// <summary>A flag column's value; see <see cref="TextFieldValue"/>.</summary>
public sealed record FlagFieldValue
{
    public int Index { get; init; }
    public bool Value { get; init; }
}

/// <summary>A number column's value; see <see cref="TextFieldValue"/>.</summary>
public sealed record NumberFieldValue
{
    public int Index { get; init; }
    public double Value { get; init; }
}

/// <summary>A cost column's value; see <see cref="TextFieldValue"/>.</summary>
public sealed record CostFieldValue
{
    public int Index { get; init; }
    public double Value { get; init; }
}

/// <summary>A duration column's value as a whole number; see <see cref="TextFieldValue"/>.</summary>
public sealed record DurationFieldValue
{
    public int Index { get; init; }
    /// <summary>
    /// Whole numbers only: a fractional JSON number such as 1.5 fails to deserialize.
    /// </summary>
    public int Value { get; init; }
}

/// <summary>A date column's value; see <see cref="TextFieldValue"/>.</summary>
public sealed record DateFieldValue
{
    public int Index { get; init; }
    /// <summary>
    /// An omitted value reads as DateTime.MinValue.
    /// </summary>
    public DateTime Value { get; init; }
}
