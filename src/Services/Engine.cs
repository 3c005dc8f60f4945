/*
 * Runs a background maintenance loop on a two-second timer. Each tick reloads worker.cfg when its
 * UTC write time changes, turns cmd.* files in the base directory into calls on the WatchRunner,
 * and writes a status snapshot. On every fifteenth tick that gets that far, it checks the config,
 * its backup, dnevnik.json and worker.log. The last text of each that passed validation is kept in
 * memory, and that copy is written back when a file later goes missing or fails validation. The
 * constructor loads the config before building the runner and the audit, because both receive it
 * through ApplyConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using MaintenanceWorker.Models;

namespace MaintenanceWorker.Services;

/// <summary>
/// Budni motor — petlja od 2s:
/// - reload konfiguracije na mtime promjenu (mamac cfg = ALARM + zadrži posljednju valjanu)
/// - obrada komandi (cmd.*)
/// - svakih ~30s integritet radnih datoteka: JSON → parse, log → format,
///   ispravna se pamti, neispravna se zamijeni kopijom (ZAŠTITA + mail)
/// </summary>
public sealed class Engine : IDisposable
{
    private readonly WorkerLog _log;
    private readonly ConfigLoader _loader;
    private readonly WatchRunner _runner;
    private readonly StatusStore _statusStore;
    private readonly AuditDiagnostics _audit;
    private readonly string _baseDir;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Volatile so that a Tick running on a thread-pool thread sees the flag that Stop sets.
    /// </summary>
    private volatile bool _stopped;

    private WorkerConfig _config;
    /// <summary>
    /// Compared by equality, so any change of the write time triggers a reload, even one that moves
    /// it backwards.
    /// </summary>
    private DateTime _configMtime;
    private readonly MailService _mail;
    /// <summary>
    /// Counts the ticks that reached the integrity step; it is reset to zero at 15.
    /// </summary>
    private int _integrityTicks;
    /// <summary>
    /// Holds the last text per path that passed validation, and RestoreFile writes from it. It is
    /// filled only by a successful read, so a file that is already invalid at its first check has
    /// nothing to restore from.
    /// </summary>
    private readonly Dictionary<string, string> _golden = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the paths already logged as having no in-memory copy. A path is removed when its file
    /// validates again, so the warning appears once per episode.
    /// </summary>
    private readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the paths already mailed about for the current problem. A path is cleared only when
    /// its file validates again, so one corruption gives one mail.
    /// </summary>
    private readonly HashSet<string> _mailed = new(StringComparer.OrdinalIgnoreCase);

    public Engine(WorkerLog log)
    {
        _log = log;
        _baseDir = AppContext.BaseDirectory;
        _loader = new ConfigLoader(Path.Combine(_baseDir, "worker.cfg"), log);
        _config = _loader.Load();
        // Recorded right after loading, so the first tick does not reload the same file again.
        _configMtime = ConfigMtime();
        _mail = new MailService(log);
        _runner = new WatchRunner(log);
        _runner.ApplyConfig(_config);
        _statusStore = new StatusStore(_baseDir);
        // Writes a first status snapshot before the timer runs.
        WriteStatus();

        _audit = new AuditDiagnostics(_baseDir, log, null);
        // The audit receives the same merged config that CheckConfigChanged reapplies after each
        // reload.
        _audit.ApplyConfig(EffectiveAuditConfig(_config));

        _log.Add($"SERVIS: pokrenut, {_config.Watch.Count} nadzornih zapisa");
        // The first tick fires after 2 s, then every 2 s.
        _timer = new System.Threading.Timer(Tick, null,
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>Korisničko (eksplicitno) + derivirano (iz konfiguracije) = efektivna
    /// konfiguracija audita.</summary>
    private AuditDiagnosticConfig EffectiveAuditConfig(WorkerConfig cfg)
    {
        // A missing AuditDiagnostics section gives default flags. The directories are always
        // recomputed by DeriveRoots rather than taken from the user section.
        var user = cfg.AuditDiagnostics ?? new AuditDiagnosticConfig();
        return new AuditDiagnosticConfig
        {
            Enabled = user.Enabled,
            MaintainSacl = user.MaintainSacl,
            EnsurePolicy = user.EnsurePolicy,
            CreationMarginMs = user.CreationMarginMs,
            Directories = AuditDiagnostics.DeriveRoots(cfg, _baseDir,
                note => _log.Add("AUDIT: " + note)),
        };
    }

    private DateTime ConfigMtime()
    {
        // A missing file does not throw here: .NET returns a fixed 1601 UTC date, which differs
        // from the stored time, so deletion is noticed once.
        try { return File.GetLastWriteTimeUtc(_loader.ConfigPath); }
        catch { return DateTime.MinValue; }
    }

    private void Tick(object? state)
    {
        // Once Stop has run, any pending callback returns at once.
        if (_stopped) return;
        try
        {
            CheckConfigChanged();
            ProcessCommands();
            WriteStatus();
            if (++_integrityTicks >= 15)  // ~30s (15 × 2s)
            {
                _integrityTicks = 0;
                VerifyFileIntegrity();
            }
        }
        catch (Exception ex)
        {
            // An exception skips the rest of this tick only. It is logged, the timer keeps
            // running, and the next tick tries again.
            _log.Add("SERVIS: greška u petlji: " + ex.Message);
        }
    }

    private void CheckConfigChanged()
    {
        var mtime = ConfigMtime();
        if (mtime == _configMtime) return;
        // Stored before the checks below, so a deleted or unreadable file raises its alarm once
        // per change rather than on every tick.
        _configMtime = mtime;

        if (!File.Exists(_loader.ConfigPath))
        {
            _log.Add("ALARM: konfiguracija obrisana (mamac)");
            return;
        }

        _log.Add("KONFIG: promjena detektirana — reload");
        var cfg = _loader.Load();
        // A failed load is rejected only while the current config has at least one watch entry.
        // With zero entries, whatever Load returned is adopted.
        if (!_loader.LastLoadOk && _config.Watch.Count > 0)
        {
            _log.Add("ALARM: konfiguracija nečitljiva (cfg+bak+sjena) — zadržavam posljednju valjanu");
            return;
        }
        _config = cfg;
        // Runner first, then audit, the same order as in the constructor.
        _runner.ApplyConfig(_config);
        _audit.ApplyConfig(EffectiveAuditConfig(_config));
    }

    /// <summary>Samoiscjeljenje radnih datoteka (konfiguracija, njezina kopija,
    /// dnevnik i log). Ispravna se pamti u memoriji; neispravna ili nedostajuća
    /// se zamijeni memorijskom kopijom. ZASTITA u logu + MAIL (jednom po korupciji).</summary>
    private void VerifyFileIntegrity()
    {
        VerifyFile(_loader.ConfigPath, IsValidJson);
        VerifyFile(_loader.BackupPath, IsValidJson);
        VerifyFile(Path.Combine(_baseDir, "dnevnik.json"), IsValidJson);
        VerifyFile(Path.Combine(_baseDir, "worker.log"), IsValidLog);
    }

    /// <summary>
    /// Allows comments and trailing commas, so a hand-edited config containing them still counts as
    /// valid.
    /// </summary>
    private static readonly JsonDocumentOptions JsonDocOpts = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static bool IsValidJson(string text)
    {
        // An empty JSON file counts as corrupt and gets restored.
        if (text.Length == 0) return false;
        // The parsed document is not used; only whether parsing throws matters.
        try { JsonDocument.Parse(text, JsonDocOpts); return true; }
        catch { return false; }
    }

    /// <summary>Format loga: 'yyyy-MM-dd HH:mm:ss poruka'.</summary>
    private static bool IsValidLog(string text)
    {
        // 19 = duljina 'yyyy-MM-dd HH:mm:ss'
        if (text.Length == 0) return true;  // prazan log je legitiman
        // Checks only the timestamp shape at the start of the text (positions 0, 4, 7, 10, 13 and
        // 16). Text of exactly 19 characters fails because at least one message character is
        // required. Later lines are not examined.
        return text.Length > 19
               && char.IsDigit(text[0]) && text[4] == '-' && text[7] == '-'
               && text[10] == ' ' && text[13] == ':' && text[16] == ':';
    }

    private void VerifyFile(string path, Func<string, bool> valid)
    {
        string text;
        try
        {
            // A missing file goes straight to restore without a read.
            if (!File.Exists(path)) { RestoreFile(path, "nedostaje"); return; }
            text = File.ReadAllText(path);
        }
        catch { return; }  // privremeno zauzeta — sljedeći ciklus

        if (valid(text))
        {
            // A valid read refreshes the golden copy and clears both flags, so a later corruption
            // is logged and mailed again.
            _golden[path] = text;
            _warned.Remove(path);
            _mailed.Remove(path);
            return;
        }
        RestoreFile(path, "korumpirana");
    }

    private void RestoreFile(string path, string why)
    {
        string name = Path.GetFileName(path);

        if (!_golden.TryGetValue(path, out var good))
        {
            // With no golden copy there is nothing to write; only the warning is logged, once per
            // episode.
            if (_warned.Add(path))
                _log.Add($"ZASTITA: '{name}' {why}; nema memorijske kopije");
            return;
        }

        string outcome;
        try
        {
            // The text is written to a .tmp file and then moved over the target, so the target is
            // never left half written.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, good);
            File.Move(tmp, path, overwrite: true);
            outcome = "obnovljena iz memorije";
            _log.Add($"ZASTITA: '{name}' {outcome} ({why})");
        }
        catch (Exception ex)
        {
            outcome = "obnova nije uspjela: " + ex.Message;
            _log.Add($"ZASTITA: '{name}' {outcome}");
        }

        // Mails whether the restore succeeded or failed. After a successful restore, the next pass
        // reads a valid file and clears the flag.
        if (_mailed.Add(path))
        {
            var b = new StringBuilder();
            b.AppendLine("MaintenanceWorker — samoiscjeljenje radne datoteke");
            b.AppendLine(new string('-', 40));
            b.AppendLine($"Vrijeme:   {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            b.AppendLine($"Računalo:  {Environment.MachineName}");
            b.AppendLine($"Datoteka:  {name}");
            b.AppendLine($"Razlog:    {why}");
            b.Append($"Ishod:     {outcome}");
            // A null override sends to the recipient in the current config's SMTP section.
            _mail.Send(_config.Smtp, null,
                $"MaintenanceWorker ZAŠTITA @ {Environment.MachineName}", b.ToString());
        }
    }

    private void ProcessCommands()
    {
        // Each file is deleted before it is acted on, so a command runs at most once. If deletion
        // fails, the command is left for the next tick.
        foreach (var cmd in Directory.EnumerateFiles(_baseDir, "cmd.*"))
        {
            var fileName = Path.GetFileName(cmd);
            try { File.Delete(cmd); }
            catch { continue; } // zauzeta, ide idući put

            _log.Add($"NAREDBA: primljena '{fileName}'");
            var low = fileName.ToLowerInvariant();
            // The prefix is matched on the lowercased name, but the argument comes from the
            // original name, so "cmd.reset.Pump1" passes "Pump1". A bare "cmd.reset." falls
            // through to the unknown-command default.
            if (low.StartsWith("cmd.reset.") && low.Length > "cmd.reset.".Length)
                _runner.ResetEntry(fileName.Substring("cmd.reset.".Length));
            else if (low.StartsWith("cmd.sim.") && low.Length > "cmd.sim.".Length)
                _runner.Simulate(fileName.Substring("cmd.sim.".Length));
            else if (low.StartsWith("cmd.ukini-sve"))
                _runner.UkiniSve(fileName.Length > "cmd.ukini-sve.".Length
                    ? fileName.Substring("cmd.ukini-sve.".Length) : null);
            else if (low.StartsWith("cmd.ukini.")
                     && int.TryParse(fileName.Substring("cmd.ukini.".Length), out int id))
                _runner.Ukini(id);
            else switch (low)
            {
                case "cmd.panic": _runner.Panic(); break;
                case "cmd.reset": _runner.ResetAll(); break;
                case "cmd.testmail": _runner.TestMail(); break;
                case "cmd.provjeri": _runner.Provjeri(); break;
                default: _log.Add($"NAREDBA: nepoznata '{fileName}' — ignoriram"); break;
            }
        }
    }

    public void Stop()
    {
        _stopped = true;
        // Stops further callbacks. A tick already in progress sees _stopped only at its next
        // start.
        _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        _audit.Dispose();
        var s = _runner.Snapshot();
        s.Engine = "stopped";
        // Bit 0 of the policy value decides on or off. A failure to read it is reported as
        // unavailable rather than thrown.
        try { s.AuditPolicy = (AuditObjectSecurity.ReadPolicy() & 1u) != 0 ? "ukljucena" : "iskljucena"; } catch { s.AuditPolicy = "nedostupna"; }
        _statusStore.Write(s);
    }

    private void WriteStatus()
    {
        var s = _runner.Snapshot();
        try { s.AuditPolicy = (AuditObjectSecurity.ReadPolicy() & 1u) != 0 ? "ukljucena" : "iskljucena"; } catch { s.AuditPolicy = "nedostupna"; }
        _statusStore.Write(s);
    }

    public void Dispose()
    {
        // Stop runs first, so the final "stopped" snapshot is written before the timer and the
        // runner are disposed.
        Stop();
        _timer.Dispose();
        _runner.Dispose();
    }
}
