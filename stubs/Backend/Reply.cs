// Stand-in for the cashier backend: one answer of a route (status and body) and the error shape.
using System.Text.Json.Nodes;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Stubs.Backend;

/// <summary>A route's answer: HTTP status and the body to write as JSON.</summary>
public sealed record Reply(int Status, object? Body)
{
    public static Reply Ok(object? body) => new(200, body);

    /// <summary>An error the program reads as <see cref="BackendErrorDto"/>: code, Russian message, details.</summary>
    public static Reply Fail(int status, string code, string message, JsonObject? details = null)
        => new(status, new BackendErrorDto { Code = code, Message = message, Details = details });

    public static Reply NotFound(string what) => Fail(404, "NOT_FOUND", what + " не найден");
}

/// <summary>A paired device: its key, id and name, and what its last heartbeat said.</summary>
public sealed class Device(string id, string key, string name)
{
    public string Id { get; } = id;
    public string Key { get; } = key;
    public string Name { get; } = name;
    public DateTimeOffset? LastSeen { get; set; }
    public HeartbeatRequestDto? LastBeat { get; set; }
}
