using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace AllBypass.Core.Dns;

/// <summary>Outcome of a DNS-over-HTTPS query: the response message, or why there is none.</summary>
public sealed class DohResult
{
    public bool Ok { get; init; }
    public byte[]? Response { get; init; }
    public string Error { get; init; } = "";
}

/// <summary>Sends DNS queries over UDP port 53 or DNS-over-HTTPS and reads addresses from replies.</summary>
public static class DnsTransport
{
    private const string DnsMessage = "application/dns-message";

    /// <summary>Sends <paramref name="query"/> to <paramref name="server"/>:53; the reply with the query's transaction id, or null on timeout.</summary>
    public static async Task<byte[]?> QueryUdpAsync(IPAddress server, byte[] query, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(server.AddressFamily);
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(timeout);
        try
        {
            await udp.SendAsync(query, new IPEndPoint(server, 53), timer.Token).ConfigureAwait(false);
            while (true)
            {
                var reply = (await udp.ReceiveAsync(timer.Token).ConfigureAwait(false)).Buffer;
                if (reply.Length >= 2 && reply[0] == query[0] && reply[1] == query[1])
                {
                    return reply;
                }
            }
        }
        catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>RFC 8484 POST of <paramref name="query"/> to <paramref name="url"/>; an error status or failure gives Ok false with its text.</summary>
    public static async Task<DohResult> QueryDohAsync(string url, byte[] query, CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(query) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(DnsMessage);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(DnsMessage));
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new DohResult { Error = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}" };
            }
            return new DohResult { Ok = true, Response = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false) };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return new DohResult { Error = ex.Message };
        }
    }

    /// <summary>The A and AAAA addresses in the answer section; empty when the response cannot be read.</summary>
    public static List<IPAddress> ExtractAddresses(byte[] response)
    {
        DnsMessageReader.TryParseAnswers(response, out var answers);
        return answers.Where(a => a.Type is 1 or 28).Select(a => IPAddress.Parse(a.Text!)).ToList();
    }
}
