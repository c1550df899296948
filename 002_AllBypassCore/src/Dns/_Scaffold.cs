// TEMPORARY signatures so the tree compiles; the Dns helper replaces this file.
using System.Net;
namespace AllBypass.Core.Dns;
public static class DnsResponseBuilder { public static byte[] BuildQuery(string host, ushort qType, ushort transactionId) => throw new NotImplementedException(); }
public sealed class DnsAnswer { public ushort Type { get; init; } public string? Text { get; init; } }
public static class DnsMessageReader { public static bool TryParseAnswers(byte[] message, out List<DnsAnswer> answers) => throw new NotImplementedException(); }
public sealed class DohResult { public bool Ok { get; init; } public byte[]? Response { get; init; } public string Error { get; init; } = ""; }
public static class DnsTransport
{
    public static Task<byte[]?> QueryUdpAsync(IPAddress server, byte[] query, TimeSpan timeout, CancellationToken cancellationToken) => throw new NotImplementedException();
    public static Task<DohResult> QueryDohAsync(string url, byte[] query, CancellationToken cancellationToken) => throw new NotImplementedException();
    public static List<IPAddress> ExtractAddresses(byte[] response) => throw new NotImplementedException();
}
