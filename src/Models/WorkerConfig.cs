using System.Text.Json;
using System.Text.Json.Serialization;

namespace MaintenanceWorker.Models;

/// <summary>
/// JSON keys are the Croatian names in the attributes. Every list and dictionary defaults to empty,
/// so a missing section reads as empty, not null.
/// </summary>
public sealed class WorkerConfig
{
    /// <summary>
    /// Absent "smtp" leaves this null.
    /// </summary>
    [JsonPropertyName("smtp")]
    public SmtpConfig? Smtp { get; set; }

    [JsonPropertyName("audit-dijagnostika")]
    public AuditDiagnosticConfig AuditDiagnostics { get; set; } = new();

    [JsonPropertyName("nadzor")]
    public List<WatchEntry> Watch { get; set; } = new();

    [JsonPropertyName("sync-programi")]
    public List<SyncProgram> SyncProgrami { get; set; } = new();

    [JsonPropertyName("diskovi")]
    public List<ZasticeniDisk> Diskovi { get; set; } = new();

    [JsonPropertyName("admin-pristup")]
    public List<AdminPristup> AdminPristup { get; set; } = new();

    /// <summary>
    /// Keyed by plan name. A derived recovery step refers to "OPORAVAK:" plus the panic plan's name
    /// without "PANIKA:", so that key must exist here for the step to name a real plan.
    /// </summary>
    [JsonPropertyName("planovi")]
    public Dictionary<string, List<ActionSpec>> Planovi { get; set; } = new();
}

/// <summary>
/// Sve postavke opcionalnog audit nadzora.
/// </summary>
public sealed class AuditDiagnosticConfig
{
    [JsonPropertyName("ukljuceno")]
    public bool Enabled { get; set; }

    [JsonPropertyName("mape")]
    public List<string> Directories { get; set; } = new();

    [JsonPropertyName("odrzavaj-sacl")]
    public bool MaintainSacl { get; set; }

    [JsonPropertyName("postavi-audit-politiku")]
    public bool EnsurePolicy { get; set; }

    /// <summary>
    /// A missing key gives 100 ms, not zero.
    /// </summary>
    [JsonPropertyName("razmak-kreiranja-ms")]
    public int CreationMarginMs { get; set; } = 100;
}

/// <summary>
/// Jedna stavka u admin listi "zaštićeni diskovi".
/// </summary>
public sealed class ZasticeniDisk
{
    [JsonPropertyName("mount")]
    public string? Mount { get; set; }

    [JsonPropertyName("oznaka")]
    public string? Oznaka { get; set; }

    [JsonPropertyName("slovo")]
    public string Slovo { get; set; } = "";

    /// <summary>
    /// Defaults to true, so a listed disk is protected unless the key is explicitly false.
    /// </summary>
    [JsonPropertyName("zastiti")]
    public bool Zastiti { get; set; } = true;

    /// <summary>
    /// A missing key gives "unmount".
    /// </summary>
    [JsonPropertyName("razina")]
    public string Razina { get; set; } = "unmount";
}

/// <summary>
/// Jedan program čiji se sync može zaustaviti.
/// </summary>
public sealed class SyncProgram
{
    [JsonPropertyName("ime")]
    public string Ime { get; set; } = "";

    [JsonPropertyName("proces")]
    public string? Proces { get; set; }

    [JsonPropertyName("pokreni")]
    public string? Pokreni { get; set; }

    [JsonPropertyName("autostart")]
    public List<string> Autostart { get; set; } = new();

    [JsonPropertyName("servisi")]
    public List<string> Servisi { get; set; } = new();

    /// <summary>
    /// Defaults to true, so the process is killed unless the config says otherwise.
    /// </summary>
    [JsonPropertyName("ubij")]
    public bool Ubij { get; set; } = true;

    /// <summary>Naknadna opcija; default true da di god nema upisano, ponašanje ostane isto kao prije.</summary>
    [JsonPropertyName("autostartStop")]
    public bool AutostartStop { get; set; } = true;

    [JsonPropertyName("firewall")]
    public bool Firewall { get; set; }
}

public sealed class WatchEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("service")]
    public string? Service { get; set; }

    /// <summary>
    /// A missing key gives "mapa".
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "mapa"; // mapa | datoteka | servis

    /// <summary>Za type = mapa: filter naziva (*, *.log …). Za type = datoteka: stvarni naziv datoteke, iz path.</summary>
    [JsonPropertyName("match")]
    public string Match { get; set; } = "*";

    [JsonPropertyName("on")]
    public List<string> On { get; set; } = new();

    [JsonPropertyName("akcije")]
    public List<ActionSpec> Actions { get; set; } = new();

    /// <summary>
    /// Korektivne akcije za povratak u zdravo stanje.
    /// </summary>
    [JsonPropertyName("oporavak")]
    public List<ActionSpec> OnReset { get; set; } = new();

    /// <summary>Zasun: kad se jednom okine, ostaje okinut dok se ne klikne RESET.</summary>
    [JsonPropertyName("zasun")]
    public bool Latch { get; set; }

    /// <summary>
    /// Defaults to false when the key is absent.
    /// </summary>
    [JsonPropertyName("sacekaj-slobodan")]
    public bool WaitForFree { get; set; }
}
