using System.Net;
using System.Net.Sockets;
using AllBypass.Core.Dns;

namespace AllBypass.Tests;

public class DnsTests
{
    private const string Server = "127.0.0.9";

    /// <summary>The zone: a has two A records, c is a CNAME (target compressed) to a, n has none.</summary>
    private static byte[] Answer(byte[] query)
    {
        // Flags 0x81 0x80 turn the copy into a response with recursion desired and available and
        // no error, and the answer count at byte 7 is set last. Byte 13 is the first letter of the
        // question name: it comes after the 12-byte header and the first label's length byte.
        var reply = new List<byte>(query) { [2] = 0x81, [3] = 0x80 };
        byte[] owner = [0xC0, 12];
        if (query[13] == 'c')
        {
            // The CNAME is owned by the question name (a pointer to 12). Its data is the label a
            // followed by a pointer to offset 14, the rest of the question name, which gives
            // a.example.test.
            reply.AddRange([0xC0, 12, 0, 5, 0, 1, 0, 0, 0, 60, 0, 4, 1, (byte)'a', 0xC0, 14]);
            // The CNAME's data starts 12 bytes into its record (2 name, 2 type, 2 class, 4 TTL, 2
            // length), so the A records that point there are owned by a.example.test.
            owner = [0xC0, (byte)(query.Length + 12)];
        }
        if (query[13] != 'n')
        {
            reply.AddRange([.. owner, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 198, 51, 100, 1, .. owner, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 198, 51, 100, 2]);
        }
        reply[7] = (byte)(query[13] switch { (byte)'a' => 2, (byte)'c' => 3, _ => 0 });
        return reply.ToArray();
    }

    [Fact]
    public async Task Resolve_PrintsAddresses_OrFailsWithoutARecords()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Parse(Server), 53));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var query = await server.ReceiveAsync();
                await server.SendAsync(Answer(query.Buffer), query.RemoteEndPoint);
            }
        });

        var found = await Cli.RunAsync("resolve", "a.example.test", Server);
        Assert.Equal(0, found.Code);
        // 64 bytes is the 12-byte header, the 16-byte name, 4 bytes of type and class, and two A
        // records of 16 bytes each.
        Assert.Contains($"a.example.test via {Server} (64 bytes): 198.51.100.1, 198.51.100.2", found.Out);
        var none = await Cli.RunAsync("resolve", "n.example.test", Server);
        Assert.Equal(1, none.Code);
        Assert.Contains("(no A records)", none.Out);
    }

    [Fact]
    public void Reader_FollowsPointersAndCname_AndRefusesBrokenMessages()
    {
        var query = DnsResponseBuilder.BuildQuery("c.example.test.", qType: 1, transactionId: 7);
        var reply = Answer(query);
        Assert.True(DnsMessageReader.TryParseAnswers(reply, out var answers));
        Assert.Equal(["5 a.example.test", "1 198.51.100.1", "1 198.51.100.2"], answers.Select(a => $"{a.Type} {a.Text}"));

        // Dropping the last three bytes cuts the second A record's address short.
        Assert.False(DnsMessageReader.TryParseAnswers(reply[..^3], out _));
        // This turns the CNAME's owner pointer into one aimed at query.Length, the pointer's own
        // offset, and the reader must refuse that loop.
        reply[query.Length + 1] = (byte)query.Length;
        Assert.False(DnsMessageReader.TryParseAnswers(reply, out _));
    }
}
