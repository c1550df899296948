using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using AllBypass.Core.Models;

namespace AllBypass.Core.Native;

/// <summary>Who holds UDP ports, from iphlpapi's GetExtendedUdpTable.</summary>
public static class UdpTable
{
    /// <summary>The IPv4 UDP sockets on port 53 with their process and the Windows service hosting it.</summary>
    public static List<PortOwner> GetUdpPort53Owners()
    {
        byte[]? table = null;
        var size = 0;
        uint status;
        while ((status = GetExtendedUdpTable(table, ref size, false, 2, 1, 0)) == 122)
        {
            table = new byte[size];
        }
        if (status != 0)
        {
            throw new Win32Exception((int)status);
        }

        var count = BitConverter.ToInt32(table!, 0);
        var rows = MemoryMarshal.Cast<byte, UdpRow>(table.AsSpan(4, count * Marshal.SizeOf<UdpRow>()));
        var owners = new List<PortOwner>();
        foreach (var row in rows)
        {
            if (IPAddress.NetworkToHostOrder((short)row.LocalPort) != 53)
            {
                continue;
            }
            string name;
            try
            {
                name = Process.GetProcessById(row.OwningPid).ProcessName;
            }
            catch (Exception)
            {
                name = "";
            }
            owners.Add(new PortOwner { Port = 53, Address = new IPAddress(row.LocalAddr).ToString(), ProcessId = row.OwningPid, ProcessName = name, ServiceName = ServiceOf(row.OwningPid) });
        }
        return owners;
    }

    /// <summary>The services tasklist names for the PID (e.g. SharedAccess), or "" when none or tasklist fails.</summary>
    private static string ServiceOf(int pid)
    {
        var result = ProcessRunner.Run("tasklist", $"/svc /fi \"PID eq {pid}\" /fo csv /nh", TimeSpan.FromSeconds(10));
        var fields = result.StdOut.Trim().Split("\",\"");
        return result.ExitCode != 0 || fields.Length < 3 || fields[2].StartsWith("N/A") ? "" : fields[2].TrimEnd('"');
    }

    /// <summary>MIB_UDPROW_OWNER_PID; the table (MIB_UDPTABLE_OWNER_PID) is a DWORD count and then these rows.</summary>
    private readonly record struct UdpRow(uint LocalAddr, uint LocalPort, int OwningPid);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(byte[]? table, ref int size, bool order, int addressFamily, int tableClass, int reserved);
}
