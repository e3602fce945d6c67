using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp;

/// <summary>
/// Task and resource custom fields of the project application.
/// </summary>
internal static class CustomFields
{
    /// <summary>Custom-field slots per value type.</summary>
    public static readonly (string Prefix, int Count)[] Ranges =
    [
        ("Text", 30), ("Flag", 20), ("Number", 20), ("Date", 10), ("Cost", 10), ("Duration", 10),
    ];

    /// <summary>Title of pjCustom<paramref name="prefix"/>+<paramref name="index"/>,
    /// or null when that slot is unused.</summary>
    public static string? GetTitle(Application app, bool resource, string prefix, int index)
    {
        // The enum name is built from the parts. For example, resource, "Number" and 3 give
        // pjCustomResourceNumber3. A combination with no member gives null instead of an
        // exception.
        if (!Enum.TryParse($"pjCustom{(resource ? "Resource" : "Task")}{prefix}{index}", out PjCustomField cf))
        {
            return null;
        }

        try
        {
            var title = app.CustomFieldGetName(cf);
            // A blank title counts as an unused slot.
            return string.IsNullOrWhiteSpace(title) ? null : title;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw; // a dead server is not "no title"
        }
        catch
        {
            // Any other failure is treated as an unused slot, so one bad slot does not abort the
            // scan.
            return null;
        }
    }

    /// <summary>Named task custom fields, as field names (e.g. Text1) with
    /// their titles.</summary>
    public static List<CustomFieldInfo> ReadNamedTaskFields(Application app)
    {
        var fields = new List<CustomFieldInfo>();
        foreach (var (prefix, count) in Ranges)
        {
            // Slots are 1-based. The ranges add up to 100 slots, so this makes up to 100
            // CustomFieldGetName calls.
            for (var index = 1; index <= count; index++)
            {
                var title = GetTitle(app, resource: false, prefix, index);
                if (title is not null)
                {
                    fields.Add(new CustomFieldInfo { Field = $"{prefix}{index}", Title = title });
                }
            }
        }

        return fields;
    }

    /// <summary>
    /// Reads the named property via late binding. Returns null when the read
    /// fails, but rethrows when the server is gone.
    /// </summary>
    public static object? ReadRaw(object comObject, string property)
    {
        try
        {
            return comObject.GetType().InvokeMember(
                property, BindingFlags.GetProperty, null, comObject, null);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is COMException inner)
        {
            if (ComErrors.IsServerGone(inner))
            {
                // The COM error is unwrapped so that callers catch the same COMException as from
                // direct calls.
                throw inner;
            }

            return null;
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

    /// <summary>
    /// Empty means null, blank text, a false flag, a date before 1900, or zero for Number, Cost and
    /// Duration.
    /// </summary>
    public static bool IsNonEmpty(string prefix, object? value)
    {
        if (value is null)
        {
            return false;
        }

        try
        {
            return prefix switch
            {
                "Text" => value is string s && !string.IsNullOrWhiteSpace(s),
                "Flag" => value is bool b && b,
                "Date" => value is DateTime d && d.Year >= 1900,
                _ => Convert.ToDouble(value) != 0, // Number / Cost / Duration
            };
        }
        catch
        {
            // A value that cannot be converted counts as empty.
            return false;
        }
    }
}
