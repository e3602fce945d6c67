using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// fs/* payloads. The webview's RPC contract carries fileId -- an
// identity it assigns to the open buffer -- alongside file paths.
// These records are the host's view of that contract: the data the
// webview hands it plus the data it hands back in a reply.

/// <summary>
/// <c>fs/link</c> request: tell the host a webview buffer is now
/// editing a specific file.
/// </summary>
/// <param name="FullName">The file's absolute path as Belnotro opened
/// it.</param>
public sealed record FileLinkPayload
{
    /// <summary>The file's absolute path as Belnotro opened it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FullName { get; init; }
}

/// <summary>
/// <c>fs/link</c> success result: the fileId the buffer was linked
/// under, and whether it was already linked.
/// </summary>
public sealed record FileLinkResult
{
    /// <summary>The fileId the buffer was linked under.</summary>
    public string FileId { get; init; } = "";

    /// <summary>
    /// True when the file was already linked.
    /// </summary>
    public bool AlreadyLinked { get; init; }
}

/// <summary>
/// <c>fs/list</c> request: asks what files Belnotro already has open.
/// </summary>
public sealed record FilesListPayload;

/// <summary>
/// One open file as <c>fs/list</c> reports it.
/// </summary>
public sealed record OpenFileInfo
{
    /// <summary>The task's project name.</summary>
    public string ProjectName { get; init; } = "";

    /// <summary>The file's absolute path.</summary>
    public string? FullName { get; init; }

    /// <summary>The project's task count as Belnotro last saw it.</summary>
    public int? TaskCount { get; init; }

    /// <summary>The fileId currently linked, or null.</summary>
    public string? FileId { get; init; }

    /// <summary>The file's modification fingerprint.</summary>
    public string? Fingerprint { get; init; }

    /// <summary>Currently open with unsaved edits.</summary>
    public bool Active { get; init; }

    /// <summary>When Belnotro last copied the file's version into history.</summary>
    public System.DateTimeOffset? LastCopyAt { get; init; }

    /// <summary>Why the copy is read-only, or null on normal rows.</summary>
    public string? ReadOnlyReason { get; init; }

    /// <summary>True when the project has processing issues.</summary>
    public bool ReadOnlyIssue { get; init; }
}

/// <summary>
/// <c>fs/list</c> success result.
/// </summary>
public sealed record FilesListResult
{
    /// <summary>
    /// Every file the host reports as open.
    /// </summary>
    public IReadOnlyList<OpenFileInfo> Files { get; init; } =
        System.Array.Empty<OpenFileInfo>();
}

/// <summary>
/// <c>fs/save</c> request. Carries no fields.
/// </summary>
public sealed record FileSavePayload;

/// <summary>
/// <c>fs/save</c> success result: the file's full path.
/// </summary>
public sealed record FileSaveResult
{
    /// <summary>The file's full path.</summary>
    public string FullPath { get; init; } = "";
}

/// <summary>
/// <c>fs/backup</c> request: lay down a recovery point before
/// anything that would destroy user work.
/// </summary>
/// <param name="Kind">What's being backed up, e.g. "buffer" or
/// "file".</param>
/// <param name="Reason">Which gesture triggered it.</param>
/// <param name="Gesture">The number of the turn that asked, when
/// there is one.</param>
public sealed record FileBackupPayload
{
    /// <summary>"buffer" or "file".</summary>
    public string Kind { get; init; }

    /// <summary>The gesture that triggered the backup.</summary>
    public string? Reason { get; init; }

    /// <summary>The gesture number for the turn that asked.</summary>
    public int? Gesture { get; init; }
}

/// <summary>
/// <c>fs/backup</c> success result.
/// </summary>
/// <param name="Kind">Echo of the request's kind.</param>
/// <param name="Path">Where the record landed, relative to the
/// backup directory.</param>
/// <param name="Bytes">The record's uncompressed size.</param>
/// <param name="Skipped">True when the snapshot coalesced to an
/// existing backup.</param>
/// <param name="Why">Short status string when a backup was
/// declined.</param>
/// <param name="FreeBytes">Free space on the device holding the
/// backup directory, post-write.</param>
/// <param name="Kept">How many backups survive after pruning.</param>
/// <param name="Warnings">Anomalies the host noticed against the
/// new snapshot.</param>
public sealed record FileBackupResult
{
    /// <summary>The record kind.</summary>
    public string Kind { get; init; } = "";

    /// <summary>The record's relative path within the backup dir.</summary>
    public string Path { get; init; } = "";

    /// <summary>Uncompressed size of the record's files.</summary>
    public long Bytes { get; init; }

    /// <summary>Whether the snapshot coalesced to an existing record.</summary>
    public bool Skipped { get; init; }

    /// <summary>Skip reason, when one applies.</summary>
    public string? Why { get; init; }

    /// <summary>Free bytes on the backup dir's device, post-write.</summary>
    public long FreeBytes { get; init; }

    /// <summary>Backups under this subject's prefix after pruning.</summary>
    public int Kept { get; init; }

    /// <summary>Take-time anomalies; omitted when none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>
/// <c>fs/backups</c> request. No fields.
/// </summary>
public sealed record FileBackupsPayload;
