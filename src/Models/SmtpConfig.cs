using System.Text.Json.Serialization;

namespace MaintenanceWorker.Models;

/// <summary>Globalni SMTP za sve mail akcije.</summary>
public sealed class SmtpConfig
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 25;

    [JsonPropertyName("ssl")]
    public bool Ssl { get; set; }

    [JsonPropertyName("user")]
    public string? User { get; set; }

    /// <summary>Lozinka: obična ili šifrirana (SecretBox).</summary>
    [JsonPropertyName("pass")]
    public string? Pass { get; set; }

    [JsonPropertyName("from")]
    public string? From { get; set; }

    /// <summary>Default primatelj (više adresa sa ; ili ,).</summary>
    [JsonPropertyName("to")]
    public string? To { get; set; }
}
