/*
 * Turns a DNS response into a list of answer records. TryParseAnswers skips the 12-byte header and
 * each question, then reads every answer's owner name, type and data length. It renders A and AAAA
 * data as address text and CNAME data as a name; authority and additional records are not read.
 * ReadName follows compression pointers and moves the caller's offset past the name as it sits in
 * place. Any out-of-range read or malformed field fails the whole parse and leaves an empty list.
 */
using System.Net;
using System.Text;

namespace AllBypass.Core.Dns;

/// <summary>One answer record: its type and, for A/AAAA the address, for CNAME the target name.</summary>
public sealed class DnsAnswer
{
    public ushort Type { get; init; }
    public string? Text { get; init; }
}

/// <summary>Reads the answer section of a DNS message.</summary>
public static class DnsMessageReader
{
    /// <summary>Skips the questions and reads the answers, following compression pointers; false when the message is truncated or malformed.</summary>
    public static bool TryParseAnswers(byte[] message, out List<DnsAnswer> answers)
    {
        answers = new List<DnsAnswer>();
        try
        {
            // The question count is read at byte 4 and the answer count at byte 6, both
            // big-endian.
            var offset = 12;
            for (var i = Read16(message, 4); i > 0; i--)
            {
                ReadName(message, ref offset);
                offset += 4;
            }
            for (var i = Read16(message, 6); i > 0; i--)
            {
                ReadName(message, ref offset);
                var type = Read16(message, offset);
                // After the name come TYPE, CLASS and TTL (8 bytes), then RDLENGTH, then the data.
                var length = Read16(message, offset + 8);
                var start = offset + 10;
                offset = start + length;
                if (offset > message.Length)
                {
                    throw new InvalidDataException();
                }
                // start is passed by ref so that reading a CNAME target cannot move offset, which
                // already points at the next record. An A or AAAA length other than 4 or 16 makes
                // IPAddress throw ArgumentException.
                var text = type switch
                {
                    1 or 28 => new IPAddress(message.AsSpan(start, length)).ToString(),
                    5 => ReadName(message, ref start),
                    _ => null
                };
                answers.Add(new DnsAnswer { Type = type, Text = text });
            }
            return true;
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidDataException)
        {
            answers.Clear();
            return false;
        }
    }

    private static ushort Read16(byte[] message, int offset) => (ushort)(message[offset] << 8 | message[offset + 1]);

    private static string ReadName(byte[] message, ref int offset)
    {
        var labels = new List<string>();
        var position = offset;
        var jumps = 0;
        while (message[position] != 0)
        {
            int length = message[position];
            if (length >= 0xC0)
            {
                // Only the first pointer sets offset, two bytes past it, because the rest of the
                // name lies elsewhere. For example, a pointer 0xC00C jumps to byte 12, the first
                // question name.
                if (jumps++ == 0)
                {
                    offset = position + 2;
                }
                if (jumps > 32)
                {
                    throw new InvalidDataException("Compression pointer loop.");
                }
                position = Read16(message, position) & 0x3FFF;
                continue;
            }
            // Lengths 64 to 191 are neither labels nor pointers and are rejected.
            if (length > 63)
            {
                throw new InvalidDataException();
            }
            labels.Add(Encoding.ASCII.GetString(message, position + 1, length));
            position += length + 1;
        }
        if (jumps == 0)
        {
            offset = position + 1;
        }
        return string.Join('.', labels);
    }
}
