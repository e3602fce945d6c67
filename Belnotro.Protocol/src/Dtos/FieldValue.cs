using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>One field's value on one entity, transported in its <b>native</b> type —
/// a date is a date, not invariant text.
///
/// <para>Exactly one value member is expected to be populated.</para></summary>
public sealed record FieldValue
{
	/// <summary>The declared field's id.</summary>
	public string Field { get; init; } = "";

	/// <summary>Text, enum and duration slots.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Text { get; init; }

	/// <summary>Number / currency slots.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public double? Number { get; init; }

	/// <summary>Date slots — kept native so instances keep their type.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public DateTime? Date { get; init; }

	/// <summary>Duration as minutes.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? Minutes { get; init; }

	/// <summary>Flag slots.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? Flag { get; init; }

	/// <summary>The value rendered as invariant text, whichever member is populated: a set
	/// date yields an ISO <c>yyyy-MM-dd</c> token, a set number its invariant-culture digits,
	/// a set flag <c>"yes"</c>/<c>"no"</c>; an empty string when nothing is set.</summary>
	public string AsText()
	{
		// Members are tried in this order, so if several are set, Text wins, then Number, Date,
		// Minutes and Flag. An empty Text still returns here and does not fall through.
		if (Text is not null) return Text;
		if (Number is { } d) return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
		// Time of day is dropped and Kind is ignored, with no time-zone conversion.
		if (Date is { } dt) return dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		// A bare integer with no unit, e.g. 90 minutes gives "90".
		if (Minutes is { } mi) return mi.ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (Flag is { } b) return b ? "yes" : "no";
		return "";
	}
}
