namespace MaintenanceWorker.Models;

/// <summary>Jedan zapis Dnevnika (dnevnik.json).</summary>
public sealed class DnevnikEntry
{
    public int Id { get; set; }
    public DateTime Vrijeme { get; set; }
    /// <summary>Ime nadzornog zapisa koji je akciju pokrenuo.</summary>
    public string Zapis { get; set; } = "";
    public string Tip { get; set; } = "";
    public string? Target { get; set; }
    public bool Ukinjivo { get; set; }
    public bool Ukinjeno { get; set; }
    /// <summary>Podaci za ukidanje (autostart, servis, pravilo, slovo…).</summary>
    public Dictionary<string, string>? Povratak { get; set; }
}
