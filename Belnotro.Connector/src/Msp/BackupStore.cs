namespace Belnotro.Connector.Msp;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

/// <summary>
/// File backups. Two tiers per file, kept out of the project folder:
///
///   • **working (pre-change)**: a copy of the on-disk file taken right before EVERY save, under the
///     edit-gesture lock — inside the gesture that copy is the file as of the base revision, so restoring
///     it undoes exactly that gesture (the `belnotro edit undo` companion). Two kept; the drone's safety net.
///   • **hourly + day**: copies of whatever is on disk on the operator's behalf (`backup now`) — one per
///     CALENDAR hour (two kept) and one per DAY (a new day's copy replaces the previous one).
///
/// All backups live in <c>%LOCALAPPDATA%\BelnotroConnector\backups\&lt;name&gt;-&lt;hash&gt;</c> (the hash keeps two
/// same-named files from colliding), one folder per file with an <c>index.json</c> listing the copies.
/// Every write checks disk space — if the copy (plus a margin) wouldn't fit, the backup is SKIPPED and the
/// operator told, rather than failing in the middle.
/// </summary>
internal static class BackupStore
{
    /// <summary>Pre-change (working) copies kept per file — one that undoes the last gesture plus one older.</summary>
    public const int WorkingKept = 2;

    /// <summary>Calendar-hour copies kept per file.</summary>
    public const int HourlyKept = 2;

    /// <summary>Headroom above the copy's own size that must be free (the copy, a position re-write, margin).</summary>
    private const long MarginBytes = 200 * 1024 * 1024;

