/*
 * Reads worker.cfg with fallbacks. Load tries the config, then the .bak copy, then the shadow
 * file, and returns the first one that parses. When the config or .bak parses, its exact text is
 * copied to the shadow, so the shadow holds the last text that parsed. Save writes the same text
 * to the config and to .bak. Every file is written through a temp file and a move.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MaintenanceWorker.Models;

namespace MaintenanceWorker.Services;

/// <summary>
/// Učitava worker.cfg: cfg → worker.cfg.bak → sjena (kopija posljednjeg valjanog
/// čitanja, worker.cfg.sjena). GUI sprema kroz Save (cfg + bak, atomarno).
/// </summary>
public sealed class ConfigLoader
{
    /// <summary>
    /// Comments and trailing commas are accepted, so a hand-edited file that uses them still loads.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOpts = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly WorkerLog _log;

    public ConfigLoader(string path, WorkerLog log)
    {
        ConfigPath = path;
        _log = log;
    }

    public string ConfigPath { get; }
    public string BackupPath => ConfigPath + ".bak";
    private string ShadowPath => ConfigPath + ".sjena";

    /// <summary>false = ni cfg, ni bak, ni sjena nisu čitljivi.</summary>
    public bool LastLoadOk { get; private set; }

    public WorkerConfig Load()
    {
        foreach (var path in new[] { ConfigPath, BackupPath, ShadowPath })
        {
            var (cfg, text, why) = TryRead(path);
            var name = Path.GetFileName(path);
            if (cfg == null)
            {
                _log.Add($"KONFIG: '{name}' nečitljiv — {why}");
                continue;
            }
            // The shadow is not copied onto itself when it is the source.
            if (path != ShadowPath)
            {
                // A failed shadow refresh is only logged; the parsed configuration is still
                // returned.
                try { WriteAtomic(ShadowPath, text!); }
                catch (Exception ex) { _log.Add($"KONFIG: sjena nije osvježena — {ex.Message}"); }
            }
            _log.Add($"KONFIG: učitan '{name}' ({cfg.Watch.Count} nadzornih zapisa)");
            LastLoadOk = true;
            return cfg;
        }
        // All three sources failed. An empty default configuration is returned with LastLoadOk
        // false.
        LastLoadOk = false;
        _log.Add("KONFIG: nema valjane konfiguracije (cfg+bak+sjena) — prazna");
        return new WorkerConfig();
    }

    private static (WorkerConfig? Cfg, string? Text, string Why) TryRead(string path)
    {
        try
        {
            if (!File.Exists(path)) return (null, null, "ne postoji");
            var text = File.ReadAllText(path);
            var cfg = JsonSerializer.Deserialize<WorkerConfig>(text, ReadOpts);
            // A file holding only the JSON literal null deserializes to null and is reported as
            // empty.
            return cfg == null ? (null, null, "prazan") : (cfg, text, "");
        }
        catch (Exception ex) { return (null, null, ex.Message); }
    }

    /// <summary>GUI: zapis konfiguracije i njezine kopije; motor je ponovno učita na promjenu.</summary>
    public void Save(WorkerConfig cfg)
    {
        var text = JsonSerializer.Serialize(cfg, WriteOpts);
        // The config is written before .bak. If the .bak write throws, the new config is already
        // in place and the exception reaches the caller.
        WriteAtomic(ConfigPath, text);
        WriteAtomic(BackupPath, text);
        _log.Add("KONFIG: spremljeno");
    }

    private static void WriteAtomic(string path, string text)
    {
        // The move replaces the target in one step, so readers never see a half-written file. A
        // failed write can leave the .tmp file behind.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}
