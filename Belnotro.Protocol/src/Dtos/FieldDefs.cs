using System.Linq;

namespace Belnotro.Protocol.Dtos;

/// <summary>Pure helpers over <see cref="FieldDef"/> — how a typed instance slot
/// or an MSP schema field becomes a declared field, and how an author-invented field is
/// named on the wire.
///
/// <para>No I/O, no state. The host supplies only the collision set.</para></summary>
public static class FieldDefs
{
	/// <summary>The slot family's declared type, from the slot's own prefix
	/// (<c>Text12</c> → <see cref="FieldType.Text"/>).
	/// Unknown families fall to <see cref="FieldType.Text"/>.</summary>
	public static FieldType TypeOfSlot(string slot)
	{
		// Only the leading letters count, so "Number19" gives "Number". The match is
		// case-sensitive, so "number19" or a slot starting with a digit falls to Text.
		var family = new string(slot.TakeWhile(char.IsLetter).ToArray());
		return family switch
		{
			"Number" => FieldType.Number,
			"Cost" => FieldType.Cost,
			"Date" or "Start" or "Finish" => FieldType.Date,
			"Duration" => FieldType.Duration,
			"Flag" => FieldType.Flag,
			_ => FieldType.Text,
		};
	}

	/// <summary>The id for an author-invented field — <c>belnotro:{entity}:{slug}</c>.
	/// The slug is deterministic from the name (<c>field</c> when nothing is left of it), and
	/// the set of taken ids decides the <c>-2</c>-style suffix.</summary>
	public static string OwnId(
		FieldEntity entity, string name, System.Collections.Generic.ICollection<string> taken)
	{
		// Every character that is not a letter or digit becomes '-', and only the ends are
		// trimmed. Inner runs stay, so "Cost / Unit" gives "cost---unit".
		var slug = new string(name.ToLowerInvariant()
			.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
		// A name with no letters or digits, such as "!!!", slugs to nothing and becomes "field".
		var id = "belnotro:" + entity.ToString().ToLowerInvariant() + ":" + (slug.Length > 0 ? slug : "field");
		var unique = id;
		// The first id stays bare and suffixes count up from 2 until one is free. If "…:foo" and
		// "…:foo-2" are taken, the result is "…:foo-3". Nothing is added to taken here, so the
		// caller must record the result, or two calls can return the same id.
		for (var n = 2; taken.Contains(unique); n++) unique = $"{id}-{n}";
		return unique;
	}

	/// <summary>The stable id of an MSP slot field: <c>msp:{entity}:{slot}</c>.</summary>
	public static string MspId(FieldEntity entity, string slot) => $"msp:{entity.ToString().ToLowerInvariant()}:{slot}";

	/// <summary>A declared field for an MSP slot, with an <c>{msp}</c> Source keyed on the slot.
	/// The title falls back to the slot when absent.</summary>
	public static FieldDef FromSlot(
		FieldEntity entity, string slot, string title,
		System.Collections.Generic.IReadOnlyList<CodeValue>? values = null) => new()
	{
		Id = MspId(entity, slot),
		Name = title ?? slot,
		Entity = entity,
		Type = TypeOfSlot(slot),
		// A field with code values, or an OutlineCode slot, is categorical.
		Categorical = values is not null || slot.StartsWith("OutlineCode", System.StringComparison.OrdinalIgnoreCase),
		Values = values,
		Source = new FieldSource { Kind = "msp", Key = slot },
	};
}
