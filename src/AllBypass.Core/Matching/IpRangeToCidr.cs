using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace AllBypass.Core.Matching;

/// <summary>Splits an inclusive address range into the minimal covering set of CIDR blocks.</summary>
public static class IpRangeToCidr
{
    /// <summary>Hard cap so a typoed range cannot expand into millions of prefixes. /16 of one family.</summary>
    private const int MaxAddresses = 65_536;

    /// <summary>
    /// Decomposes [<paramref name="start"/>, <paramref name="end"/>] into CIDR blocks, largest first.
    /// Each block is aligned and no larger than the range allows, so the union is exactly the range.
    /// </summary>
    public static IReadOnlyList<IpPrefix> Split(IPAddress start, IPAddress end)
    {
        start = IpPrefix.Normalize(start);
        end = IpPrefix.Normalize(end);

        if (start.AddressFamily != end.AddressFamily)
        {
            throw new ArgumentException("Start and end addresses must belong to the same family.");
        }

        var family = start.AddressFamily;
        var bits = family == AddressFamily.InterNetwork ? 32 : 128;

        var lo = IpPrefix.ToBigInteger(start);
        var hi = IpPrefix.ToBigInteger(end);

        if (lo > hi)
        {
            (lo, hi) = (hi, lo);
        }

        var count = hi - lo + BigInteger.One;
        if (count > MaxAddresses)
        {
            throw new ArgumentOutOfRangeException(nameof(end),
                $"Range expands to {count} addresses, which exceeds the {MaxAddresses} limit.");
        }

        var result = new List<IpPrefix>();
        var cursor = lo;

        while (cursor <= hi)
        {
            // Largest block allowed by the current alignment of the cursor.
            var alignment = cursor == BigInteger.Zero ? bits : TrailingZeroCount(cursor, bits);

            // Largest block that still fits in what remains of the range.
            var remaining = hi - cursor + BigInteger.One;
            var fits = FloorLog2(remaining);

            var hostBits = Math.Min(alignment, fits);
            var prefixLength = bits - hostBits;

            result.Add(new IpPrefix(IpPrefix.FromBigInteger(cursor, family), prefixLength));
            cursor += BigInteger.One << hostBits;
        }

        return result;
    }

    /// <summary>Parses <c>a-b</c> into its two endpoints without performing the expansion.</summary>
    public static bool TryParseRange(string? text, out IPAddress start, out IPAddress end)
    {
        start = IPAddress.None;
        end = IPAddress.None;

        var parts = (text ?? string.Empty).Split('-', 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && IPAddress.TryParse(parts[0], out start!)
            && IPAddress.TryParse(parts[1], out end!);
    }

    /// <summary>Number of trailing zero bits, capped at <paramref name="bits"/>.</summary>
    private static int TrailingZeroCount(BigInteger value, int bits)
    {
        var count = 0;
        while (count < bits && ((value & (BigInteger.One << count)) == BigInteger.Zero))
        {
            count++;
        }
        return count;
    }

    /// <summary>Floor of log2 for a positive value; zero for anything <= 1.</summary>
    private static int FloorLog2(BigInteger value)
    {
        if (value <= BigInteger.One)
        {
            return 0;
        }

        var bits = 0;
        var v = value;
        while (v > BigInteger.One)
        {
            v >>= 1;
            bits++;
        }
        return bits;
    }
}
