/*
 * Record naming a keyed factor by kind; Kinds gathers the three kind constants in declaration
 * order.
 */
namespace Belnotro.Protocol.Dtos;

public sealed record RangeFactor(string Key, string Kind, string Name) {
    public const string Risk = "risk";
    public const string Range = "range";
    public const string Profile = "profile";

    public static readonly string[] Kinds = [Risk, Range, Profile];
}
