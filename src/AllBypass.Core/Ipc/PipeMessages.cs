using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllBypass.Core.Ipc;

/// <summary>Serializer settings: <see cref="Compact"/> on the pipe, <see cref="Indented"/> for people.</summary>
public static class JsonOptions
{
    public static readonly JsonSerializerOptions Compact = new() { Converters = { new JsonStringEnumConverter() } };
    public static readonly JsonSerializerOptions Indented = new(Compact) { WriteIndented = true };
}

/// <summary>A command name and its payload, sent as one line.</summary>
public sealed class PipeRequest
{
    public string Command { get; set; } = string.Empty;
    public JsonElement? Payload { get; set; }
}

/// <summary>The service's answer to one request; <see cref="Error"/> says why when not <see cref="Ok"/>.</summary>
public sealed class PipeResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Payload { get; set; }
}

/// <summary>Payload of RemoveRule: a rule's id or its value.</summary>
public sealed class RemoveRuleRequest
{
    public string? Value { get; set; }
    public string? Id { get; set; }
}

/// <summary>Payload of TestHost.</summary>
public sealed class TestHostRequest
{
    public string Host { get; set; } = string.Empty;
}
