using System;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp;

/// <summary>A project as MSP has it RIGHT NOW.</summary>
public sealed record ProjectSnapshot
{
    public string? ProjectName { get; init; }          // MSP's Project.Name — the "current project"
    public string? FullName { get; init; }             // MSP's Project.FullName — the file path
    /// <summary>
    /// Null when the count isn't known; ToString shows it as "?".
    /// </summary>
    public int?    TaskCount { get; init; }            // a cheap liveness fingerprint: did the WRONG project come up?
    /// <summary>The project's file id. Null when it can't be read → such a file is UNLINKED, never assumed.</summary>
    public string? FileId { get; init; }
    /// <summary>The Belnotro fingerprint of the open project.</summary>
    public string? Fingerprint { get; init; }
    /// <summary>True when <see cref="FullName"/> is the active file.</summary>
    public bool    Active { get; init; }
    /// <summary>Non-null when the open project can't be edited, naming why.</summary>
    public string? ReadOnlyReason { get; init; }
    public bool    ReadOnlyIssue { get; init; }
    /// <summary>
    /// An empty name counts as no project, the same as null. ToOpenFileInfo treats FullName as
    /// non-null, so callers check this first.
    /// </summary>
    public bool    HasProject => !string.IsNullOrEmpty(ProjectName);

    /// <summary>Pair this snapshot with the backup store's latest copy time for the same file.</summary>
    public OpenFileInfo ToOpenFileInfo() => new()
    {
        LastCopyAt  = BackupStore.LatestAt(FullName),     // nullable doubles as "no such file"
        ProjectName = ProjectName ?? "",
        FullName    = FullName!,                           // callers guard on HasProject
        TaskCount   = TaskCount,
        FileId      = FileId,
        Fingerprint = Fingerprint,
        Active      = Active,
        ReadOnlyReason = ReadOnlyReason,
        ReadOnlyIssue  = ReadOnlyIssue,
    };

    /// <summary>Snapshot rendered for the operator's console.</summary>
    public override string ToString()
        => HasProject
            ? $"{ProjectName} ({TaskCount?.ToString() ?? "?"} tasks, "
                + $"{(FileId is null ? "UNLINKED" : "id " + FileId[..Math.Min(8, FileId.Length)] + "…")}"
                + (ReadOnlyReason is null ? ")" : $", cannot edit: {ReadOnlyReason})")
            : "(no project open)";
}
