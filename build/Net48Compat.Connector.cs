// Build glue for the connector only: the .NET 5+ calls that its sources make, net48 lacks and
// build/Net48Compat.cs does not cover, each doing the same work. Nothing here is a feature of its own.
namespace System
{
    internal static class Net48ConnectorStringCompat
    {
        /// <summary>Every line-ending form (CRLF, CR, LF, NEL, LS, FF, PS) replaced by <paramref name="replacementText"/>.</summary>
        public static string ReplaceLineEndings(this string s, string replacementText)
            => Text.RegularExpressions.Regex.Replace(s, "\r\n|[\r\n\f\u0085\u2028\u2029]", replacementText);
    }
}
