/*
 * Splits a byte stream into newline-terminated UTF-8 lines. Bytes that follow a newline stay in a
 * 16 KiB buffer, so the next ReadLineAsync call starts from them. A line that spans several reads
 * accumulates in a MemoryStream. WriteLineAsync is the sending counterpart.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLib;

/// <summary>
/// Reads complete lines from a control channel. The channel coalesces and
/// fragments bytes exactly like any other stream, so reads buffer partial lines
/// instead of assuming one read is one message. Writes one line each.
/// </summary>
public sealed class V2pnControlLineReader
{
    private readonly Stream _stream;
    private readonly int _maxBytes;
    private readonly byte[] _buffer = new byte[16 * 1024];
    /// <summary>
    /// _start to _end is the unread part of the buffer. Both reset to 0 once it has been copied
    /// out.
    /// </summary>
    private int _start;
    private int _end;

    public V2pnControlLineReader(Stream stream, int maxBytes)
    {
        _stream = stream;
        _maxBytes = maxBytes;
    }

    /// <summary>
    /// Reads one line without its newline. Returns null when the channel ends
    /// before another complete line arrives.
    /// </summary>
    public async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
    {
        using var line = new MemoryStream();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the unread range is searched, so a newline already consumed is never found
            // again.
            int newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
            if (newline >= 0)
            {
                line.Write(_buffer, _start, newline - _start);
                _start = newline + 1;
                return Decode(line);
            }

            line.Write(_buffer, _start, _end - _start);
            _start = _end = 0;
            // The limit is checked before each further read, so an endless line stops at most one
            // buffer past it. Decode repeats the check on the final length.
            if (line.Length > _maxBytes)
            {
                throw new InvalidDataException("The line is too long.");
            }

            int read = await _stream.ReadAsync(_buffer, cancellationToken);
            if (read == 0)
            {
                // A last line with no newline is still returned. An empty remainder at end of
                // stream gives null.
                return line.Length > 0 ? Decode(line) : null;
            }

            _end = read;
        }
    }

    private string Decode(MemoryStream line)
    {
        if (line.Length > _maxBytes)
        {
            throw new InvalidDataException("The line is too long.");
        }

        // Only the first Length bytes of GetBuffer are valid. Trimming '\r' accepts CRLF endings.
        return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
    }

    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken cancellationToken)
    {
        // Embedded line breaks must not split the message at the receiver. For example, "a\r\nb"
        // is sent as "a b\n".
        byte[] bytes = Encoding.UTF8.GetBytes(line.Replace("\r", string.Empty).Replace("\n", " ") + "\n");
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }
}
