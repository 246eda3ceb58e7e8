/*
 * Data shapes for the remote-support viewer: RemoteMessage, SessionListResponse and HostInfo map
 * server JSON through explicit property names, while HostEntry is the viewer's own per-host
 * record. HostInfo gives LastSeen as a number, but HostEntry holds a DateTime, so copying one into
 * the other needs a conversion.
 */
using System.Text.Json.Serialization;

// Mensaje que el servidor reenvía al visor (frame, status, file, clipboard)
public class RemoteMessage
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("data")] public string? Data { get; set; }
    /// <summary>
    /// A message without "ts" keeps 0 here.
    /// </summary>
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("dataUrl")] public string? DataUrl { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
}

// Respuesta de GET /api/remote-support/sessions
public class SessionListResponse
{
    /// <summary>
    /// A response without "hosts" leaves this null rather than an empty list.
    /// </summary>
    [JsonPropertyName("hosts")] public List<HostInfo>? Hosts { get; set; }
}

public class HostInfo
{
    [JsonPropertyName("pin")] public string? Pin { get; set; }
    [JsonPropertyName("deviceName")] public string? DeviceName { get; set; }
    [JsonPropertyName("clientCode")] public string? ClientCode { get; set; }
    [JsonPropertyName("clientName")] public string? ClientName { get; set; }
    [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("lastSeen")] public long LastSeen { get; set; }
    [JsonPropertyName("isOnline")] public bool IsOnline { get; set; }
}

// Registro propio del visor de cada host conocido
public class HostEntry
{
    public HostEntry(string pin)
    {
        Pin = pin;
    }

    /// <summary>
    /// Pin has no setter, so it stays as passed to the constructor; the text fields below start
    /// empty rather than null.
    /// </summary>
    public string Pin { get; }
    public string DeviceName { get; set; } = "";
    public string ClientCode { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string? ExpiresAt { get; set; }
    public DateTime LastSeen { get; set; }
    public bool IsOnline { get; set; }
}
