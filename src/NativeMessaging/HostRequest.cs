using System.Text.Json.Serialization;

namespace Evretec.LdapHost.NativeMessaging;

/// <summary>
/// Request sent by the extension, e.g. <c>{"id":"1","type":"getLdap","force":false}</c>.
/// </summary>
public sealed class HostRequest
{
    /// <summary>Echoed back in the response.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    /// <summary>Only "getLdap" is supported.</summary>
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>True skips the cache read; the fresh result is still cached.</summary>
    [JsonPropertyName("force")]
    public bool Force { get; init; }
}
