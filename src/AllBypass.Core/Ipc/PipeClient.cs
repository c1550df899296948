using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace AllBypass.Core.Ipc;

/// <summary>
/// One exchange with the All Bypass service over its named pipe: a JSON request line, a JSON response line.
/// </summary>
public sealed class PipeClient : IDisposable
{
    /// <summary>The service's pipe name; the service listens on the same constant.</summary>
    public const string PipeName = "AllBypass";

    private readonly NamedPipeClientStream _pipe = new(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

    /// <summary>Connects within two seconds, else throws saying the service is not running.</summary>
    public PipeClient()
    {
        try
        {
            // On Unix a socket file left by a killed service refuses until the timeout, as does no file.
            _pipe.Connect(2000);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            _pipe.Dispose();
            throw new IOException("The All Bypass service is not running (nothing answers on its pipe).", ex);
        }
    }

    /// <summary>Sends <paramref name="command"/> with its payload and returns the service's response.</summary>
    public async Task<PipeResponse> SendAsync(string command, object? payload = null)
    {
        var request = new PipeRequest
        {
            Command = command,
            Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, JsonOptions.Compact),
        };
        await _pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, JsonOptions.Compact) + "\n")).ConfigureAwait(false);
        var line = await new StreamReader(_pipe, Encoding.UTF8).ReadLineAsync().ConfigureAwait(false)
            ?? throw new IOException("The All Bypass service closed the pipe without answering.");
        return JsonSerializer.Deserialize<PipeResponse>(line, JsonOptions.Compact)!;
    }

    /// <summary>Sends a command and returns its payload as <typeparamref name="T"/>; throws with the service's error.</summary>
    public async Task<T?> SendPayloadAsync<T>(string command, object? payload = null)
    {
        var response = await SendAsync(command, payload).ConfigureAwait(false);
        if (!response.Ok)
        {
            throw new InvalidOperationException(response.Error);
        }

        return response.Payload is { } element ? element.Deserialize<T>(JsonOptions.Compact) : default;
    }

    public void Dispose() => _pipe.Dispose();
}
