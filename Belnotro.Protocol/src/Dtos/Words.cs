using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Words and display names of the earning methods.</summary>
public static class EarningMethods
{
    /// <summary>
    /// Accepted words, for help text. Parse also takes synonyms such as "units" or "effort",
    /// ignoring case and surrounding spaces. An unknown word parses to null, so Of falls back to
    /// the project default and Default falls back to Percent. Word and Name render any unlisted
    /// enum value as the percent method.
    /// </summary>
    public const string Words = "duration, work, physical, loe, 0/100 or 50/50";
    /// <summary>
    /// Same list without loe, because CanBeDefault rejects level of effort as a project default.
    /// </summary>
    public const string DefaultWords = "duration, work, physical, 0/100 or 50/50";

    /// <summary>The task's earning method; a missing or unknown word falls back to the project's default method.</summary>
    public static EarningMethod Of(TaskDto t, ProjectOptions options) =>
        Parse(t.EarningMethod) ?? Default(options);

    /// <summary>The project's default earning method.</summary>
    public static EarningMethod Default(ProjectOptions? options) =>
        Parse(options?.EarningMethod) ?? EarningMethod.Percent;

    /// <summary>Level of effort cannot be a default method.</summary>
    public static bool CanBeDefault(EarningMethod m) => m != EarningMethod.LevelOfEffort;

    /// <summary>Reads a method word, case-insensitively; null when the word is unknown.</summary>
    public static EarningMethod? Parse(string? word) => word?.Trim().ToLowerInvariant() switch
    {
        "percent" or "%" or "% complete" or "duration %" or "duration" => EarningMethod.Percent,
        "units %" or "work" or "work %" or "units" => EarningMethod.Work,
        "physical %" or "physical" => EarningMethod.Physical,
        "effort" or "loe" or "level of effort" => EarningMethod.LevelOfEffort,
        "0/100" => EarningMethod.ZeroHundred,
        "50/50" => EarningMethod.FiftyFifty,
        _ => null,
    };

    /// <summary>The word written for a method.</summary>
    public static string Word(EarningMethod m) => m switch
    {
        EarningMethod.Work => "work",
        EarningMethod.Physical => "physical",
        EarningMethod.LevelOfEffort => "loe",
        EarningMethod.ZeroHundred => "0/100",
        EarningMethod.FiftyFifty => "50/50",
        _ => "percent",
    };

    /// <summary>The display name of a method.</summary>
    public static string Name(EarningMethod m) => m switch
    {
        EarningMethod.Work => "Work %",
        EarningMethod.Physical => "Physical %",
        EarningMethod.LevelOfEffort => "Level of effort",
        EarningMethod.ZeroHundred => "0/100",
        EarningMethod.FiftyFifty => "50/50",
        _ => "Duration %",
    };

    /// <summary>The word to store for a method, or null when it equals the default.</summary>
    public static string? Field(EarningMethod m, EarningMethod byDefault) =>
        m != byDefault ? Word(m) : null;
}

/// <summary>Rename the title of a custom column, given by <see cref="Field"/>.</summary>
public sealed record FieldsRenamePayload : IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    /// <summary>
    /// Defaults to "task" when the JSON leaves it out.
    /// </summary>
    public string Entity { get; init; } = "task";
    public string Field { get; init; } = "";
    /// <summary>The new title</summary>
    public string Title { get; init; } = "";
    /// <summary>
    /// Nullable so an omitted value stays distinct from an explicit false.
    /// </summary>
    public bool? OverwriteExisting { get; init; }
}

/// <summary>The column and its new title after a rename.</summary>
public sealed record FieldsRenameResult
{
    public string Field { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>The title it had before; left out of the JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviousTitle { get; init; }
}
