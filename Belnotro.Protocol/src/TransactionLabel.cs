namespace Belnotro.Protocol;

/// <summary>
/// The undo labels a verb's change carries, shared by the connector that writes them and the client that checks what
/// it wrote.
/// </summary>
public static class TransactionLabel
{
    /// <summary>
    /// The undo label a verb's change should carry: with the gesture's number when there is one.
    /// </summary>
    public static string For(int? gesture, string undoLabel) =>
        gesture is int g ? $"belnotro g{g}: {undoLabel.Trim()}" : "belnotro: " + undoLabel.Trim();

    /// <summary>The start of every label made for <paramref name="gesture"/>.</summary>
    public static string Prefix(int gesture) => $"belnotro g{gesture}:";

    /// <summary>Whether an undo entry's text is this change's own, ignoring case and surrounding spaces.</summary>
    public static bool Matches(string? top, string expect)
    {
        // No undo entry never matches.
        if (top is null)
            return false;
        var t = top.Trim();
        var e = expect.Trim();
        if (string.Equals(t, e, StringComparison.OrdinalIgnoreCase))
            return true;

        // A label that carries a gesture prefix matches any entry that starts with the same prefix.
        int tail = e.IndexOf(':');
        // Only gesture labels match by prefix, up to and including the first colon: "belnotro g7:
        // Move" matches "belnotro g7: Shift dates" but not "belnotro g70: Move". A label without a
        // gesture must match whole.
        return e.StartsWith("belnotro g", StringComparison.OrdinalIgnoreCase)
            && tail > 0
            && t.StartsWith(e[..(tail + 1)], StringComparison.OrdinalIgnoreCase);
    }
}
