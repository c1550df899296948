using System.Text;

namespace AllBypass.Core.Dns;

/// <summary>Builds DNS wire-format messages.</summary>
public static class DnsResponseBuilder
{
    /// <summary>A query with one question of class IN for <paramref name="host"/>, recursion desired.</summary>
    public static byte[] BuildQuery(string host, ushort qType, ushort transactionId)
    {
        var bytes = new List<byte> { (byte)(transactionId >> 8), (byte)transactionId, 0x01, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in host.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var data = Encoding.ASCII.GetBytes(label);
            bytes.Add((byte)data.Length);
            bytes.AddRange(data);
        }
        bytes.AddRange(new byte[] { 0, (byte)(qType >> 8), (byte)qType, 0, 1 });
        return bytes.ToArray();
    }
}
