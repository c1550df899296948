/*
 * Reads adapters and routes from the Windows IP Helper API and adds or deletes routes. GetAdapters
 * joins each .NET NetworkInterface with its native IPv4 interface row to get the LUID and metric,
 * and marks VPN-like or virtual adapters by type and name. GetRoutes copies the native forward
 * table into RouteInfo objects and then frees it. CreateRoute and DeleteRoute fill a
 * MIB_IPFORWARD_ROW2 from a prefix, an interface index and a next hop. Addresses cross the
 * boundary as a 28-byte SOCKADDR_INET image, and each native struct here relies on explicit
 * offsets matching the Windows layouts.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;

namespace AllBypass.Core.Native;

/// <summary>Adapters and the routing table through iphlpapi.dll and System.Net.NetworkInformation.</summary>
public static class IpHelper
{
    /// <summary>
    /// Windows address-family values, used to ask for the IPv4 interface row and to tag
    /// SOCKADDR_INET images.
    /// </summary>
    private const ushort AfInet = 2, AfInet6 = 23;

    /// <summary>Every adapter with its addresses, gateways, DNS servers, LUID and IPv4 interface metric.</summary>
    public static IReadOnlyList<AdapterInfo> GetAdapters()
    {
        var adapters = new List<AdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var properties = nic.GetIPProperties();
            // Adapters without IPv4 get index 0; if the native row lookup then fails, the row is
            // zeroed, so Luid and Ipv4Metric read 0.
            var index = nic.Supports(NetworkInterfaceComponent.IPv4) ? (uint)properties.GetIPv4Properties().Index : 0;
            var row = new InterfaceRow { Family = AfInet, InterfaceIndex = index };
            if (GetIpInterfaceEntry(ref row) != 0)
            {
                row = default;
            }
            var text = nic.Name + " " + nic.Description;
            // An adapter counts as VPN-like by its tunnel or PPP type, or by a case-insensitive
            // match of the pattern against its name and description; IsTunnelOrVirtual also
            // accepts any text containing "virtual".
            var vpnLike = nic.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp
                || Regex.IsMatch(text, @"\bTAP\b|Wintun|WireGuard|VPN", RegexOptions.IgnoreCase);
            adapters.Add(new AdapterInfo
            {
                Name = nic.Name,
                Description = nic.Description,
                IfIndex = index,
                Luid = row.InterfaceLuid,
                IfType = (uint)nic.NetworkInterfaceType,
                OperStatus = nic.OperationalStatus.ToString(),
                IsUp = nic.OperationalStatus == OperationalStatus.Up,
                UnicastAddresses = properties.UnicastAddresses.Select(u => u.Address).ToList(),
                Gateways = properties.GatewayAddresses.Select(g => g.Address).ToList(),
                DnsServers = properties.DnsAddresses.ToList(),
                Ipv4Metric = row.Metric,
                IsVpnLike = vpnLike,
                IsTunnelOrVirtual = vpnLike || text.Contains("virtual", StringComparison.OrdinalIgnoreCase),
                Subnets = properties.UnicastAddresses.Select(u => Subnet(u.Address, u.PrefixLength)).ToList()
            });
        }
        return adapters;
    }

    /// <summary>The IPv4 and IPv6 routing table (GetIpForwardTable2).</summary>
    public static IReadOnlyList<RouteInfo> GetRoutes()
    {
        // Family 0 asks for both IPv4 and IPv6 routes; a nonzero status is thrown as the matching
        // Win32 error.
        var status = GetIpForwardTable2(0, out var table);
        if (status != 0)
        {
            throw new Win32Exception((int)status);
        }
        try
        {
            var routes = new List<RouteInfo>();
            var count = Marshal.ReadInt32(table);
            for (var i = 0; i < count; i++)
            {
                // The table starts with its entry count, and rows begin 8 bytes in, one every
                // Marshal.SizeOf<ForwardRow>() (104) bytes, so row 2 sits at table + 216.
                var row = Marshal.PtrToStructure<ForwardRow>(table + 8 + i * Marshal.SizeOf<ForwardRow>());
                routes.Add(new RouteInfo
                {
                    DestinationPrefix = $"{ToAddress(row.Prefix)}/{row.PrefixLength}",
                    NextHop = ToAddress(row.NextHop).ToString(),
                    IfIndex = row.InterfaceIndex,
                    Metric = row.Metric,
                    Protocol = ((RouteProtocol)row.Protocol).ToString()
                });
            }
            return routes;
        }
        finally
        {
            // The native buffer is freed even when a row conversion throws.
            FreeMibTable(table);
        }
    }

    /// <summary>Adds a route (CreateIpForwardEntry2); returns the Win32 code: 0, or 5010 when it exists.</summary>
    public static uint CreateRoute(IpPrefix prefix, uint ifIndex, IPAddress nextHop, uint metric)
    {
        var row = new ForwardRow();
        // InitializeIpForwardEntry sets the row's defaults before the prefix, interface and next
        // hop are written; DeleteRoute skips it and leaves the undeclared fields zero.
        InitializeIpForwardEntry(ref row);
        Fill(ref row, prefix, ifIndex, nextHop);
        row.Metric = metric;
        // MIB_IPPROTO_NETMGMT (3) marks the route as statically added.
        row.Protocol = (int)RouteProtocol.MIB_IPPROTO_NETMGMT;
        return CreateIpForwardEntry2(ref row);
    }

    /// <summary>Deletes a route (DeleteIpForwardEntry2); returns the Win32 code: 0, or 1168 when none matches.</summary>
    public static uint DeleteRoute(IpPrefix prefix, uint ifIndex, IPAddress nextHop)
    {
        var row = new ForwardRow();
        Fill(ref row, prefix, ifIndex, nextHop);
        return DeleteIpForwardEntry2(ref row);
    }

    private static void Fill(ref ForwardRow row, IpPrefix prefix, uint ifIndex, IPAddress nextHop)
    {
        row.InterfaceIndex = ifIndex;
        row.Prefix = ToSockAddr(prefix.Address);
        row.PrefixLength = (byte)prefix.PrefixLength;
        row.NextHop = ToSockAddr(nextHop);
    }

    private static IPAddress ToAddress(SockAddrInet address)
    {
        ReadOnlySpan<byte> bytes = address;
        // Only the first byte of the little-endian family is checked. IPv4 reads bytes 4 to 7,
        // after family and port; anything else is read as IPv6 from bytes 8 to 23, after the flow
        // info.
        return bytes[0] == AfInet ? new IPAddress(bytes.Slice(4, 4)) : new IPAddress(bytes.Slice(8, 16));
    }

    private static SockAddrInet ToSockAddr(IPAddress address)
    {
        var result = new SockAddrInet();
        Span<byte> bytes = result;
        var v4 = address.AddressFamily == AddressFamily.InterNetwork;
        bytes[0] = (byte)(v4 ? AfInet : AfInet6);
        // The address goes at offset 4 or 8; the port, flow info and scope id bytes stay zero.
        address.TryWriteBytes(bytes[(v4 ? 4 : 8)..], out _);
        return result;
    }

    private static string Subnet(IPAddress address, int prefixLength)
    {
        var bytes = address.GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++)
        {
            var bits = Math.Clamp(prefixLength - i * 8, 0, 8);
            bytes[i] &= (byte)(0xFF00 >> bits);
        }
        return $"{new IPAddress(bytes)}/{prefixLength}";
    }

    /// <summary>SOCKADDR_INET: ADDRESS_FAMILY at 0, the IPv4 address at 4, the IPv6 address at 8.</summary>
    [InlineArray(28)]
    private struct SockAddrInet
    {
        /// <summary>
        /// InlineArray repeats this single field to make 28 bytes, and the struct converts to a
        /// Span&lt;byte&gt; for the byte access above.
        /// </summary>
        private byte _first;
    }

    /// <summary>MIB_IPFORWARD_ROW2 (104 bytes); DestinationPrefix is the IP_ADDRESS_PREFIX at 12.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    private struct ForwardRow
    {
        [FieldOffset(0)] public ulong InterfaceLuid;
        [FieldOffset(8)] public uint InterfaceIndex;
        /// <summary>
        /// The offsets follow MIB_IPFORWARD_ROW2: the prefix address comes after the 8-byte LUID
        /// and 4-byte index, its length right after the 28-byte address, then the next hop. Bytes
        /// not declared here stay zero or as initialized.
        /// </summary>
        [FieldOffset(12)] public SockAddrInet Prefix;
        [FieldOffset(40)] public byte PrefixLength;
        [FieldOffset(44)] public SockAddrInet NextHop;
        [FieldOffset(84)] public uint Metric;
        [FieldOffset(88)] public int Protocol;
    }

    /// <summary>MIB_IPINTERFACE_ROW (168 bytes).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 168)]
    private struct InterfaceRow
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(8)] public ulong InterfaceLuid;
        [FieldOffset(16)] public uint InterfaceIndex;
        /// <summary>
        /// Family and InterfaceIndex are filled in as the lookup key; of the rest, only LUID and
        /// metric are read.
        /// </summary>
        [FieldOffset(148)] public uint Metric;
    }

    /// <summary>NL_ROUTE_PROTOCOL.</summary>
    private enum RouteProtocol
    {
        /// <summary>
        /// Values count up from 1, with explicit codes from 10002 for the Windows-specific kinds;
        /// GetRoutes prints the name, or the number when a code is not listed.
        /// </summary>
        MIB_IPPROTO_OTHER = 1, MIB_IPPROTO_LOCAL, MIB_IPPROTO_NETMGMT, MIB_IPPROTO_ICMP, MIB_IPPROTO_EGP, MIB_IPPROTO_GGP,
        MIB_IPPROTO_HELLO, MIB_IPPROTO_RIP, MIB_IPPROTO_IS_IS, MIB_IPPROTO_ES_IS, MIB_IPPROTO_CISCO, MIB_IPPROTO_BBN,
        MIB_IPPROTO_OSPF, MIB_IPPROTO_BGP, MIB_IPPROTO_IDPR, MIB_IPPROTO_EIGRP, MIB_IPPROTO_DVMRP, MIB_IPPROTO_RPL,
        MIB_IPPROTO_DHCP, MIB_IPPROTO_NT_AUTOSTATIC = 10002, MIB_IPPROTO_NT_STATIC = 10006, MIB_IPPROTO_NT_STATIC_NON_DOD
    }

    /// <summary>
    /// Each uint-returning import gives a Win32 error code, 0 on success.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpForwardTable2(ushort family, out IntPtr table);

    [DllImport("iphlpapi.dll")]
    private static extern void FreeMibTable(IntPtr memory);

    [DllImport("iphlpapi.dll")]
    private static extern void InitializeIpForwardEntry(ref ForwardRow row);

    [DllImport("iphlpapi.dll")]
    private static extern uint CreateIpForwardEntry2(ref ForwardRow row);

    [DllImport("iphlpapi.dll")]
    private static extern uint DeleteIpForwardEntry2(ref ForwardRow row);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpInterfaceEntry(ref InterfaceRow row);
}
