using System.Text.Json.Serialization;

namespace MaintenanceWorker.Models;

/// <summary>Host koji ostaje dostupan kad izoliraj blokira outbound.</summary>
public sealed class AdminPristup
{
    /// <summary>Ime, IP ili CIDR.</summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    /// <summary>"22/TCP,3389"; prazno = svi portovi.</summary>
    [JsonPropertyName("portovi")]
    public string Portovi { get; set; } = "";
}
