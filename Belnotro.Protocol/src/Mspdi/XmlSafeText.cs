namespace Belnotro.Protocol.Mspdi;

/// <summary>
/// XML 1.0 forbids the C0 control characters other than tab, line feed and
/// carriage return. MS Project can emit them into free-text fields, which
/// .NET's XML reader rejects. This wraps a StreamReader and maps those
/// characters to a space while the document is being read.
/// </summary>
internal sealed class XmlSafeText : StreamReader
{
    /// <summary>
    /// leaveOpen keeps the caller's stream usable after this reader is disposed. A byte order mark
    /// overrides the UTF-8 default.
    /// </summary>
    public XmlSafeText(Stream stream) : base(stream,
        System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
        bufferSize: 1 << 16, leaveOpen: true)
    {
    }

    public override int Read(char[] buffer, int index, int count)
    {
        var n = base.Read(buffer, index, count);
        // Only the n characters just read are cleaned. At end of stream n is 0 and nothing is
        // touched.
        Clean(buffer.AsSpan(index, n));
        return n;
    }

#if !NETFRAMEWORK // net48's StreamReader has no span Read to override; its XmlReader reads through the char[] one
    public override int Read(Span<char> buffer)
    {
        var n = base.Read(buffer);
        Clean(buffer[..n]);
        return n;
    }
#endif

    public override int Read()
    {
        var c = base.Read();
        // -1 (end of stream) and allowed characters pass through unchanged.
        return c is < 0 or >= 0x20 or 0x9 or 0xA or 0xD ? c : 0x20;
    }

    private static void Clean(Span<char> s)
    {
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] < 0x20 && s[i] is not ('\t' or '\n' or '\r'))
                s[i] = ' ';
        }
    }
}
