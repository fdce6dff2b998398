/*
 * Replaces the process console writers and filters console text line by line. Initialize swaps
 * stdout and stderr for synchronized, auto-flushing UTF-8 writers over the console device, but
 * keeps the existing writer when a stream is redirected on Windows or when opening fails.
 * GuidedTraceWriter wraps another writer. It joins incoming text with any held partial line,
 * normalizes line endings and routes each complete line. Lines accepted by
 * LooksLikeStructuredTraceMessage go straight to the inner writer. Lines whose parsed type is in
 * ProtocolStdoutMessageTypes are collected as UTF-8 bytes for FlushBufferedStdoutPayloadMessages.
 * Other non-empty lines are written unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwxSectionScraper;

internal static partial class ConsoleOutput
{
    private sealed partial class GuidedTraceWriter : TextWriter
    {
        private readonly TextWriter _inner;
        /// <summary>
        /// Accumulates the encoded bytes of protocol lines for FlushBufferedStdoutPayloadMessages.
        /// </summary>
        private readonly List<byte> _utf8Buffer = [];
        private readonly Encoding _utf8Encoding = new UTF8Encoding(false);
        /// <summary>
        /// Holds text after the last line break that has not been routed yet; it is joined with the
        /// next write or emitted by Flush.
        /// </summary>
        private string _partialLine = "";

        public GuidedTraceWriter(TextWriter inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // Copying the inner NewLine makes the breaks this writer appends match the target's.
            NewLine = inner.NewLine;
        }

        public override Encoding Encoding => _inner.Encoding;

        public override void Write(char value)
        {
            WriteFilteredText(value.ToString());
        }

        public override void Write(string? value)
        {
            WriteFilteredText(value ?? "");
        }

        // TextWriter writes WriteLine()'s new line as one char array: kept whole, its CR and LF make one break.
        public override void Write(char[] buffer, int index, int count)
        {
            WriteFilteredText(new string(buffer, index, count));
        }

        public override void WriteLine(string? value)
        {
            // Appending NewLine makes the splitter treat the whole value as one complete line.
            WriteFilteredText((value ?? "") + NewLine);
        }

        public override void Flush()
        {
            // A pending partial line is routed as it is, without an added NewLine, before the
            // inner writer flushes.
            if (_partialLine.Length > 0)
            {
                WriteFilteredLine(_partialLine);
                _partialLine = "";
            }

            _inner.Flush();
        }

        // base.Close runs Dispose(true), which flushes and disposes the inner writer once.
        public override void Close()
        {
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Flush has to run before the inner writer is disposed, or a held partial line
                // would be lost.
                Flush();
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }

        private void WriteFilteredText(string text)
        {
            if (text.Length == 0)
            {
                return;
            }

            // CRLF is folded before a lone CR, so a Windows break becomes one newline rather than
            // two; for example, "a\r\nb" becomes "a\nb", which writes "a" plus NewLine and holds
            // "b".
            var buffer = (_partialLine + text)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');
            if (string.IsNullOrEmpty(buffer))
            {
                return;
            }

            // Text ending in a newline leaves a trailing empty entry, so "x\n" splits into ["x",
            // ""] and the held partial line becomes empty.
            var parts = buffer.Split('\n');
            var lastIndex = parts.Length - 1;
            for (var index = 0; index < lastIndex; index += 1)
            {
                WriteFilteredLine(parts[index] + NewLine);
            }

            _partialLine = parts[lastIndex];
            FlushPartialLineIfNeeded();
        }

        private void FlushPartialLineIfNeeded()
        {
            if (string.IsNullOrEmpty(_partialLine))
            {
                return;
            }

            // A partial trace or protocol line is written at once with NewLine added, so such a
            // message does not wait for its line break.
            if (LooksLikeStructuredTraceMessage(_partialLine) || ProtocolStdoutMessageTypes.Contains(ParseStdoutMessageType(_partialLine)))
            {
                WriteFilteredLine(_partialLine + NewLine);
                _partialLine = "";
                return;
            }

            // Other partial text is held until its UTF-8 size passes 200 bytes and is then forced
            // out as a line; 201 ASCII characters flush, while 200 stay buffered.
            var bufferedByteCount = _utf8Encoding.GetByteCount(_partialLine);
            if (bufferedByteCount > 200)
            {
                WriteFilteredLine(_partialLine + NewLine);
                _partialLine = "";
            }
        }

        private void WriteFilteredLine(string line)
        {
            // Trace lines are checked before the message type is parsed and are passed through
            // unchanged.
            if (LooksLikeStructuredTraceMessage(line))
            {
                _inner.Write(line);
                return;
            }

            var messageType = ParseStdoutMessageType(line);
            if (ProtocolStdoutMessageTypes.Contains(messageType))
            {
                AppendUtf8Bytes(_utf8Encoding.GetBytes(line));
                _ = FlushBufferedStdoutPayloadMessages();
            }
            else if (!string.IsNullOrEmpty(line))
            {
                _inner.Write(line);
            }
        }

        private void AppendUtf8Bytes(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return;
            }

            _utf8Buffer.AddRange(bytes);
        }
    }

    private static readonly UTF8Encoding Utf8NoBomEncoding = new(false);

    public static void Initialize()
    {
        // When no console writer can be opened, the current Console.Out is kept.
        Console.SetOut(GetConsoleWriterIfAvailable(false) ?? Console.Out);
        Console.SetError(GetConsoleWriterIfAvailable(true) ?? Console.Error);
    }

    public static void ExportMatchReport(object? features)
    {
        _ = features;
    }

    private static TextWriter? GetConsoleWriterIfAvailable(bool useStandardError)
    {
        // On Windows a redirected stream keeps its existing writer, so output reaches the pipe or
        // file instead of the console device.
        if (OperatingSystem.IsWindows() && HasRedirectedStandardStream(useStandardError))
        {
            return null;
        }

        try
        {
            // Synchronized makes the writer safe to share across threads, and AutoFlush pushes
            // every write to the stream at once.
            return TextWriter.Synchronized(
                new StreamWriter(
                    OpenConsoleStream(useStandardError),
                    Utf8NoBomEncoding)
                {
                    AutoFlush = true
                });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and not-supported failures fall back to null; any other exception
            // propagates.
            return null;
        }
    }

    private static bool HasRedirectedStandardStream(bool useStandardError) =>
        useStandardError ? Console.IsErrorRedirected : Console.IsOutputRedirected;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    private static Stream OpenConsoleStream(bool useStandardError)
    {
        if (OperatingSystem.IsWindows())
        {
            const uint GenericRead = 0x80000000;
            const uint GenericWrite = 0x40000000;
            const uint OpenExisting = 3;
            const uint FileShareRead = 0x00000001;
            const uint FileShareWrite = 0x00000002;
            const uint InvalidHandleValueRaw = 0xFFFFFFFF;
            // CONOUT$ opens the active console screen buffer directly, so on Windows output and
            // error get the same device whatever useStandardError is.
            var handle = CreateFile(
                "CONOUT$",
                GenericRead | GenericWrite,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero);
            var invalidHandle = new IntPtr(-1);
            // The invalid-handle result is checked both as the pointer -1 and in its 32-bit
            // unsigned form.
            if (handle != invalidHandle && (uint)handle.ToInt64() != InvalidHandleValueRaw)
            {
                // With ownsHandle set to true, disposing the stream closes the native handle.
                var safeHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, ownsHandle: true);
                return new FileStream(
                    safeHandle,
                    FileAccess.ReadWrite,
                    bufferSize: 4096,
                    isAsync: false);
            }
        }

        // On other systems, or after a failed CreateFile, the standard stream chosen by
        // useStandardError is used.
        var fallbackStream = useStandardError
            ? Console.OpenStandardError()
            : Console.OpenStandardOutput();

        return fallbackStream ?? Stream.Null;
    }
}
