using Belnotro.Connector.Dispatch;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>The pre-baked task filter used to highlight tasks: a task filter with one criterion,
/// "Flag{n} equals Yes", on a custom task Flag field nobody has given a custom title. Name and criteria are
/// written in English; non-English installs may need localized criteria.</summary>
internal static class BelnotroFilter
{
    public const string FilterName = "belnotro";

    /// The filter the user had applied before the first Show; null until it is set.
    public static string? PreFilterName;

    /// The highest Flag field (Flag20 down to Flag1) that carries no custom title; throws when every
    /// flag has one.
    public static int PickFlagField(Microsoft.Office.Interop.MSProject.Application app)
    {
        // Searched from the top; a null title means free. Example: if only Flag20 has a title,
        // Flag19 is picked.
        for (int f = 20; f >= 1; f--)
            if (CustomFields.GetTitle(app, false, "Flag", f) is null) return f;
        throw new VerbException("refused",
            $"every task Flag field (Flag1-Flag20) carries a custom title - no free flag for the {FilterName} filter.");
    }

    /// Create (or redefine) the single-criterion task filter over Flag{flag}. Throws on failure.
    public static void EnsureFilter(Microsoft.Office.Interop.MSProject.Application app, int flag)
    {
        try
        {
            // Create and overwrite are both true, so repeated calls redefine the filter. It is
            // hidden from the menu, keeps summary tasks, and "equals"/"Yes" are English text.
            app.FilterEdit(FilterName, true, true, true, System.Type.Missing, System.Type.Missing, $"Flag{flag}",
                System.Type.Missing, "equals", "Yes", System.Type.Missing, false, true);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        { throw; }
        catch (System.Exception ex)
        {
            // Reported as connector-error, not refused.
            throw new VerbException("connector-error",
                $"couldn't create the \"{FilterName}\" filter in MS Project ({ex.Message}) - non-English installs may need localized criteria.");
        }
    }
}