    /// <summary>Below this free space a copy is still made, but the caller is warned the drive is nearly full.</summary>
    private const long LowSpaceBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Where all file backups live (per Windows user profile; the daemon runs per user).</summary>
    public static string Root => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "BelnotroConnector", "backups");

    /// <summary>The folder a file's backups live in: the file name plus a short hash of its full path.</summary>
    public static string FolderFor(string fullName)
    {
        // Lower-casing before hashing makes paths that differ only in letter case share one
        // folder. Changing the hash input or its length orphans every existing backup folder.
        // Example: "C:\Plans\A.mpp" and "c:\plans\a.mpp" give the same 8 hex characters.
        var hash = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullName.ToLowerInvariant())))[..8].ToLowerInvariant();
        var name = System.IO.Path.GetFileNameWithoutExtension(fullName);
        foreach (var bad in System.IO.Path.GetInvalidFileNameChars())
        {
            // Replacing invalid characters keeps the folder name valid on Windows. Uniqueness
            // still comes from the hash, not the name.
            name = name.Replace(bad, '_');
        }

        return System.IO.Path.Combine(Root, name + "-" + hash);
    }

    /// <summary>
    /// Copy the file on the operator's behalf, ONCE PER DAY (idempotent): if there's already a copy dated
    /// today (calendar), do nothing and say so; otherwise make one and drop the previous copy(ies) — a file
    /// never accumulates more than a single + the standard tier. Disk-checked; a skip is an explanation.
    /// </summary>
    public static FileBackupResult EnsureDayCopy(string fullName, Action<string>? log)
    {
        // "The latest state" of a never-saved file is in no file yet — refuse cleanly rather than letting
        // File.Copy throw a raw exception on a path that doesn't exist.
        if (MspSession.IsNeverSaved(fullName))
        {
            return Skipped("day", "the file has never been saved");
        }

        var folder = FolderFor(fullName);
        var entries = Load(folder);
        var today = System.DateTimeOffset.Now.Date;
        // At is compared by its local calendar date, so a copy taken just before midnight does not
        // count for the next day.
        if (entries.Any(e => e.Kind == "day" && e.At.LocalDateTime.Date == today))
        {
            return new FileBackupResult { Kind = "day", Skipped = true, Why = "today's copy exists", Kept = entries.Count(e => e.Kind == "day") };
        }

        var needed = new FileInfo(fullName).Length;
        var (fits, free, warnings) = Space(folder, needed);
        if (!fits)
        {
            return Skipped("day", warnings.Count > 0 ? warnings[0] : "not enough disk space", free);
        }

        System.IO.Directory.CreateDirectory(folder);
        var copy = System.IO.Path.Combine(folder,
            $"{System.IO.Path.GetFileNameWithoutExtension(fullName)}.day-{today:yyyyMMdd}{System.IO.Path.GetExtension(fullName)}");
        // Overwrite covers a copy file with today's name that the index no longer lists.
        System.IO.File.Copy(fullName, copy, overwrite: true);
        var bytes = new FileInfo(copy).Length;

        // a new day's copy replaces the previous one — one backup of the day.
        foreach (var old in entries.Where(e => e.Kind == "day").ToList())
        {
            TryDelete(old.Path);
            entries.Remove(old);
        }

        entries.Add(new Entry(copy, "day", System.DateTimeOffset.Now, bytes, null, "start of day", fullName, System.IO.File.GetLastWriteTimeUtc(fullName)));
        Save(folder, entries);
        log?.Invoke($"backup: start-of-day copy of \"{fullName}\" → {copy} ({bytes / 1024} KB).");
        return new FileBackupResult { Kind = "day", Path = copy, Bytes = bytes, FreeBytes = free, Kept = 1, Warnings = warnings.Count > 0 ? warnings : null };
    }

    /// <summary>
    /// The background tick: a copy of the file on the operator's behalf, ONCE PER CALENDAR HOUR — if this
    /// file already has a copy dated in the current hour, do nothing; otherwise make one and drop the
    /// older copies beyond the kept count. 09:52 and 09:55 are the same copy, 10:01 is the next one.
    /// </summary>
    public static FileBackupResult EnsureHourlyCopy(string fullName, int? gesture, Action<string>? log)
    {
        if (MspSession.IsNeverSaved(fullName))
        {
            return Skipped("hourly", "the file has never been saved");
        }

        var folder = FolderFor(fullName);
        var entries = Load(folder);
        var hour = System.DateTimeOffset.Now;
        // This is the start of the current hour in the current offset. The comparison below is
        // between instants. Example: at 09:52 wall is 09:00, so a copy at 09:05 skips; at 10:01
        // wall is 10:00, so a new copy is made.
        var wall = new System.DateTimeOffset(hour.Year, hour.Month, hour.Day, hour.Hour, 0, 0, hour.Offset); // the calendar hour, in THIS file's offset (survives restart)
        var last = entries.Where(e => e.Kind == "hourly").OrderByDescending(e => e.At).FirstOrDefault();
        if (last is not null && last.At >= wall)
        {
            return new FileBackupResult { Kind = "hourly", Skipped = true, Why = "this hour's copy exists", Kept = entries.Count(e => e.Kind == "hourly") };
        }

        // STATE, not clock: only the SAVED state is worth keeping — same file time as the last copy
        // ⇒ no new copy.
        var onDisk = System.IO.File.GetLastWriteTimeUtc(fullName);
        // This applies only when the newest hourly entry recorded a write time. Entries from older
        // index files have null here, so they never suppress a copy.
        if (last?.SourceWrittenUtc is { } sourceWritten && sourceWritten == onDisk)
        {
            return new FileBackupResult { Kind = "hourly", Skipped = true, Why = $"the file has not been saved since the last copy ({last.At.LocalDateTime:HH:mm}) — the copies are of the last save", Kept = entries.Count(e => e.Kind == "hourly") };
        }

        var needed = new FileInfo(fullName).Length;
        var (fits, free, warnings) = Space(folder, needed);
        if (!fits)
        {
            return Skipped("hourly", warnings.Count > 0 ? warnings[0] : "not enough disk space", free);
        }

        System.IO.Directory.CreateDirectory(folder);
        var copy = System.IO.Path.Combine(folder,
            $"{System.IO.Path.GetFileNameWithoutExtension(fullName)}.hourly-{hour:yyyyMMdd-HHmm}{System.IO.Path.GetExtension(fullName)}");
        System.IO.File.Copy(fullName, copy, overwrite: true);
        var bytes = new FileInfo(copy).Length;

        entries.Add(new Entry(copy, "hourly", hour, bytes, gesture, "hourly", fullName, onDisk));
        // The new entry is added before pruning, so the HourlyKept newest copies include the one
        // just made.
        foreach (var old in entries.Where(e => e.Kind == "hourly").OrderByDescending(e => e.At).Skip(HourlyKept).ToList())
        {
            TryDelete(old.Path);
            entries.Remove(old);
        }

        Save(folder, entries);
        log?.Invoke($"backup: hourly copy of \"{fullName}\" → {copy} ({bytes / 1024} KB).");
        // Kept never reports more than the configured count.
        return new FileBackupResult { Kind = "hourly", Path = copy, Bytes = bytes, FreeBytes = free, Kept = System.Math.Min(HourlyKept, entries.Count(e => e.Kind == "hourly")), Warnings = warnings.Count > 0 ? warnings : null };
    }

    /// <summary>
    /// Save → copy → register, in the gesture's own lock. The copy IS the base revision of the gesture
    /// about to start (base == current disk state — the protocol always reads before it writes).
    /// </summary>
    public static FileBackupResult TakeWorkingCopy(Application app, Project project, int? gesture, string reason, Action<string>? log)
    {
        var fullName = ProjectDataReader.SafeText(() => project.FullName) ?? "";
        if (MspSession.IsNeverSaved(fullName))
        {
            // Unlike the other tiers, a never-saved file here is an error that refuses the
            // gesture, not a skipped result.
            throw new VerbException("refused", "the file has never been saved - a backup needs a file on disk; save it in MS Project first.");
        }

        var folder = FolderFor(fullName);
        // If the file is missing, needed is 0, and only the margin is checked.
        var needed = System.IO.File.Exists(fullName) ? new FileInfo(fullName).Length : 0L;
        var (fits, free, warnings) = Space(folder, needed);
        if (!fits)
        {
            return Skipped("working", warnings.Count > 0 ? warnings[0] : "not enough disk space", free);
        }

        // The space check above used the size before this save, so the margin has to absorb any
        // growth. Checking first means a skipped backup also skips the save.
        app.FileSave();
        System.IO.Directory.CreateDirectory(folder);
        var when = System.DateTimeOffset.Now;
        var copy = System.IO.Path.Combine(folder,
            $"{System.IO.Path.GetFileNameWithoutExtension(fullName)}.working-{when:yyyyMMdd-HHmmss}{(gesture is int gid ? $"-g{gid}" : "")}{System.IO.Path.GetExtension(fullName)}");
        System.IO.File.Copy(fullName, copy, overwrite: true);
        var bytes = new FileInfo(copy).Length;

        // The index is loaded after the copy exists, and pruning then keeps the WorkingKept newest
        // including this one.
        var entries = Load(folder);
        entries.Add(new Entry(copy, "working", when, bytes, gesture, reason, fullName));
        foreach (var old in entries.Where(e => e.Kind == "working").OrderByDescending(e => e.At).Skip(WorkingKept).ToList())
        {
            TryDelete(old.Path);
            entries.Remove(old);
        }

        Save(folder, entries);
        log?.Invoke($"backup: working copy of \"{fullName}\" → {copy} ({bytes / 1024} KB){(gesture is int g ? $" before g{g}" : "")}.");
        return new FileBackupResult { Kind = "working", Path = copy, Bytes = bytes, FreeBytes = free, Kept = System.Math.Min(WorkingKept, entries.Count(e => e.Kind == "working")), Warnings = warnings.Count > 0 ? warnings : null };
    }

    /// <summary>
    /// Save the OTHER file too: restore's kernel REPLACES a file, and a replaced file's
    /// copies are not reachable by name any more — so the file as it stood BEFORE the replacement is
    /// kept explicitly ("replaced" copy). The caller saves the open project first (so no edits get lost)
    /// and takes the working copy under the gesture lock; this is the one more copy.
    /// </summary>
    public static (string? Path, string? Skipped) TakeReplacedCopy(Application app, string fullName, string? restoring, Action<string>? log)
    {
        var folder = FolderFor(fullName);
        var needed = System.IO.File.Exists(fullName) ? new FileInfo(fullName).Length : 0L;
        var (fits, _, warnings) = Space(folder, needed);
        if (!fits)
        {
            return (null, warnings.Count > 0 ? warnings[0] : "not enough disk space");
        }

        app.FileSave();
        System.IO.Directory.CreateDirectory(folder);
        var when = System.DateTimeOffset.Now;
        var copy = System.IO.Path.Combine(folder,
            $"{System.IO.Path.GetFileNameWithoutExtension(fullName)}.replaced-{when:yyyyMMdd-HHmmss}{System.IO.Path.GetExtension(fullName)}");
        System.IO.File.Copy(fullName, copy, overwrite: true);

        var entries = Load(folder);
        // keep the most recent replaced copy only (a replacement is rare; one on hand suffices).
        foreach (var old in entries.Where(e => e.Kind == "replaced" && !string.Equals(e.Path, restoring, System.StringComparison.OrdinalIgnoreCase)).ToList())
        {
            TryDelete(old.Path);
            entries.Remove(old);
        }

        // This is added after pruning, so the new copy always survives, and the only other
        // replaced copy left is the one named by restoring.
        entries.Add(new Entry(copy, "replaced", when, new FileInfo(copy).Length, null, "the file as it stood before a restore", fullName));
        Save(folder, entries);
        log?.Invoke($"backup: kept \"{fullName}\" as it stood before a restore → {copy}.");
        return (copy, null);
    }

    /// <summary>The file's backup copies (newest first) and the disk's free space — for the operator.</summary>
    public static FileBackupsResult List(string fullName)
    {
        var folder = FolderFor(fullName);
        var entries = Load(folder);
        // needBytes 0 is used only to read the free-space figure, and the fit result is ignored.
        var (_, free, _) = Space(folder, 0);
        return new FileBackupsResult
        {
            Folder = folder,
            FreeBytes = free,
            Backups = entries.OrderByDescending(e => e.At).Select(e => new FileBackupInfo { Path = e.Path, Kind = e.Kind, At = e.At, Bytes = e.Bytes, Gesture = e.Gesture, Reason = e.Reason }).ToList(),
        };
    }

    /// <summary>
    /// The newest backup copy of this file (any kind, this user), or <see langword="null"/> when it has
    /// none — the connector-client badge (раздел I) reads this: «BelnoTro: backup HH:mm» / «not backed up
    /// today» is видимая защита, and the menu's «open backup folder» is how a ТС finds the file.
    /// </summary>
    public static System.DateTimeOffset? LatestAt(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return null;
        }

        try
        {
            // Max over an empty sequence of nullable values is null, so a file with no copies
            // yields null without throwing.
            return Load(FolderFor(fullName)).Select(e => (System.DateTimeOffset?)e.At).Max();
        }
        catch
        {
            // Any failure, such as an unusable path in FolderFor, reads as "no backup".
            return null;
        }
    }
    /// <summary>Does this user have a (current) backup copy of the file — `belnotro restore`'s "unknown source backup" check (no foreign file's backups).</summary>
    public static bool Knows(string fullName, string backupPath)
        => Load(FolderFor(fullName)).Any(e => string.Equals(e.Path, backupPath, System.StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(e.Path));

    /// <summary>Free bytes on the backup's drive, and whether a backup needing <paramref name="needBytes"/> (plus margins, and twice it for a rename-then-copy replace) fits.</summary>
    public static (bool Fits, long Free, List<string> Warnings) Space(string folder, long needBytes)
    {
        var warnings = new List<string>();
        try
        {
            // For a UNC path the root is the share, which DriveInfo may reject; that falls to the
            // catch below.
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(folder)) ?? folder;
            var drive = new DriveInfo(root);
            var free = drive.AvailableFreeSpace;
            // The copy is counted twice, plus the margin. Example: a 50 MB file needs 50*2 + 200 =
            // 300 MB free, or the backup is skipped.
            var needed = needBytes * 2 + MarginBytes;
            if (free < needed)
            {
                warnings.Add($"not enough disk space on {root} for a backup copy ({free / (1024 * 1024)} MB free, about {needed / (1024 * 1024)} MB needed) — free some space; the file itself is unaffected");
                return (false, free, warnings);
            }

            // The warning threshold is the larger of 2 GB and ten times the requirement. Example:
            // a 50 MB file needs 300 MB, so the threshold is 3000 MB and a drive with 2.5 GB free
            // still warns.
            var safe = System.Math.Max(LowSpaceBytes, needed * 10);
            if (free < safe)
            {
                warnings.Add($"the drive {root} is nearly full ({free / (1024 * 1024 * 1024)} GB free) — backups will stop when it is; free some space");
            }

            return (true, free, warnings);
        }
        catch (System.Exception ex)
        {
            warnings.Add("could not check disk space (" + ex.Message + "); the copy was attempted anyway");
            // Free is reported as 0 here, so a FreeBytes of 0 can mean "unknown" rather than
            // "full". For example, a root DriveInfo rejects lands here.
            return (true, 0, warnings); // an unreadable drive probe shouldn't block a copy that may well succeed
        }
    }

    /// <summary>
    /// Free defaults to 0 when no space check was made.
    /// </summary>
    private static FileBackupResult Skipped(string kind, string why, long free = 0)
        => new() { Kind = kind, Skipped = true, Why = why, FreeBytes = free };

    private static string IndexPath(string folder) => System.IO.Path.Combine(folder, "index.json");

    private static List<Entry> Load(string folder)
    {
        try
        {
            var path = IndexPath(folder);
            if (!System.IO.File.Exists(path))
            {
                return new List<Entry>();
            }

            // A literal "null" index deserializes to null and becomes an empty list. Dropped
            // entries leave index.json only on the next Save.
            return (JsonSerializer.Deserialize<List<Entry>>(System.IO.File.ReadAllText(path)) ?? new List<Entry>())
                .Where(e => System.IO.File.Exists(e.Path)) // drop entries whose copy vanished (cleanup, manual)
                .ToList();
        }
        catch
        {
            // The next Save rewrites index.json from this empty list, so copies still on disk are
            // no longer listed.
            return new List<Entry>(); // a corrupt index must never take a backup (or a save) down
        }
    }
    // older index files may lack Source / SourceWrittenUtc — they load with those fields null.
    private sealed record Entry(string Path, string Kind, System.DateTimeOffset At, long Bytes, int? Gesture, string Reason,
        /// <summary>The full path of the open file this copy was taken of (G15) — the anchor for `restore`: a backup of a file other than the one asked for is refused.</summary>
        string? Source,
        /// <summary>The source file's LastWriteTimeUtc at the moment of the copy (G17) — an hourly copy is skipped while the file on disk still has this time.</summary>
        System.DateTime? SourceWrittenUtc = null);

    private static void Save(string folder, List<Entry> entries)
    {
        System.IO.Directory.CreateDirectory(folder);
        // The whole index is rewritten each time; this is the only place entries are persisted.
        System.IO.File.WriteAllText(IndexPath(folder), JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch
        {
            // an un-deletable old copy costs a little disk, not a failed backup
        }
    }

}
