using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

internal static class WriteSupport
{
    public const string NotFound = "not-found";
    public const string ComError = "com-error";

    // Receives progress for the running verb; null when nothing listens.
    public static Action<Belnotro.Protocol.VerbProgress>? Progress { get; set; }

    // Phase progress for the running verb: "<done> of <total> · <noun>".
    // No-op when no verb is running.
    public static void Report(int done, int total, string text)
    {
        // A throwing listener is swallowed here, so progress reporting can never fail the write it
        // describes.
        try
        {
            Progress?.Invoke(new Belnotro.Protocol.VerbProgress { Done = done, Total = total, Text = text });
        }
        catch
        {
        }
    }

    // The outline index of one open file, when installed. Null - and for any
    // other file - callers fall through to the per-verb scans.
    public static OutlineIndex? Outline { get; set; }

    // The index, but only for the file it was built for; any other file gets
    // the plain scans rather than another file's positions.
    private static OutlineIndex? OutlineFor(MspSession session)
    {
        var outline = Outline;
        return outline != null && outline.Owns(session.ScopedFileId) ? outline : null;
    }

    /// <summary>
    /// Finds a task's row (its ID) and outline level by uid. Returns false, with both set to 0,
    /// when the uid resolves to nothing or reading fails. Errors that ComErrors.IsServerGone
    /// matches are rethrown instead of being reported as a miss.
    /// </summary>
    public static bool TryLocate(
        MspSession session,
        Microsoft.Office.Interop.MSProject.Project project,
        int uid,
        out int row,
        out int level
    )
    {
        var outline = OutlineFor(session);
        if (outline != null)
        {
            return outline.TryLocate(project, uid, out row, out level);
        }

        row = 0;
        level = 0;
        var task = TryTask(project, uid);
        if (task == null)
        {
            return false;
        }

        try
        {
            row = task.ID;
            level = task.OutlineLevel;
            return true;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    // The last row of a subtree, from the file's outline index when there is
    // one. Falls back to the per-row scan otherwise.
    public static int LastSubtreeRow(
        MspSession session,
        Microsoft.Office.Interop.MSProject.Project project,
        int parentId,
        int parentLevel
    )
    {
        var outline = OutlineFor(session);
        return outline == null
            ? LastSubtreeRow(project, parentId, parentLevel)
            : outline.LastSubtreeRow(project, parentId, parentLevel);
    }

    /// <summary>
    /// Keeps the file's index in step after an insert. With no index for this session's file there
    /// is nothing to update.
    /// </summary>
    public static void Inserted(MspSession session, int row, int uid, int level)
    {
        OutlineFor(session)?.Inserted(row, uid, level);
    }

    // By uid, never by outline path: "may be relabeled any time".
    public static Microsoft.Office.Interop.MSProject.Task? TryTask(
        Microsoft.Office.Interop.MSProject.Project project,
        int uid
    )
    {
        try
        {
            return project.Tasks[uid];
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch
        {
            // Any other failure reads as an absent task.
            return null;
        }
    }

    // Same rule for resources: by uid.
    public static Microsoft.Office.Interop.MSProject.Resource? TryResource(
        Microsoft.Office.Interop.MSProject.Project project,
        int uid
    )
    {
        try
        {
            return project.Resources[uid];
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    public static ItemError NotFoundError(int uid, string what) =>
        new() { Uid = uid, Code = NotFound, Message = $"{what} not found: uid {uid}" };

    // Optimistic check: an empty expectation is vacuous; any mismatch is a
    // stale target, not a crash.
    public static ItemError? CheckExpectName(int uid, string? expect, Func<object?> readName)
    {
        // Whitespace-only counts as no expectation.
        if (string.IsNullOrWhiteSpace(expect))
        {
            return null;
        }

        var actual = ProjectDataReader.SafeText(readName);
        // The comparison is ordinal and case-sensitive, and only the expectation is trimmed:
        // expect " Design " matches "Design", but "design" does not. An unreadable name never
        // matches.
        if (string.Equals(actual, expect.Trim(), StringComparison.Ordinal))
        {
            return null;
        }

        return new ItemError
        {
            Uid = uid,
            Code = "stale-target",
            Message =
                $"expected name \"{expect}\" but found \"{actual ?? "(unreadable)"}\" - re-query before writing",
        };
    }

    public static ItemError ItemFailed(int uid, Exception ex) =>
        new() { Uid = uid, Code = ComError, Message = ex.Message };

    public static MspWriteScope OpenScope(
        MspSession session,
        string undoLabel,
        int? gesture = null
    )
    {
        // This is checked before any scope is opened, so a missing label fails the verb with
        // bad-payload.
        if (string.IsNullOrWhiteSpace(undoLabel))
        {
            throw new VerbException("bad-payload", "undoLabel is required on every write verb.");
        }

        return MspWriteScope.Open(
            session.TypedApp,
            session.RequireProject(),
            Belnotro.Protocol.TransactionLabel.For(gesture, undoLabel)
        );
    }

    // A wire list property: omitted entirely when there is nothing to send.
    public static IReadOnlyList<T>? OrNull<T>(List<T> list) => list.Count > 0 ? list : null;

    // The last row of a subtree. Returns parentId when the parent has no body.
    public static int LastSubtreeRow(
        Microsoft.Office.Interop.MSProject.Project project,
        int parentId,
        int parentLevel
    )
    {
        // Walks the rows after parentId while their outline level is deeper than parentLevel. For
        // a parent at row 4, level 2, with rows 5 and 6 at level 3 and row 7 at level 2, this
        // returns 6. An unreadable count returns parentId.
        int last = parentId,
            count;
        try
        {
            count = project.Tasks.Count;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch
        {
            return last;
        }

        for (var row = parentId + 1; row <= count; row++)
        {
            Microsoft.Office.Interop.MSProject.Task? body;
            try
            {
                body = project.Tasks.get_Item(row);
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch
            {
                body = null;
            }

            // A missing or unreadable row ends the scan, and the subtree is taken to stop before
            // it.
            if (body == null)
            {
                break;
            }

            int level;
            try
            {
                level = body.OutlineLevel;
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch
            {
                break;
            }

            // The first row at or above the parent's level starts a sibling or ancestor, so it
            // lies outside the subtree.
            if (level <= parentLevel)
            {
                break;
            }

            last = row;
        }

        return last;
    }
}
