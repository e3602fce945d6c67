using Microsoft.Office.Interop.MSProject;
using ComMessageFilter = Belnotro.Connector.Msp.ComMessageFilter;

namespace Belnotro.Connector.Msp;

/// <summary>
/// Assignment units are stored as a 0..1 fraction ("1.0" = 100%). User-entered
/// default and edited units are percentages throughout the plugin model, so
/// MSP's native 0..1 storage unit never leaks past the one COM read that
/// produces it. The display mode is NEVER assumed to be the storage mode: in a
/// "%" display mode (0), "Units" reads "50%", not 0.5.
/// </summary>
internal static class UnitsScale
{
    /// <summary>1.0 storage = 100%, so a percent is the fraction times 100.</summary>
    public const double PercentPerComUnit = 100.0;

    /// <summary>
    /// Stored 0.5 becomes 50 percent.
    /// </summary>
    public static double ToPercent(double comValue) => comValue * PercentPerComUnit;

    /// <summary>
    /// 50 percent becomes 0.5 stored.
    /// </summary>
    public static double ToCom(double percent) => percent / PercentPerComUnit;

    /// <summary>
    /// Current ShowAssignmentUnitsAs display mode: true = "%" mode (numeric
    /// Units values are percents already), false = fraction mode (values are
    /// 0..1 fractions). null when no readable host answers. The project is
    /// asked first, then the application.
    /// </summary>
    public static bool? DisplayMode(Project? project, Application? app)
    {
        // The project's answer wins; the application is asked only when the project is null or
        // unreadable.
        int? mode = TryRead(project) ?? TryRead(app);
        // Only mode 0 counts as percent; any other readable value means fraction mode.
        return mode.HasValue ? mode.Value == 0 : null;
    }

    private static int? TryRead(object? host)
    {
        if (host == null) return null;
        try
        {
            // Late-bound so the same property read works on either a Project or an Application.
            dynamic d = host;
            return (int)d.ShowAssignmentUnitsAs;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;   // never report a dead server as a readable display mode
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return null; }
        catch (System.Runtime.InteropServices.COMException) { return null; }
        catch (InvalidCastException) { return null; }
    }
}
