// Build glue: the .NET 5+ calls that the sources make and net48 lacks, each doing the same work.
// Compiled (internal) into Formulas, Protocol and Connector; nothing here is a feature of its own.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace System
{
    /// <summary>
    /// Extension blocks graft static members onto existing types, so calls like Math.Clamp or
    /// int.TryParse on a span compile unchanged on net48; the blocks with a receiver name (zone,
    /// ex) add instance properties instead.
    /// </summary>
    internal static class Net48StaticCompat
    {
        extension(Math)
        {
            // Bounds are tested min first, so with min above max the result is min: Clamp(5, 10,
            // 0) gives 10, and no exception is raised; for a double NaN both tests fail and NaN
            // comes back.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
            public static decimal Clamp(decimal value, decimal min, decimal max) => value < min ? min : value > max ? max : value;
        }

        extension(Environment)
        {
            // Stopwatch ticks scaled to milliseconds, multiplying before dividing to keep
            // sub-second ticks: 30,000,000 ticks at a frequency of 10,000,000 give 3000.
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
            // Null when the process's main module is not available.
            public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(int)
        {
            // The span is copied to a string first, then parsed with the string overload's default
            // style and current culture.
            public static bool TryParse(ReadOnlySpan<char> s, out int result) => int.TryParse(s.ToString(), out result);
            public static bool TryParse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider? provider, out int result)
                => int.TryParse(s.ToString(), style, provider, out result);
        }

        extension(string)
        {
            // The char separator becomes a one-character string, so output matches the
            // string-separator Join.
            public static string Join<T>(char separator, IEnumerable<T> values) => string.Join(separator.ToString(), values);
            public static string Join(char separator, params string?[] values) => string.Join(separator.ToString(), values);
        }

        /// <summary>
        /// The value 2 is the bit that Net48StringCompat.Split tests with a mask, since net48's
        /// enum has no member for it.
        /// </summary>
        extension(StringSplitOptions)
        {
            /// <summary>The .NET 5 flag; the Split overloads below honour it.</summary>
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(RegexOptions)
        {
            /// <summary>net48 has no non-backtracking engine: the callers' match timeouts bound the work instead.</summary>
            public static RegexOptions NonBacktracking => RegexOptions.None;
        }

        extension(Convert)
        {
            // Two upper-case hex digits per byte, into a builder sized for exactly that: { 0x0A,
            // 0xFF } gives "0AFF".
            public static string ToHexString(byte[] bytes)
            {
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                // A fresh hasher per call, disposed on return, so no instance is shared between
                // callers.
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        /// <summary>
        /// "Europe/Paris" and "UTC" count as IANA ids; a Windows name such as "Pacific Standard
        /// Time" has no slash and does not.
        /// </summary>
        extension(TimeZoneInfo zone)
        {
            /// <summary>Mono reads zones from tzdata, so their ids are IANA names already.</summary>
            public bool HasIanaId => zone.Id.Contains('/') || zone.Id == "UTC";
        }

        /// <summary>
        /// Callers always get false with a null id and must fall back to the id they hold.
        /// </summary>
        extension(TimeZoneInfo)
        {
            /// <summary>net48 carries no Windows-to-IANA table.</summary>
            public static bool TryConvertWindowsIdToIanaId(string windowsId, out string? ianaId) { ianaId = null; return false; }
        }

        extension(HttpRequestException ex)
        {
            /// <summary>net48's exception carries no status: callers read the number from the message.</summary>
            public HttpStatusCode? StatusCode => null;
        }
    }

    internal static class Net48StringCompat
    {
        /// <summary>
        /// An empty string returns false here rather than indexing past its end.
        /// </summary>
        public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;
        public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;
        public static bool Contains(this string s, char c) => s.IndexOf(c) >= 0;
        public static string ReplaceLineEndings(this string s) => s.ReplaceLineEndings(Environment.NewLine);
        /// <summary>
        /// "\r\n" comes first in the alternation so a pair becomes one replacement, not two:
        /// "a\r\nb\nc" with "|" gives "a|b|c".
        /// </summary>
        public static string ReplaceLineEndings(this string s, string replacementText)
            => Regex.Replace(s, "\r\n|[\r\n\f\u0085\u2028\u2029]", replacementText);

        /// <summary>
        /// The char and string overloads all funnel into the four-argument Split; int.MaxValue as
        /// count means no limit.
        /// </summary>
        public static string[] Split(this string s, char separator, StringSplitOptions options = StringSplitOptions.None)
            => Split(s, separator.ToString(), int.MaxValue, options);
        public static string[] Split(this string s, char separator, int count, StringSplitOptions options = StringSplitOptions.None)
            => Split(s, separator.ToString(), count, options);
        public static string[] Split(this string s, string separator, StringSplitOptions options = StringSplitOptions.None)
            => Split(s, separator, int.MaxValue, options);

        public static string[] Split(this string s, string separator, int count, StringSplitOptions options = StringSplitOptions.None)
        {
            // net48's split runs with no options, and trimming happens before the empty check, so
            // a blank entry is dropped when both flags are set: " a , ,b" on ',' gives "a" and
            // "b".
            bool trim = ((int)options & 2) != 0, removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
            var parts = s.Split(new[] { separator }, count, StringSplitOptions.None);
            var list = new List<string>(parts.Length);
            foreach (var p in parts)
            {
                var v = trim ? p.Trim() : p;
                if (!(removeEmpty && v.Length == 0)) list.Add(v);
            }
            return list.ToArray();
        }
    }
}

namespace System.Collections.Generic
{
    internal static class Net48CollectionCompat
    {
        /// <summary>
        /// A missing key yields default(TValue), null for a reference type and 0 for an int, which
        /// is why callers can follow it with ??.
        /// </summary>
        public static TValue? GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey key) where TKey : notnull
            => d.TryGetValue(key, out var v) ? v : default;
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey key, TValue defaultValue) where TKey : notnull
            => d.TryGetValue(key, out var v) ? v : defaultValue;
        public static TValue? GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> d, TKey key)
            => d.TryGetValue(key, out var v) ? v : default;
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> d, TKey key, TValue defaultValue)
            => d.TryGetValue(key, out var v) ? v : defaultValue;

        /// <summary>
        /// Lets foreach (var (key, value) in dictionary) deconstruct pairs on net48.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}

namespace System.Linq
{
    internal static class Net48LinqCompat
    {
        /// <summary>
        /// Sorts by each element itself under T's default comparer.
        /// </summary>
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> source) => source.OrderBy(x => x);
    }
}

namespace System.Net.Http
{
    internal static class Net48HttpCompat
    {
        /// <summary>
        /// The token is accepted for call-site compatibility and not passed on, so it cannot cancel
        /// the read.
        /// </summary>
        public static Threading.Tasks.Task<string> ReadAsStringAsync(this HttpContent content, Threading.CancellationToken _)
            => content.ReadAsStringAsync();
        public static Threading.Tasks.Task<byte[]> ReadAsByteArrayAsync(this HttpContent content, Threading.CancellationToken _)
            => content.ReadAsByteArrayAsync();
    }
}
