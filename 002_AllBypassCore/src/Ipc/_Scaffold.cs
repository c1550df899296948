// TEMPORARY signatures so the tree compiles; the Ipc helper replaces this file.
using System.Text.Json;
namespace AllBypass.Core.Ipc;
public sealed class PipeResponse { public bool Ok { get; set; } public string? Error { get; set; } public JsonElement? Payload { get; set; } }
public sealed class PipeClient : IDisposable
{
    public const string PipeName = "AllBypass";
    public Task<PipeResponse> SendAsync(string command, object? payload = null) => throw new NotImplementedException();
    public Task<T?> SendPayloadAsync<T>(string command, object? payload = null) => throw new NotImplementedException();
    public void Dispose() { }
}
public sealed class RemoveRuleRequest { public string? Value { get; set; } public string? Id { get; set; } }
public sealed class TestHostRequest { public string Host { get; set; } = ""; }
public static class JsonOptions { public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true }; }
