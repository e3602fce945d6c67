using System;
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>fields.rename</c> — sets the title of a task or resource custom field, e.g. "Text5", "Flag20" or "Number3".
///
/// Never overwrites a different existing title unless <see cref="FieldsRenamePayload.OverwriteExisting"/> is true — a field that
/// already carries a title is likely in use under it. Renaming to the same title again is a no-op success.
/// </summary>
internal sealed class FieldsRenameHandler : VerbHandler<FieldsRenamePayload, FieldsRenameResult>
{
    protected override FieldsRenameResult Run(MspSession session, FieldsRenamePayload payload)
    {
        // Lower-casing lets any casing of "task" or "resource" through; anything else is rejected
        // before MS Project is touched.
        string entity = payload.Entity.ToLowerInvariant();
        bool resource = entity switch
        {
            "task" => false,
            "resource" => true,
            _ => throw new VerbException("bad-payload", "entity must be 'task' or 'resource'.")
        };

        string field = payload.Field.Trim();
        // The enum name is the entity prefix plus the trimmed field: "Text5" on a resource parses
        // as pjCustomResourceText5, and ignoreCase lets "text5" match too.
        if (!Enum.TryParse<Microsoft.Office.Interop.MSProject.PjCustomField>((resource ? "pjCustomResource" : "pjCustomTask") + field,
                ignoreCase: true, out var enumValue))
            throw new VerbException("bad-payload",
                $"'{payload.Field}' is not a renameable {payload.Entity} custom field (expected e.g. 'Text5', 'Flag20', 'Number3').");

        string title = payload.Title.Trim();
        if (title.Length == 0)
            throw new VerbException("bad-payload", "title is required.");

        var app = session.TypedApp;

        // Read the current title, so the result names what this displaced; a blank title counts as none.
        string? previous;
        // A lost server is rethrown; any other read failure counts as no previous title.
        try
        {
            var existing = app.CustomFieldGetName(enumValue);
            previous = string.IsNullOrWhiteSpace(existing) ? null : existing;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { previous = null; }

        // Ordinal comparison: a title that differs only in case is a different title and needs
        // overwriteExisting.
        if (string.Equals(previous, title, StringComparison.Ordinal))
            return new FieldsRenameResult { Field = field, Title = title, PreviousTitle = previous };   // already there

        if (previous != null && payload.OverwriteExisting != true)
            throw new VerbException("refused",
                $"{field} already carries the title \"{previous}\" - it is likely in use; set overwriteExisting to rename anyway.");

        // The scope can be null; the finally closes it even when the rename throws.
        var scope = WriteSupport.OpenScope(session, payload.UndoLabel);
        try
        {
            // Type.Missing leaves the optional argument to MS Project's default.
            app.CustomFieldRename(enumValue, title, Type.Missing);
        }
        finally { scope?.Dispose(); }

        return new FieldsRenameResult { Field = field, Title = title, PreviousTitle = previous };
    }
}
