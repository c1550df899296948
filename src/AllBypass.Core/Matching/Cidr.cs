using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace AllBypass.Core.Matching;

/// <summary>
/// A pure CIDR value: an address plus a prefix length. Containment and every other operation are
/// defined only for the same address family; the matcher relies on that.
/// </summary>
public readonly record struct IpPrefix(IPAddress Address, int PrefixLength)
{
    public override string ToString() => $"{Address}/{PrefixLength}";

    /// <summary>True when <paramref name="ip"/> lies inside this prefix. Cross-family is always false.</summary>
    public bool Contains(IPAddress ip)
    {
        if (ip.AddressFamily != Address.AddressFamily)
        {
            return false;
        }

        var network = ToBigInteger(Address);
        var candidate = ToBigInteger(ip);
        var bits = Address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;

        if (PrefixLength == 0)
        {
            return true;
        }

        var hostBits = bits - PrefixLength;
        var mask = hostBits >= bits
            ? BigInteger.Zero
            : ((BigInteger.One << bits) - BigInteger.One) - ((BigInteger.One << hostBits) - BigInteger.One);

        if (Address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var full = (BigInteger.One << 128) - BigInteger.One;
            mask &= full;
            network &= full;
            candidate &= full;
        }

        return (network & mask) == (candidate & mask);
    }

    /// <summary>
    /// Parses <c>addr</c> or <c>addr/len</c>, unmapping an IPv4-mapped IPv6 address with its length less 96
    /// (a mapped prefix shorter than /96 is no IPv4 prefix and is refused).
    /// </summary>
    public static bool TryParse(string? text, out IpPrefix prefix)
    {
        prefix = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Trim().Split('/', 2, StringSplitOptions.TrimEntries);
        if (!IPAddress.TryParse(parts[0], out var address))
        {
            return false;
        }

        var bits = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var length = bits;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out length) || length < 0 || length > bits))
        {
            return false;
        }
        if (address.IsIPv4MappedToIPv6 && (length -= 96) < 0)
        {
            return false;
        }

        prefix = new IpPrefix(Normalize(address), length);
        return true;
    }

    /// <summary>A single-address prefix: /32 for IPv4, /128 for IPv6.</summary>
    public static IpPrefix Host(IPAddress address)
    {
        var normalized = Normalize(address);
        var bits = normalized.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        return new IpPrefix(normalized, bits);
    }

    public static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    public static BigInteger ToBigInteger(IPAddress address)
    {
        var bytes = Normalize(address).GetAddressBytes();
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return new BigInteger(bytes, isUnsigned: true, isBigEndian: false);
    }

    public static IPAddress FromBigInteger(BigInteger value, AddressFamily family)
    {
        var length = family == AddressFamily.InterNetwork ? 4 : 16;
        var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (raw.Length == length)
        {
            return new IPAddress(raw);
        }

        var padded = new byte[length];
        var copy = Math.Min(raw.Length, length);
        Buffer.BlockCopy(raw, 0, padded, length - copy, copy);
        return new IPAddress(padded);
    }
}

/// <summary>Pure network math: classification and formatting around <see cref="IpPrefix"/>.</summary>
public static class CidrMath
{
    /// <summary>
    /// Loopback, link-local, broadcast, multicast and the unspecified address. Never installed as
    /// bypass routes: redirecting them would break localhost or ride the VPN anyway.
    /// </summary>
    public static bool IsLoopbackOrSpecial(IPAddress address)
    {
        var ip = IpPrefix.Normalize(address);

        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 127)
            {
                return true; // 127.0.0.0/8
            }
            if (b[0] == 169 && b[1] == 254)
            {
                return true; // 169.254.0.0/16 link-local
            }
            if (b[0] >= 224)
            {
                return true; // multicast and reserved
            }
            return false;
        }

        return ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal;
    }

    /// <summary>A /0 would capture every destination, including the VPN server itself.</summary>
    public static bool IsDefaultRoute(IpPrefix prefix) => prefix.PrefixLength == 0;

    /// <summary>Normalized CIDR string, e.g. <c>203.0.113.7/32</c>.</summary>
    public static string Format(IPAddress address, int prefixLength) =>
        $"{IpPrefix.Normalize(address)}/{prefixLength}";
}
