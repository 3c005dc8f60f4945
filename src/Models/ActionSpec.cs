/*
 * Holds one action of an entry, plan or recovery list. Type selects what runs and Target what it
 * acts on; To, Subject, Body and TailLines are used only by mail. The attributes fix the JSON
 * names, so renaming a property does not change the stored format.
 */
using System.Text.Json.Serialization;

namespace MaintenanceWorker.Models;

/// <summary>Jedna akcija zapisa, plana ili oporavka.</summary>
public sealed class ActionSpec
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("target")]
    public string? Target { get; set; }

    [JsonPropertyName("to")]
    public string? To { get; set; }

    [JsonPropertyName("subject")]
    public string? Subject { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }

    /// <summary>Mail: zadnjih N linija dirnutog fajla.</summary>
    [JsonPropertyName("tail")]
    public int? TailLines { get; set; }
}
