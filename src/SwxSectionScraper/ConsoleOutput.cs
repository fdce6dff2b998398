namespace SwxSectionScraper;

internal static partial class ConsoleOutput
{
    // Stdout lines the batch worker reads ("Done. Output: <folder>"): written whole and flushed at once.
    private static readonly HashSet<string> ProtocolStdoutMessageTypes = new(StringComparer.Ordinal)
    {
        "Done",
    };

    public static void ErrorLine(string? message)
    {
        Console.Error.WriteLine(message);
    }

    // The program's trace lines open with a bracketed tag and a space:
    // "[V36 SW] stage=...", "[V35 2D] ...", "[v3-match] tag: ...".
    private static bool LooksLikeStructuredTraceMessage(string line)
    {
        var text = line.TrimStart();
        var close = text.IndexOf(']');
        // close > 1 needs at least one character inside the brackets, so "[] x" is not a trace
        // line.
        return text.StartsWith('[') &&
            close > 1 &&
            close + 1 < text.Length &&
            char.IsWhiteSpace(text[close + 1]);
    }

    // The leading word of a line when a '.' or ':' follows it ("Done. Output: x" gives "Done"); else "".
    private static string ParseStdoutMessageType(string line)
    {
        var text = line.TrimStart();
        var length = 0;
        while (length < text.Length && char.IsLetter(text[length]))
        {
            length += 1;
        }

        // Only letters count, so "Done2." gives "".
        return length > 0 && length < text.Length && text[length] is '.' or ':'
            ? text[..length]
            : "";
    }

    private sealed partial class GuidedTraceWriter
    {
        // Writes the buffered protocol lines to the inner writer and flushes it; gives the number of lines.
        private int FlushBufferedStdoutPayloadMessages()
        {
            if (_utf8Buffer.Count == 0)
            {
                return 0;
            }

            var text = _utf8Encoding.GetString(_utf8Buffer.ToArray());
            _utf8Buffer.Clear();
            _inner.Write(text);
            _inner.Flush();
            // Counts one line per LF, which holds for both "\n" and "\r\n" endings.
            return text.Count(c => c == '\n');
        }
    }
}
