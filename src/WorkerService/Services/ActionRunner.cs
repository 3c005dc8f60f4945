/*
 * Carries out the actions configured on watch entries and on named plans. Run and RunReset walk an
 * entry's action list and pass each step to Execute, which substitutes context variables into the
 * target and dispatches on the lower-cased type name. The targets are process, service, firewall,
 * disk, mail and autostart helpers, or ExecuteSim, which only logs what would happen. Helpers that
 * change the system write a Dnevnik journal entry; reversible entries carry a Povratak dictionary
 * that Ukini later reads to run the inverse. Until SetConfig is called, _cfg is a default
 * WorkerConfig and _smtp is null. Frozen process ids and offline disk numbers persist in JSON
 * files under the application directory so later calls can undo them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

using System.Text.Json;
using MaintenanceWorker.Models;
namespace MaintenanceWorker.Services;

/// <summary>Izvršava akcije okidnih pravila uz zamjenu kontekstnih varijabli
/// ({file}, {name}, {basename}, {time}).</summary>
public sealed class ActionRunner
{
    readonly WorkerLog _log;
    readonly MailService _mail;
    readonly AutostartManager _autostart;
    /// <summary>
    /// Journal that the changing actions write to; Ukini, UkiniSve and DnevnikRead read it back.
    /// </summary>
    readonly Dnevnik _dnevnik;
    /// <summary>
    /// Application base directory; the journal, smrznuti.json, disk-offline.json and
    /// mount-snapshot.txt are all placed under it.
    /// </summary>
    readonly string _baseDir;
    /// <summary>
    /// Null until SetConfig runs, or when the config has no Smtp section; TestMail and SendMail
    /// pass it to MailService as it stands, while Isolate and ValidateConfig check it for null
    /// first.
    /// </summary>
    SmtpConfig? _smtp;
    /// <summary>
    /// Starts as a default WorkerConfig, so code that reads Planovi, Diskovi, Watch or SyncProgrami
    /// before SetConfig does not meet a null config.
    /// </summary>
    WorkerConfig _cfg = new();
    /// <summary>
    /// Raised by UnmountDisks and RemountDisks once their target list is non-empty and before any
    /// disk is touched. The remount path taken by Ukini calls RemountDisk directly and does not
    /// raise it.
    /// </summary>
    public Action? OnMountIntent;
    /// <summary>
    /// Replaces both the SMTP settings and the whole config in one call; actions started afterwards
    /// read the new values.
    /// </summary>
    public void SetConfig(WorkerConfig cfg) { _smtp = cfg.Smtp; _cfg = cfg; }

    /// <summary>
    /// Builds the mail, autostart and journal helpers from the same log and the application base
    /// directory.
    /// </summary>
    public ActionRunner(WorkerLog log)
    {
        _log = log;
        _mail = new MailService(log);
        _baseDir = AppContext.BaseDirectory;
        _autostart = new AutostartManager(log, _baseDir);
        _dnevnik = new Dnevnik(_baseDir);
    }

    /// <summary>
    /// Process names that ubij-drzaca and smrzni-drzaca skip. They are compared case-insensitively
    /// and exactly against the process name, which carries no extension, so 'svchost' matches a
    /// running svchost.
    /// </summary>
    static readonly string[] CriticalProc = { "System", "svchost", "lsass", "csrss", "smss",
        "wininit", "winlogon", "services", "lsm", "dcomlaunch", "rpcss", "dwm" };

    /// <summary>
    /// Runs every action of an entry in order. With nameOverride, a copy of the entry is made with
    /// that name and with Path set to the triggering file, so log prefixes and {name} use the
    /// override and the original entry is left unchanged. donePlans is shared across calls by
    /// whoever passes it in: an izvrsi-plan target already in the set is skipped, so a plan named
    /// by several entries in one panic runs once. When donePlans is null, plans are not
    /// deduplicated.
    /// </summary>
    public void Run(WatchEntry entry, string file, HashSet<string>? donePlans = null, string? nameOverride = null, bool sim = false)
    {
        if (nameOverride != null)
            entry = new WatchEntry
            {
                Name = nameOverride, Type = entry.Type, Path = file, Match = entry.Match,
                Service = entry.Service, On = entry.On, Latch = entry.Latch,
                WaitForFree = entry.WaitForFree, Actions = entry.Actions, OnReset = entry.OnReset       
            };
        foreach (var a in entry.Actions)
        {
            if (donePlans != null && a.Type.Equals("izvrsi-plan", StringComparison.OrdinalIgnoreCase))
            {
                // HashSet.Add returns false for a name already seen. A missing target is keyed as
                // the empty string, so two target-less plan actions count as duplicates of each
                // other.
                if (!donePlans.Add(a.Target ?? "")) { _log.Add($"AKCIJA '{entry.Name}': plan {a.Target} " +
                    "već izvršen u ovoj panici — preskačem"); continue; }
            }
            Execute(entry, a, file, sim: sim);
        }
    }
    /// <summary>Akcije pri povratku događaja (Latch).</summary>
    public void RunReset(WatchEntry entry, string? file, DateTime? trigger, bool sim = false)
    {
        // Runs OnReset instead of Actions. A null file becomes the literal '(reset)', which
        // SendMail and HolderFiles recognise by its leading parenthesis as no real path. The
        // trigger time is passed on, so {time} shows when the event fired rather than the moment
        // of the reset.
        foreach (var a in entry.OnReset)
            Execute(entry, a, file ?? "(reset)", reset: true, trigger: trigger, sim: sim);
    }
    /// <summary>
    /// Runs a named plan from _cfg.Planovi step by step through Execute. Nested izvrsi-plan steps
    /// are logged and skipped rather than followed, so a plan cannot recurse into itself or into
    /// another plan. The reset, trigger and sim flags pass through unchanged, so a simulated plan
    /// stays simulated.
    /// </summary>
    void RunPlan(WatchEntry entry, string? planName, string file, bool reset, DateTime? trigger, bool sim = false)
    {
        // An empty name, or one absent from Planovi, is logged and nothing runs; key matching
        // follows the comparer the Planovi dictionary was built with.
        if (string.IsNullOrEmpty(planName) || !_cfg.Planovi.TryGetValue(planName, out var steps))
        {
            _log.Add($"AKCIJA '{entry.Name}': izvrsi-plan '{planName}' — nepoznat plan");
            return;
        }
        _log.Add($"AKCIJA '{entry.Name}': izvrsi-plan {planName} ({steps.Count} koraka)");
        // Only real runs are journalled. The plan entry itself is not reversible, and each of its
        // steps journals its own changes.
        if (!sim) Journal(entry, "plan", planName!, false);   // zapis u Dnevnik
        foreach (var step in steps)
            if (step.Type.Equals("izvrsi-plan", StringComparison.OrdinalIgnoreCase))
                _log.Add($"AKCIJA '{entry.Name}': plan {planName} sadrzi izvrsi-plan — preskočeno");
            else Execute(entry, step, file, reset, trigger, sim);
    }
    /// <summary>
    /// Sends a fixed test message. A null recipient is handed to MailService with the configured
    /// SMTP settings, and the body reports how many watch entries are configured.
    /// </summary>
    public void TestMail()
    {
        var sb = new StringBuilder();
        sb.AppendLine("MaintenanceWorker — testna poruka");
        sb.AppendLine(new string('-', 40));
        sb.AppendLine($"Vrijeme:   {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        sb.AppendLine($"Računalo:  {Environment.MachineName}");
        sb.AppendLine($"Zapisa:    {_cfg.Watch.Count}");
        sb.AppendLine();
        sb.Append("Sve je u redu — ovo je samo provjera SMTP postavki.");
        _mail.Send(_smtp, null, "MaintenanceWorker — test @ " + Environment.MachineName, sb.ToString());
    }
    /// <summary>
    /// Central dispatch for one action. target is Target with context variables substituted once up
    /// front; pokreni uses SubCmd instead, so file names are quoted for cmd.exe. Every branch runs
    /// inside one try, so an exception in any action is logged with its type and does not stop the
    /// remaining actions of Run or RunPlan. Type matching is case-insensitive through
    /// ToLowerInvariant.
    /// </summary>
    void Execute(WatchEntry entry, ActionSpec a, string file, bool reset = false, DateTime? trigger = null, bool sim = false)
    {
        var target = Sub(a.Target, entry, file, trigger);
        try
        {
            // Simulation returns before the switch, so no branch below runs when sim is true.
            if (sim) { ExecuteSim(entry, a, file, target!, reset, trigger); return; }
            switch (a.Type.ToLowerInvariant())
            {
                case "mail":  SendMail(entry, a, file, reset, trigger); break;
                // SubCmd wraps {file} and {basename} in quotes for cmd.exe, so a path with spaces
                // such as C:\My Docs\a.txt reaches the command as one argument.
                case "pokreni": RunCmd(entry, SubCmd(a.Target, entry, file, trigger)!); break;
                case "ubij": Kill(entry, target!); break;
                // ubij-drzaca ignores Target. It works from the triggering file and, for folder
                // entries, from the files under the watched folder.
                case "ubij-drzaca": KillHandle(entry, file); break;
                case "onemoguci-autostart":
                    // Disabling is journalled as reversible, with the autostart name stored in
                    // Povratak for Ukini to pass to Enable; enabling below is journalled as not
                    // reversible.
                    if (target != null) { _autostart.Disable(target); Journal(entry, "autostart-off", target, true, new() { ["autostart"] = target }); } else _log.Add($"AKCIJA '{entry.Name}': onemoguci-autostart bez targeta");
                    break;
                case "omoguci-autostart":
                    if (target != null) { _autostart.Enable(target); Journal(entry, "autostart-on", target, false); } else _log.Add($"AKCIJA '{entry.Name}': omoguci-autostart bez targeta");
                    break;
                case "zaustavi-sync": StopSync(entry, target); break;
                case "vrati-sync": RestoreSync(entry, target); break;
                case "blokiraj-sync": BlockSync(entry, target); break;
                // Removes every rule whose display name starts with MW-, not only the sync rules,
                // so disk, SMB-inbound and isolation rules are removed as well.
                case "odblokiraj-sync": FirewallDeleteAll(entry); break;
                case "odmontiraj": UnmountDisks(entry, target); break;
                case "montiraj": RemountDisks(entry, target); break;
                case "izoliraj": Isolate(entry); break;
                // journal: true separates the direct action from Ukini, which lifts isolation
                // without writing a new journal entry.
                case "odizoliraj": LiftIsolation(entry, journal: true); break;
                case "blokiraj-share": SmbBlock(entry); break;
                case "odblokiraj-share":
                    // Writes a non-reversible journal entry; the matching share-block entry stays
                    // unmarked in Dnevnik, because only Ukini marks entries as undone.
                    FirewallDelete(entry, "MW-smb-in"); Journal(entry, "share-unblock", "MW-smb-in", false); break;
                case "smrzni-drzaca": FreezeHandle(entry, file); break;
                case "odmrzni": ResumeFrozen(entry); break;
                // RunPlan itself skips izvrsi-plan steps, so this case is reached only from Run or
                // RunReset.
                case "izvrsi-plan": RunPlan(entry, target, file, reset, trigger); break;
                default: _log.Add($"AKCIJA '{entry.Name}': nepoznat tip '{a.Type}'"); break;
            }
        }
        catch (Exception ex) { _log.Add($"AKCIJA '{entry.Name}': {a.Type} greška: {ex.Message}"); }
    }

    /// <summary>Suhi prolaz: opisuje što bi se izvršilo, ništa ne dira.</summary>
    void ExecuteSim(WatchEntry entry, ActionSpec a, string file, string target, bool reset, DateTime? trigger)
    {
        // Checks each type in turn and logs a description prefixed with AKCIJA SIM. Only read-only
        // lookups run here: Restart Manager holders, DNS and the frozen list.
        string pre = $"AKCIJA SIM '{entry.Name}'";
        var type = a.Type.ToLowerInvariant();
        // Mail is the one type that is actually sent during simulation; sim adds [TEST] to the
        // subject and skips the journal.
        if (type == "mail") { SendMail(entry, a, file, reset, trigger, sim: true); return; }
        if (type == "pokreni") { _log.Add($"{pre}: pokreni — bi izvršio: " + target); return; }
        if (type == "ubij") { _log.Add($"{pre}: ubij — bi ugasio " + target); return; }
        // Previews the same holder lookup the real actions use, listing name and pid. Neither the
        // runner's own pid nor the CriticalProc names are filtered out here, so the list can
        // include processes the real action would skip.
        if (type is "ubij-drzaca" or "smrzni-drzaca")
        {
            var files = HolderFiles(entry, file);
            var holders = HoldersFor(files);
            _log.Add(holders.Count == 0
                ? $"{pre}: {a.Type} — nitko ne drži ({files.Count} fajlova)"
                : $"{pre}: {a.Type} — bi pogodio: " + string.Join(", ",
                    holders.Select(p => $"{p.Name} (pid {p.Pid})")));
            return;
        }
        if (type is "onemoguci-autostart" or "omoguci-autostart")
        {
            _log.Add(target != null ? $"{pre}: {a.Type} {target}" : $"{pre}: {a.Type} bez targeta");
            return;
        }
        if (type is "zaustavi-sync" or "blokiraj-sync" or "vrati-sync")
        {
            // An empty target selects every sync program; a non-empty one selects programs whose
            // Ime matches the trimmed target case-insensitively.
            var cilj = SyncTargets(target);
            if (cilj.Count == 0) { _log.Add($"{pre}: {a.Type} — nema pogodaka za '{target}'"); return; }
            foreach (var sp in cilj)
            {
                var plan = new List<string>();
                // The listed steps follow the order StopSync uses: kill, autostart off, services,
                // firewall.
                if (a.Type.Equals("zaustavi-sync", StringComparison.OrdinalIgnoreCase))
                {
                    if (sp.Ubij && !string.IsNullOrEmpty(sp.Proces)) plan.Add("ubij " + sp.Proces);
                    if (sp.AutostartStop && sp.Autostart.Count > 0) plan.Add($"autostart-off ×{sp.Autostart.Count}");
                    if (sp.Servisi.Count > 0) plan.Add("stop: " + string.Join(",", sp.Servisi));
                    if (sp.Firewall) plan.Add("fw blokada");
                }
                else if (a.Type.Equals("vrati-sync", StringComparison.OrdinalIgnoreCase))
                {
                    if (sp.AutostartStop && sp.Autostart.Count > 0) plan.Add($"autostart-on ×{sp.Autostart.Count}");
                    if (sp.Servisi.Count > 0) plan.Add("start: " + string.Join(",", sp.Servisi));
                    if (!string.IsNullOrEmpty(sp.Pokreni)) plan.Add("pokreni " + sp.Pokreni + " (sesija korisnika)");
                }
                else plan.Add("fw blokada " + sp.Pokreni);
                _log.Add($"{pre}: {a.Type} {sp.Ime} — {string.Join("; ", plan)}");
            }
            return;
        }
        if (type == "odblokiraj-sync") { _log.Add(pre + ": odblokiraj-sync — bi uklonio sva MW-* pravila"); return; }
        if (type == "odmontiraj" || type == "montiraj")
        {
            // Same selection as UnmountDisks: protected disks only, all of them for an empty
            // target, otherwise the one whose Slovo equals the trimmed target, for example 'D:'.
            var cilj = _cfg.Diskovi.Where(d => d.Zastiti
                && (string.IsNullOrWhiteSpace(target) ||
                    d.Slovo.Equals(target!.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
            if (cilj.Count == 0) { _log.Add($"{pre}: {a.Type} — nema zaštićenih diskova za '{target ?? "svi"}'"); return; }
            foreach (var d in cilj)
                _log.Add($"{pre}: {a.Type} {d.Slovo} " +
                         $"(razina {d.Razina}, mount {d.Mount ?? "—"})");
            return;
        }
        if (type == "izoliraj")
        {
            // Lists the allow rules Isolate would create, one line per resolved address. A host
            // that does not resolve contributes nothing.
            foreach (var k in _cfg.AdminPristup)
                foreach (var ip in ResolveAll(k.Host))
                    _log.Add($"{pre}: izoliraj allow {ip}" + (string.IsNullOrWhiteSpace(k.Portovi) ? "" : $" ({k.Portovi})"));
            if (_smtp != null)
                foreach (var ip in ResolveAll(_smtp.Host))
                    _log.Add($"{pre}: izoliraj allow {ip} (smtp:{_smtp.Port})");
            _log.Add(pre + ": izoliraj — bi blokirao outbound osim whitelist + dns");
            return;
        }
        if (type == "odizoliraj") { _log.Add(pre + ": odizoliraj — bi vratio outbound i skinuo MW-izoliraj-*"); return; }
        if (type == "blokiraj-share") { _log.Add(pre + ": blokiraj-share — bi blokirao inbound 445 (MW-smb-in)"); return; }
        if (type == "odblokiraj-share") { _log.Add(pre + ": odblokiraj-share — bi skinuo MW-smb-in"); return; }
        if (type == "odmrzni")
        {
            // Reads the pid-to-name map that FreezeHandle writes to smrznuti.json.
            var frozen = ReadFrozen();
            _log.Add(frozen.Count == 0 ? pre + ": odmrzni — nema smrznutih" : pre + ": odmrzni — bi odmrznuo: " + string.Join(", ", frozen.Values));
            return;
        }
        // Plans are expanded in simulation too, and each step is reported through ExecuteSim.
        if (type == "izvrsi-plan") { RunPlan(entry, target, file, reset, trigger, sim: true); return; }
        _log.Add(pre + ": nepoznat tip '" + a.Type + "'");
    }

    /// <summary>Validacija pri startu: dohvatljivost puteva/servisa i SMTP-a,
    /// plan-referenci. Probleme upisuje u log.</summary>
    public void ValidateConfig()
    {
        // Counts problems through the local Issue helper, which also logs each one with the
        // PROVJERA prefix, and ends with one summary line. Nothing is changed on the system; the
        // only outside contact is a DNS lookup per admin host and one TCP connect to the SMTP
        // server.
        int problems = 0;
        void Issue(string msg) { problems++; _log.Add("PROVJERA: " + msg); }
        _log.Add("PROVJERA: pokrenuta");
        foreach (var e in _cfg.Watch)
        {
            // Service entries are checked by name. Every other type must have a path, which must
            // exist as a file for datoteka and as a directory for any other type, so an unplugged
            // drive is reported here.
            if (e.Type.Equals("servis", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(e.Service)) Issue($"'{e.Name}': servis bez imena");
                else
                {
                    // Reading Status forces the service lookup; an unknown name throws and is
                    // reported as a missing service.
                    try { using var sc = new ServiceController(e.Service); _ = sc.Status; }
                    catch { Issue($"'{e.Name}': servis '{e.Service}' ne postoji"); }
                }
            }
            else if (string.IsNullOrWhiteSpace(e.Path)) Issue($"'{e.Name}': prazna putanja");
            else if (e.Type.Equals("datoteka", StringComparison.OrdinalIgnoreCase) ? !File.Exists(e.Path) : !Directory.Exists(e.Path))
                Issue($"'{e.Name}': putanja ne postoji: {e.Path} (odspojeni disk?)");
            // Trigger actions and reset actions are both checked for plan references with the same
            // rule as RunPlan: an empty or unknown plan name is a problem.
            foreach (var a in e.Actions.Concat(e.OnReset))
                if (a.Type.Equals("izvrsi-plan", StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(a.Target) || !_cfg.Planovi.ContainsKey(a.Target)))
                    Issue($"'{e.Name}': nepoznat plan '{a.Target}'");
        }
        foreach (var sp in _cfg.SyncProgrami)
        {
            if (!string.IsNullOrEmpty(sp.Pokreni) && !File.Exists(sp.Pokreni)) Issue($"sync '{sp.Ime}': pokreni putanja ne postoji: {sp.Pokreni}");
            if (string.IsNullOrEmpty(sp.Proces) && string.IsNullOrEmpty(sp.Pokreni)) Issue($"sync '{sp.Ime}': nema ni proces ni pokreni putanju");
        }
        foreach (var d in _cfg.Diskovi.Where(x => x.Zastiti))
        {
            // A protected disk letter must have at least two characters with a colon second, as in
            // 'E:'; 'E' or 'E\' is reported.
            if (string.IsNullOrEmpty(d.Slovo) || d.Slovo.Length < 2 || d.Slovo[1] != ':')
                Issue($"disk: neispravno slovo '{d.Slovo}'");
        }
        // A host counts as resolvable when ResolveAll returns anything, so CIDR ranges and literal
        // IPs pass without a DNS query.
        foreach (var k in _cfg.AdminPristup)
            if (ResolveAll(k.Host).Count == 0) Issue($"admin-pristup: ne mogu razriješiti '{k.Host}'");
        if (_smtp == null || string.IsNullOrEmpty(_smtp.Host)) Issue("smtp nije podešen");
        else
        {
            try
            {
                using var tc = new TcpClient();
                // Waits at most 3000 ms for the connection; on timeout the using block disposes
                // the client without calling EndConnect.
                var ar = tc.BeginConnect(_smtp.Host, _smtp.Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(3000)) Issue($"smtp {_smtp.Host}:{_smtp.Port} — ne spaja se (timeout)");
                else { tc.EndConnect(ar); _log.Add($"PROVJERA: smtp {_smtp.Host}:{_smtp.Port} — dostupan"); }
            }
            catch (Exception ex) { Issue($"smtp {_smtp.Host}:{_smtp.Port} — {ex.Message}"); }
        }
        _log.Add(problems == 0 ? "PROVJERA: sve u redu" : $"PROVJERA: {problems} problema — vidi gore");
    }
    /// <summary>
    /// Plain text replacement of the four context variables. {basename} is the file-name part of
    /// file, and {time} uses the trigger time if one is given, else the current time, as HH:mm:ss.
    /// A null input stays null, which callers rely on to detect a missing target, subject or
    /// recipient.
    /// </summary>
    string? Sub(string? s, WatchEntry e, string file, DateTime? trigger = null) =>
        s == null ? null : s
            .Replace("{file}", file)
            .Replace("{name}", e.Name)
            .Replace("{basename}", Path.GetFileName(file))
            .Replace("{time}", (trigger ?? DateTime.Now).ToString("HH:mm:ss"));

    /// <summary>Kao Sub, ali za naredbeni redak cmd.exe: {file} i {basename} ulaze
    /// kao jedan argument u navodnicima (unutar postojećih navodnika bez novih).</summary>
    string? SubCmd(string? s, WatchEntry e, string file, DateTime? trigger = null)
    {
        // Walks the template one character at a time, tracking whether it is inside double quotes.
        // {file} and {basename} lose their own quotes and are wrapped in quotes only when they
        // appear outside existing ones. Example with file C:\a b.txt: 'type {file}' becomes 'type
        // "C:\a b.txt"', while 'copy "{file}" x' becomes 'copy "C:\a b.txt" x'. {name} and {time}
        // are inserted without quoting.
        if (s == null) return null;
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < s.Length; i++)
        {
            var rest = s.AsSpan(i);
            if (rest.StartsWith("{file}", StringComparison.Ordinal) || rest.StartsWith("{basename}", StringComparison.Ordinal))
            {
                bool isFile = rest.StartsWith("{file}", StringComparison.Ordinal);
                // Quotes inside the value are removed so that they cannot close the surrounding
                // quoted argument.
                var val = (isFile ? file : Path.GetFileName(file)).Replace("\"", "");
                sb.Append(inQuotes ? val : "\"" + val + "\"");
                // Skips the rest of the placeholder. The loop's own i++ supplies the last step,
                // hence the minus one.
                i += (isFile ? "{file}" : "{basename}").Length - 1;
                continue;
            }
            if (rest.StartsWith("{name}", StringComparison.Ordinal))
            { sb.Append(e.Name); i += "{name}".Length - 1; continue; }
            if (rest.StartsWith("{time}", StringComparison.Ordinal))
            { sb.Append((trigger ?? DateTime.Now).ToString("HH:mm:ss")); i += "{time}".Length - 1; continue; }
            // Only literal quote characters in the template toggle the state; substituted values
            // do not, because their quotes were stripped.
            if (s[i] == '"') inQuotes = !inQuotes;
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
    void SendMail(WatchEntry entry, ActionSpec a, string file, bool reset = false, DateTime? trigger = null, bool sim = false)
    {
        // A configured Subject gets variable substitution; otherwise the default subject names the
        // entry, the file name and the machine.
        var subject = Sub(a.Subject, entry, file, trigger) ?? $"[ALARM] {entry.Name} — {Path.GetFileName(file)} @ {Environment.MachineName}";
        if (sim) subject = "[TEST] " + subject;
        var sb = new StringBuilder();
        bool noTail = file.StartsWith('('); // ručni/test panic — nema fajla za čitati
        // A custom Body replaces the whole standard layout, and only the optional tail of the file
        // is appended after it.
        if (!string.IsNullOrWhiteSpace(a.Body))
        {
            sb.Append(Sub(a.Body, entry, file, trigger));
            // TailLines is nullable; the pattern 'is > 0' rules out both null and non-positive
            // counts.
            if (a.TailLines is > 0 && !noTail) { sb.AppendLine(); sb.Append(TailFile(file, a.TailLines.Value)); }
        }
        else
        {
            // Standard layout. The heading switches between alarm and recovery on reset, and the
            // listed actions are OnReset for a reset mail and Actions otherwise.
            sb.AppendLine(reset ? "MaintenanceWorker — oporavak" : "MaintenanceWorker — alarm");
            sb.AppendLine(new string('-', 40));
            sb.AppendLine($"Vrijeme:   {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            sb.AppendLine($"Računalo:  {Environment.MachineName}");
            sb.AppendLine($"Zapis:     {entry.Name}  [{DescribeEntry(entry)}]");
            sb.AppendLine("Događaj:   " + DescribeTrigger(file) +
                (reset && trigger is not null ? $"  (okinuto {trigger:dd.MM.yyyy HH:mm:ss})" : ""));
            if (reset) sb.AppendLine("Zasun:     uklonjen — nadzor ponovno aktivan");
            else if (entry.Latch) sb.AppendLine("Zasun:     da — daljnja okidanja ugašena do Vrati");
            var acts = reset ? entry.OnReset : entry.Actions;
            if (acts.Count > 0)
                sb.AppendLine("Akcije:    " + string.Join(" → ", acts.Select(act => (act.Type + " " + act.Target).Trim())));
            if (a.TailLines is > 0 && !noTail)
            {
                sb.AppendLine();
                sb.AppendLine($"--- zadnjih {a.TailLines} linija: {file} ---");
                sb.AppendLine();
                sb.Append(TailFile(file, a.TailLines.Value));
            }
        }
        // A missing To yields null from Sub, which is passed to MailService as it is. The journal
        // records To if it is set, else the SMTP default To.
        _mail.Send(_smtp, Sub(a.To, entry, file, trigger), subject, sb.ToString());
        if (!sim) Journal(entry, "mail", a.To ?? _smtp?.To, false);
    }

    /// <summary>
    /// Type is matched exactly here, unlike the case-insensitive checks elsewhere, so 'Servis'
    /// falls through to the folder description.
    /// </summary>
    static string DescribeEntry(WatchEntry e) => e.Type switch
    {
        "servis" => "servis " + e.Service,
        "datoteka" => "datoteka " + e.Path,
        _ => $"mapa {e.Path} [{e.Match}]",
    };

    /// <summary>
    /// Maps the placeholder values used for resets and manual panics to readable text; real paths
    /// pass through unchanged.
    /// </summary>
    static string DescribeTrigger(string file) => file switch
    {
        "(reset)" => "ručno poništenje — Vrati",
        "(ručni panic)" or "(ručna panika)" => "ručno okidanje — PANIKA",
        _ => file,
    };

    /// <summary>Zadnjih N linija fajla.</summary>
    static string TailFile(string path, int lines)
    {
        try
        {
            if (!File.Exists(path)) return "(fajl ne postoji)\n";
            var enc = DetectEncoding(path);
            var queue = new Queue<string>(lines + 1);
            // čuva se samo zadnjih N linija
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var r = new StreamReader(fs, enc);
            while (r.ReadLine() is { } ln)
            {
                queue.Enqueue(ln);
                // Dequeuing after each overflow keeps memory bounded by the requested count
                // whatever the file size.
                if (queue.Count > lines) queue.Dequeue();
            }
            return string.Join(Environment.NewLine, queue) + Environment.NewLine;
        }
        catch (Exception ex) { return "(ne mogu pročitati: " + ex.Message + ")\n"; }
    }

    /// <summary>UTF-8 BOM → UTF-16 BOM → strogi UTF-8 → ACP sustava (cp1250/1252).</summary>
    static Encoding DetectEncoding(string path)
    {
        // Reads up to the first 4096 bytes. A UTF-8 BOM, then a UTF-16 little-endian or big-endian
        // BOM, decides directly. Otherwise the head goes through a throwing UTF-8 decoder, with
        // the system ANSI code page as the fallback. Any I/O error returns UTF-8.
        try
        {
            byte[] head;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                head = new byte[(int)Math.Min(4096, fs.Length)];
                fs.Read(head, 0, head.Length);
            }
            if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) return Encoding.UTF8;
            if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE) return Encoding.Unicode;
            if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF) return Encoding.BigEndianUnicode;
            // flush: false leaves a multi-byte sequence cut off at the end of the head pending
            // instead of counting it as invalid.
            try { new UTF8Encoding(false, true).GetDecoder().GetCharCount(head, 0, head.Length, flush: false); return Encoding.UTF8; }   // znak presječen na kraju glave nije greška
            catch (DecoderFallbackException) { /* nije ispravan UTF-8 → ACP */ }
            // On .NET Core the code pages provider has to be registered before
            // Encoding.GetEncoding(0) can return the system ANSI code page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(0); // ACP sustava (cp1250/1252)
        }
        catch { return Encoding.UTF8; }
    }
    void RunCmd(WatchEntry entry, string target)
    {
        // Runs the target through cmd.exe /c with a 30 second limit; on timeout the process is
        // killed and the timeout is logged without a journal entry. A mountvol command that
        // removes mount points takes a snapshot first. The exit code and up to the first 200
        // characters of stderr are logged; stdout is redirected but not read.
        if (string.IsNullOrWhiteSpace(target)) { _log.Add($"AKCIJA '{entry.Name}': pokreni bez targeta"); return; }
        SnapshotMountsIfNeeded(entry, target);
        var psi = new ProcessStartInfo("cmd.exe", "/c " + target)
        { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } _log.Add($"AKCIJA '{entry.Name}': pokreni '{target}' -> timeout 30s"); return; }
        _log.Add($"AKCIJA '{entry.Name}': pokreni '{target}' -> izlaz {p.ExitCode}");
        var stderrText = p.StandardError.ReadToEnd().Trim();  
        if (stderrText.Length > 0) _log.Add("AKCIJA '" + entry.Name + "': pokreni stderr: " + stderrText[..Math.Min(stderrText.Length, 200)]);
        Journal(entry, "pokreni", target, false);  
    }

    /// <summary>Fajlovi čije držače tražimo: pogođeni fajl + za mapu sve
    /// datoteke u njoj (rekurzivno, najviše 500).</summary>
    static List<string> HolderFiles(WatchEntry entry, string file)
    {
        var files = new List<string>();
        if (!file.StartsWith('(')) files.Add(file);      // "(reset)" i "(ručni panic)" nisu pravi putevi
        if (entry.Type.Equals("mapa", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(entry.Path))
        {
            // Enumeration errors such as a missing folder or denied access are swallowed, leaving
            // only the triggering file. The recursive listing is cut at 500 files.
            try { files.AddRange(Directory.EnumerateFiles(
                entry.Path, "*", SearchOption.AllDirectories).Take(500)); }
            catch { }
        }
        // Distinct removes the triggering file when the folder enumeration finds it a second time,
        // ignoring case.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Restart Manager upit; ako je prazan, a fajlova je više,
    /// još jedan pokušaj nakon 200 ms.</summary>
    static List<(int Pid, string Name)> HoldersFor(List<string> files)
    {
        // Returns (pid, name) pairs. A single file gets one attempt; several files get a second
        // attempt after 200 ms if the first finds nobody.
        var holders = RestartManager.GetLockingProcesses(files);
        if (holders.Count == 0 && files.Count > 1)
        {
            Thread.Sleep(200);
            holders = RestartManager.GetLockingProcesses(files);
        }
        return holders;
    }

    /// <summary>ubij-drzaca: ugasi sve procese koji drže fajl/e iz događaja. Sigurnost:
    /// kritični sustavski procesi (svchost/lsass/…) se preskaču; imena procesa se
    /// loguju + journal "ubij-drzaca" (nema inverza).</summary>
    void KillHandle(WatchEntry entry, string file)
    {
        var files = HolderFiles(entry, file);
        var holders = HoldersFor(files);
        if (holders.Count == 0)
        {
            _log.Add($"AKCIJA '{entry.Name}': ubij-drzaca — nitko ne drži " +
                $"({files.Count} fajlova)");
            return;
        }
        // The runner's own pid is skipped before anything else, so it never kills itself even when
        // it holds one of the files.
        int self = Environment.ProcessId;
        foreach (var (pid, name) in holders)
        {
            if (pid == self) continue;
            // ime iz procesa, ako je dostupno
            string pName = name;
            // If the process has already exited, the Restart Manager name is kept, and the kill
            // below fails and is logged.
            try { pName = Process.GetProcessById(pid).ProcessName; } catch { }
            // Processes with pid 4, or with a live name found in CriticalProc, are only logged and
            // left running.
            if (pid == 4 || CriticalProc.Any(c => pName.Equals(c, StringComparison.OrdinalIgnoreCase)))
            { _log.Add($"AKCIJA '{entry.Name}': ubij-drzaca {pName} (pid {pid}) — " +
                       "kritični proces, preskačem"); continue; }
            try
            {
                Process.GetProcessById(pid).Kill();
                // Journalled as not reversible, using the Restart Manager name rather than the
                // live one.
                Journal(entry, "ubij-drzaca", name, false);
                _log.Add($"AKCIJA '{entry.Name}': ubij-drzaca ubio {name} (pid {pid})");
            }
            catch (Exception ex)
            { _log.Add($"AKCIJA '{entry.Name}': ubij-drzaca {name} (pid {pid}): {ex.Message}"); }
        }
    }

    /// <summary>`mountvol ... /p` i `/d` uklanjaju mount točke: prije toga
    /// snapshot mount točaka (za oporavak).</summary>
    void SnapshotMountsIfNeeded(WatchEntry entry, string target)
    {
        // Only commands that start with mountvol and contain /p or /d, compared
        // case-insensitively, take a snapshot. 'mountvol E: /p' does; a bare 'mountvol' does not.
        var c = target.Trim();
        if (!c.StartsWith("mountvol", StringComparison.OrdinalIgnoreCase)) return;
        if (!(c.Contains("/p", StringComparison.OrdinalIgnoreCase) ||
              c.Contains("/d", StringComparison.OrdinalIgnoreCase))) return;
        SnapshotMounts(entry);
    }

    void Kill(WatchEntry entry, string target)
    {
        if (string.IsNullOrWhiteSpace(target)) { _log.Add($"AKCIJA '{entry.Name}': ubij bez targeta"); return; }
        TaskKill(entry, target);                                
    }

    // ── Dnevnik automatskih akcija ──────────────────────────────────────────
    void Journal(WatchEntry entry, string tip, string? target, bool ukinjivo,
        Dictionary<string, string>? povratak = null)
        => _dnevnik.Add(new DnevnikEntry { Zapis = entry.Name, Tip = tip, Target = target,
            Ukinjivo = ukinjivo, Povratak = povratak });

    void TaskKill(WatchEntry entry, string name)
    {
        // Appends .exe when it is missing, so 'app' becomes 'app.exe' for taskkill /IM; /F forces
        // the kill and /T includes child processes. A non-zero exit, including -1 on the 10 s
        // timeout, is logged as possibly not running, and the kill is journalled either way.
        name = name.Trim();
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
        int code = RunProc("taskkill", $"/IM {name} /F /T", 10000);
        _log.Add($"AKCIJA '{entry.Name}': ubij {name} -> " +
            (code == 0 ? "ugašen" : $"izlaz {code} (nije radio?)"));
        Journal(entry, "ubij", name, false);
    }

    // ── zaustavi/vrati-sync ─────────────────────────────────────────────────
    List<SyncProgram> SyncTargets(string? target) =>
        string.IsNullOrWhiteSpace(target) ? _cfg.SyncProgrami
            : _cfg.SyncProgrami.Where(sp => sp.Ime.Equals(target!.Trim(),
                StringComparison.OrdinalIgnoreCase)).ToList();

    void StopSync(WatchEntry entry, string? target)
    {
        // For each matching program, in order: kill its process if Ubij is set, disable each
        // autostart item, stop each listed service, and add an outbound block for its Pokreni path
        // if Firewall is set. Autostart disables and service stops are journalled as reversible;
        // FirewallAdd journals the rule itself.
        var cilj = SyncTargets(target);
        if (cilj.Count == 0) { _log.Add($"AKCIJA '{entry.Name}': zaustavi-sync — nema pogodaka za '{target}'"); return; }
        foreach (var sp in cilj)
        {
            _log.Add("AKCIJA '" + entry.Name + "': zaustavi-sync " + sp.Ime);
            if (sp.Ubij && !string.IsNullOrEmpty(sp.Proces)) TaskKill(entry, sp.Proces);
            // autostart-off ide kroz AutostartManager (isto i vrati-sync)
            if (sp.AutostartStop) foreach (var au in sp.Autostart)
                {
                    // Only the last backslash-separated segment goes to AutostartManager; for
                    // example, 'Run\App' becomes 'App'.
                    var name = LastSeg(au);
                    _autostart.Disable(name);
                    Journal(entry, "autostart-off", name, true, new() { ["autostart"] = name });
                }
            foreach (var srv in sp.Servisi) ServiceSet(entry, srv, false);
            if (sp.Firewall) FirewallAdd(entry, "MW-sync-" + sp.Ime, sp.Pokreni);
        }
    }

    void RestoreSync(WatchEntry entry, string? target)
    {
        // Removes the MW-sync rule, re-enables autostart items, starts services, then launches
        // Pokreni. The launch first tries the interactive user session through
        // UserSessionLauncher. If that fails, the program is started from the service's own
        // context with shell execute, using the program's folder as the working directory.
        var cilj = SyncTargets(target);
        if (cilj.Count == 0) { _log.Add($"AKCIJA '{entry.Name}': vrati-sync — nema pogodaka za '{target}'"); return; }
        foreach (var sp in cilj)
        {
            _log.Add("AKCIJA '" + entry.Name + "': vrati-sync " + sp.Ime);
            // The delete runs even if no rule was ever added; netsh then returns non-zero and
            // FirewallDelete only logs it.
            FirewallDelete(entry, "MW-sync-" + sp.Ime);
            if (sp.AutostartStop) foreach (var au in sp.Autostart) { _autostart.Enable(LastSeg(au)); Journal(entry, "autostart-on", LastSeg(au), false); }
            foreach (var srv in sp.Servisi) ServiceSet(entry, srv, true);
            if (!string.IsNullOrEmpty(sp.Pokreni))
            {
                var wdir = Path.GetDirectoryName(sp.Pokreni) ?? "";
                if (UserSessionLauncher.TryStart(sp.Pokreni, wdir, out var why))
                    _log.Add($"AKCIJA '{entry.Name}': pokrenut {sp.Pokreni} (sesija korisnika)");
                else
                {
                    _log.Add($"AKCIJA '{entry.Name}': korisnička sesija nedostupna ({why}) — pokrećem iz servisa");
                    try { Process.Start(new ProcessStartInfo(sp.Pokreni)
                    { UseShellExecute = true, WorkingDirectory = wdir });
                          _log.Add("AKCIJA '" + entry.Name + "': pokrenut " + sp.Pokreni); }
                    catch (Exception ex) { _log.Add($"AKCIJA '{entry.Name}': pokreni {sp.Pokreni}: {ex.Message}"); }
                }
            }
        }
    }

    /// <summary>
    /// Performs only the firewall part of StopSync. A program without Pokreni is logged by
    /// FirewallAdd as having no program path.
    /// </summary>
    void BlockSync(WatchEntry entry, string? target)
    {
        var cilj = SyncTargets(target);
        if (cilj.Count == 0) { _log.Add($"AKCIJA '{entry.Name}': blokiraj-sync — nema pogodaka za '{target}'"); return; }
        foreach (var sp in cilj)
            FirewallAdd(entry, "MW-sync-" + sp.Ime, sp.Pokreni);
    }
    // ── odmontiraj / montiraj ───────────────────────────────────────────────
    void UnmountDisks(WatchEntry entry, string? target)
    {
        // Selects protected disks, then raises OnMountIntent and snapshots mount points before
        // touching any disk. Each disk is then handled by kind. A UNC mount (\\host\share, not
        // \\?\) is disconnected with net use, and its host is blocked on TCP 445. A disk with
        // Razina offline is taken offline through PowerShell, and its disk number is remembered.
        // Any other disk has its mount point removed with mountvol /p.
        var cilj = _cfg.Diskovi.Where(d => d.Zastiti &&
            (string.IsNullOrWhiteSpace(target) ||
             d.Slovo.Equals(target!.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
        if (cilj.Count == 0)
        { _log.Add($"AKCIJA '{entry.Name}': odmontiraj — nema zaštićenih diskova za '{target ?? "svi"}'"); return; }
        OnMountIntent?.Invoke();
        SnapshotMounts(entry);                           // snapshot mount točaka prije promjena
        foreach (var d in cilj)
        {
        // Journalled as reversible before the disk is touched, with the letter in Povratak so that
        // Ukini can find the disk in the config again.
        Journal(entry, "odmontiraj", d.Slovo, true, new() { ["slovo"] = d.Slovo });
            var mount = d.Mount ?? "";
            if (mount.StartsWith(@"\\") && !mount.StartsWith(@"\\?\")) // mrežni share: ukloni vezu + blokiraj 445 prema hostu
            {
                int code = RunProc("net", $"use {d.Slovo} /delete /y", 10000);
                _log.Add($"AKCIJA '{entry.Name}': net use {d.Slovo} /delete -> izlaz {code}");
                // The host is the first segment after the leading backslashes, so \\nas\data gives
                // nas; only its first IPv4 address is blocked.
                var host = mount.TrimStart('\\').Split('\\')[0];
                var ip = ResolveIp(host);
                if (ip == null) _log.Add($"AKCIJA '{entry.Name}': odmontiraj {d.Slovo} — ne mogu razriješiti {host}");
                else FirewallAdd(entry, "MW-disk-" + d.Slovo, null,          
                    $"remoteip={ip} remoteport=445 protocol=TCP");
            }
            else if (d.Razina.Equals("offline", StringComparison.OrdinalIgnoreCase))
            {
                // The disk number is read first and saved for RemountDisk, which prefers it over
                // looking the partition up by letter. It is stored only if the offline command
                // succeeded and the output parses as an integer.
                var diskNumber = RunProcOut("powershell",
                    $"-NoProfile -Command \"(Get-Partition -DriveLetter {d.Slovo.TrimEnd(':')} -ErrorAction SilentlyContinue | Select-Object -First 1).DiskNumber\"", 15000)?.Trim();
                // {{ and }} are escaped braces of the interpolated string and produce a PowerShell
                // script block; the partition lookup is repeated inside this command.
                int code = RunProc("powershell",
                    $"-NoProfile -Command \"$p=Get-Partition -DriveLetter {d.Slovo.TrimEnd(':')} -ErrorAction SilentlyContinue | Select-Object -First 1; if ($p) {{ Set-Disk -Number $p.DiskNumber -IsOffline $true }}\"", 20000);
                if (code == 0 && int.TryParse(diskNumber, out var dn)) { var map = ReadOfflineMap(); map[d.Slovo] = dn; WriteOfflineMap(map); }
                _log.Add($"AKCIJA '{entry.Name}': odmontiraj {d.Slovo} -> " + (code == 0 ? "offline" : $"izlaz {code}"));
            }
            else
            {
                // mountvol with /p removes the mount point; RemountDisk restores it only when
                // Mount holds a \\?\ volume name.
                int code = RunProc("mountvol", $"{d.Slovo} /p", 15000);
                _log.Add($"AKCIJA '{entry.Name}': odmontiraj {d.Slovo} -> " +
                    (code == 0 ? "mount point uklonjen" : $"izlaz {code}"));
            }
        }
    }

    void RemountDisks(WatchEntry entry, string? target)
    {
        var cilj = _cfg.Diskovi.Where(d => d.Zastiti &&
            (string.IsNullOrWhiteSpace(target) ||
             d.Slovo.Equals(target!.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
        if (cilj.Count == 0)
        { _log.Add($"AKCIJA '{entry.Name}': montiraj — nema zaštićenih diskova za '{target ?? "svi"}'"); return; }
        OnMountIntent?.Invoke();
        foreach (var d in cilj) RemountDisk(entry, d);
    }

    /// <summary>
    /// Runs the inverse for each kind of disk. UNC shares get their 445 block removed and are
    /// reconnected with /persistent:yes. Offline disks are brought online by the saved disk number
    /// if one exists, otherwise by partition lookup. A \\?\ volume name is remounted with mountvol.
    /// The action is journalled as not reversible before any work starts.
    /// </summary>
    void RemountDisk(WatchEntry entry, ZasticeniDisk d)
    {
        Journal(entry, "montiraj", d.Slovo, false);
        var mount = d.Mount ?? "";
        if (mount.StartsWith(@"\\") && !mount.StartsWith(@"\\?\"))
        {
            FirewallDelete(entry, "MW-disk-" + d.Slovo);
            int code = RunProc("net", $"use {d.Slovo} \"{mount}\" /persistent:yes", 15000);
            _log.Add($"AKCIJA '{entry.Name}': montiraj {d.Slovo} -> " +
                (code == 0 ? $"{mount}" : $"izlaz {code}"));
        }
        else if (d.Razina.Equals("offline", StringComparison.OrdinalIgnoreCase))
        {
            var map = ReadOfflineMap();
            string ps = map.TryGetValue(d.Slovo, out var dn)
                ? $"Set-Disk -Number {dn} -IsOffline $false"
                : $"$p=Get-Partition -DriveLetter {d.Slovo.TrimEnd(':')} -ErrorAction SilentlyContinue | Select-Object -First 1; if ($p) {{ Set-Disk -Number $p.DiskNumber -IsOffline $false }}";
            int code = RunProc("powershell", $"-NoProfile -Command \"{ps}\"", 20000);
            // map.Remove returns false when the letter had no saved number, so the file is
            // rewritten only when the map changed.
            if (code == 0 && map.Remove(d.Slovo)) WriteOfflineMap(map);
            _log.Add($"AKCIJA '{entry.Name}': montiraj {d.Slovo} -> " + (code == 0 ? "online" : $"izlaz {code}"));
        }
        else if (mount.StartsWith(@"\\?\"))
        {
            int code = RunProc("mountvol", $"{d.Slovo} {mount}", 15000);
            _log.Add($"AKCIJA '{entry.Name}': montiraj {d.Slovo} -> " +
                (code == 0 ? "mount point vraćen" : $"izlaz {code}"));
        }
        else _log.Add($"AKCIJA '{entry.Name}': montiraj {d.Slovo} — nema mount točke u cfg-u");
    }

    // ── firewall ────────────────────────────────────────────────────────────
    void FirewallAdd(WatchEntry entry, string name, string? program, string? extra = null)
    {
        // Adds an outbound block rule named name. program limits the rule to one executable, and
        // extra appends raw netsh conditions such as remoteip and remoteport. With neither, no
        // rule is created. Only a successful add is journalled, reversibly, with the rule name
        // stored under pravilo.
        if (string.IsNullOrEmpty(program) && extra == null) { _log.Add($"AKCIJA '{entry.Name}': firewall {name} — nema putanje programa"); return; }
        var args = $"advfirewall firewall add rule name=\"{name}\" dir=out action=block" +
            (program != null ? $" program=\"{program}\"" : "") + (extra != null ? " " + extra : "");
        int code = RunProc("netsh", args, 15000);
        _log.Add($"AKCIJA '{entry.Name}': firewall +" + name + (code == 0 ? "" : $" -> izlaz {code}"));
        if (code == 0) Journal(entry, "fw-block", name, true, new() { ["pravilo"] = name });
    }

    void FirewallDelete(WatchEntry entry, string name)
    {
        // Deletes rules by name. A non-zero exit is only logged, with a hint that the rule may not
        // exist, and nothing is journalled.
        int code = RunProc("netsh", $"advfirewall firewall delete rule name=\"{name}\"", 15000);
        _log.Add($"AKCIJA '{entry.Name}': firewall -" + name + (code == 0 ? "" : $" -> izlaz {code} (nema pravila?)"));
    }

    /// <summary>Blokira dolazni SMB (TCP 445). Skida ga odblokiraj-share ili
    /// ukidanje zapisa share-block iz Dnevnika.</summary>
    void SmbBlock(WatchEntry entry)
    {
        // Adds an inbound block on TCP 445 under the fixed name MW-smb-in. Only a successful add
        // is journalled, reversibly.
        int code = RunProc("netsh",
            "advfirewall firewall add rule name=\"MW-smb-in\" dir=in action=block protocol=TCP localport=445", 15000);
        _log.Add(code == 0
            ? "AKCIJA '" + entry.Name + "': blokiraj-share +MW-smb-in (inbound 445)"
            : $"AKCIJA '{entry.Name}': blokiraj-share -> izlaz {code}");
        if (code == 0) Journal(entry, "share-block", "MW-smb-in", true, new() { ["pravilo"] = "MW-smb-in" });
    }

    /// <summary>Uklanja sva MW-* firewall pravila.</summary>
    void FirewallDeleteAll(WatchEntry entry)
    {
        // Matches on DisplayName with the MW-* wildcard through the firewall cmdlets. Nothing is
        // journalled, and earlier journal entries for these rules stay reversible in Dnevnik.
        int code = RunProc("powershell",
            "-NoProfile -Command \"Get-NetFirewallRule -DisplayName 'MW-*' -ErrorAction SilentlyContinue | Remove-NetFirewallRule\"", 20000);
        _log.Add(code == 0
            ? "AKCIJA '" + entry.Name + "': odblokiraj-sync — MW-* pravila uklonjena"
            : $"AKCIJA '{entry.Name}': odblokiraj-sync -> izlaz {code}");
    }

    // ── servis start/stop ───────────────────────────────────────────────────
    void ServiceSet(WatchEntry entry, string name, bool start)
    {
        // Starts or stops the service only when it is not already in the wanted state, then waits
        // up to 15 seconds. A wait timeout throws and is logged like any other error, so nothing
        // is journalled in that case. Stops are journalled as reversible with the service name;
        // starts are not.
        try
        {
            using var sc = new ServiceController(name);
            if (start && sc.Status != ServiceControllerStatus.Running)
            { sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); }
            else if (!start && sc.Status != ServiceControllerStatus.Stopped)
            { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); }
            _log.Add($"AKCIJA '{entry.Name}': servis {name} -> " + (start ? "pokrenut" : "ugašen"));
            Journal(entry, start ? "servis-start" : "servis-stop", name, !start,
                start ? null : new() { ["servis"] = name });
        }
        catch (Exception ex) { _log.Add($"AKCIJA '{entry.Name}': servis {name}: {ex.Message}"); }
    }

    // ── Blokada outbounda (default-deny) ────────────────────────────────────
    /// <summary>Podrazumijevano odbij, pa dopusti samo whitelist: admin hostovi
    /// (admin-pristup), SMTP (da mail i dalje radi), DNS.</summary>
    void Isolate(WatchEntry entry)
    {
        // Creates numbered allow rules MW-izoliraj-0, -1 and so on for each admin host address
        // (one per port if ports are given), for each SMTP address on its port, and for DNS on UDP
        // and TCP 53. Only then does it switch every firewall profile to block outbound by
        // default, so the whitelist is already in place when blocking starts. The journal entry is
        // reversible only if every netsh call succeeded.
        int n = 0; bool ok = true;
        void Add(string remote, string? extra)
        {
            // n++ inside the name gives each rule a unique suffix; LiftIsolation removes them all
            // through the MW-izoliraj-* pattern.
            var args = $"advfirewall firewall add rule name=\"MW-izoliraj-{n++}\" " +
                       $"dir=out action=allow remoteip={remote}" + (extra != null ? " " + extra : "");
            int code = RunProc("netsh", args, 15000);
            if (code != 0) ok = false;
            _log.Add("AKCIJA '" + entry.Name + "': izoliraj allow " + remote + (extra != null ? " " + extra : "") + (code == 0 ? "" : $" -> izlaz {code}"));
        }
        foreach (var ad in _cfg.AdminPristup)
        {
            // An empty port list means one rule with no port condition, which allows any port to
            // that address.
            var ports = ParsePorts(ad.Portovi);
            foreach (var ip in ResolveAll(ad.Host))
            {
                if (ports.Count == 0) Add(ip, null);
                else foreach (var (proto, port) in ports) Add(ip, $"protocol={proto} remoteport={port}");
            }
        }
        if (_smtp != null)
            foreach (var ip in ResolveAll(_smtp.Host))
                Add(ip, $"protocol=TCP remoteport={_smtp.Port}");
        Add("any", "protocol=UDP remoteport=53");     // DNS
        Add("any", "protocol=TCP remoteport=53");     // DNS preko TCP-a

        // Inbound stays blocked by default; only the outbound default changes.
        int code = RunProc("netsh", "advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound", 15000);
        _log.Add("AKCIJA '" + entry.Name + "': izoliraj — " +
            (code == 0 ? "outbound blokiran osim whitelist" : $"policy izlaz {code}"));
        Journal(entry, "izoliraj", null, ok && code == 0, new() { ["izoliraj"] = "1" });
    }

    /// <summary>Vraća outbound na allowoutbound i skida MW-izoliraj-* allow pravila.
    /// Poziva se i pri ukidanju iz Dnevnika (tada bez novog zapisa).</summary>
    void LiftIsolation(WatchEntry entry, bool journal)
    {
        // Sets the outbound default back to allow before deleting the allow rules, and sets
        // inbound to block on every profile whatever it was before.
        int code = RunProc("netsh", "advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound", 15000);
        int del = RunProc("powershell",
            "-NoProfile -Command \"Get-NetFirewallRule -DisplayName 'MW-izoliraj-*' -ErrorAction SilentlyContinue | Remove-NetFirewallRule\"", 20000);
        _log.Add(code == 0 && del == 0
            ? "AKCIJA '" + entry.Name + "': odizoliraj — outbound vraćen"
            : $"AKCIJA '{entry.Name}': odizoliraj -> izlazi {code}/{del}");
        if (journal)
            Journal(entry, "odizoliraj", null, false);
    }

    /// <summary>Host/IP/CIDR → lista IP-ova. Ime se razrješava (DNS), CIDR i
    /// literal IP prolaze as-is. Nerazrješivo → prazna lista.</summary>
    static List<string> ResolveAll(string host)
    {
        var s = host.Trim();
        if (s.Contains('/') || IPAddress.TryParse(s, out _)) return new() { s };
        try
        {
            return Dns.GetHostAddresses(s)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString()).ToList();
        }
        catch { return new(); }
    }

    /// <summary>"22/TCP,3389" → [(TCP,22),(TCP,3389)]; bez protokola ⇒ TCP,
    /// prazno ⇒ prazna lista (caller tretira kao "svi portovi").</summary>
    static List<(string Proto, string Port)> ParsePorts(string spec)
    {
        // Each comma-separated token is port[/protocol], and the port text goes to netsh without
        // validation. For example, '22/udp, 443' gives (UDP, 22) and (TCP, 443).
        var outList = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(spec)) return outList;
        foreach (var tok in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = tok.Trim().Split('/');
            var port = parts[0].Trim();
            var proto = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "TCP";
            outList.Add((proto, port));
        }
        return outList;
    }

    // ── smrzni/odmrzni (NtSuspendProcess) ───────────────────────────────────
    string FrozenPath => Path.Combine(_baseDir, "smrznuti.json");
    const int ProcessSuspendResume = 0x0800;   // PROCESS_SUSPEND_RESUME

    /// <summary>
    /// The ntdll functions take a process handle and return an NTSTATUS, where 0 means success.
    /// </summary>
    [DllImport("ntdll.dll")] static extern int NtSuspendProcess(IntPtr h);
    [DllImport("ntdll.dll")] static extern int NtResumeProcess(IntPtr h);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// A missing or unreadable file yields an empty map, so a damaged smrznuti.json is treated as
    /// nothing frozen.
    /// </summary>
    Dictionary<int, string> ReadFrozen()
    {
        try { if (File.Exists(FrozenPath))
                return JsonSerializer.Deserialize<Dictionary<int, string>>(File.ReadAllText(FrozenPath)) ?? new(); }
        catch { }
        return new();
    }
    void WriteFrozen(Dictionary<int, string> m)
    {
        // An empty map deletes the file instead of writing {}, so the file exists only while
        // something is frozen; write errors are swallowed.
        try { if (m.Count == 0) { File.Delete(FrozenPath); return; }
              File.WriteAllText(FrozenPath, JsonSerializer.Serialize(m)); }
        catch { }
    }
    static bool Freeze(int pid, bool suspend)
    {
        // Opens the process with suspend/resume rights only and closes the handle in finally. A
        // pid that no longer exists or cannot be opened returns false.
        IntPtr h = OpenProcess(ProcessSuspendResume, false, pid);
        if (h == IntPtr.Zero) return false;
        try { return (suspend ? NtSuspendProcess(h) : NtResumeProcess(h)) == 0; }
        finally { CloseHandle(h); }
    }

    // Journal "smrzni-drzaca" nije ukinjiv — za to služi odmrzni.
    void FreezeHandle(WatchEntry entry, string file)
    {
        // Uses the same holder lookup and exclusions as KillHandle but suspends instead of
        // killing. Each suspended pid is added to the map loaded from smrznuti.json, which is
        // written back once at the end. Pids frozen earlier are kept, so repeated freezes
        // accumulate until odmrzni runs.
        var files = HolderFiles(entry, file);
        var holders = HoldersFor(files);                    
        if (holders.Count == 0)
        { _log.Add($"AKCIJA '{entry.Name}': smrzni-drzaca — nitko ne drži " +
                   $"({files.Count} fajlova)"); return; }
        int self = Environment.ProcessId;                    // nikad sebe
        var frozen = ReadFrozen();
        foreach (var (pid, name) in holders)
        {
            if (pid == self) continue;
            string pName = name;
            try { pName = Process.GetProcessById(pid).ProcessName; } catch { }
            if (pid == 4 || CriticalProc.Any(c => pName.Equals(c, StringComparison.OrdinalIgnoreCase)))
            { _log.Add($"AKCIJA '{entry.Name}': smrzni {pName} (pid {pid}) — " +
                       "kritični proces, preskačem"); continue; }
            try
            {
                if (Freeze(pid, true))
                { frozen[pid] = name; Journal(entry, "smrzni-drzaca", $"{name} (pid {pid})", false);
                  _log.Add($"AKCIJA '{entry.Name}': smrznut {name} (pid {pid})"); }
                else _log.Add($"AKCIJA '{entry.Name}': smrzni {name} (pid {pid}) — nije uspjelo");
            }
            catch (Exception ex)
            { _log.Add($"AKCIJA '{entry.Name}': smrzni {name} (pid {pid}): {ex.Message}"); }
        }
        WriteFrozen(frozen);
    }

    void ResumeFrozen(WatchEntry entry)
    {
        // Tries to resume every stored pid once, then clears the whole list whatever the
        // individual results. A false from Freeze is logged as the process having gone.
        var frozen = ReadFrozen();
        if (frozen.Count == 0) { _log.Add($"AKCIJA '{entry.Name}': odmrzni — nema smrznutih procesa"); return; }
        foreach (var (pid, name) in frozen)
            _log.Add(Freeze(pid, false)
                ? $"AKCIJA '{entry.Name}': odmrznut {name} (pid {pid})"
                : $"AKCIJA '{entry.Name}': odmrzni {name} (pid {pid}) — proces nestao");
        WriteFrozen(new());   // popis se briše nakon svakog odmrzavanja
        Journal(entry, "odmrzni", null, false);
    }

    // ── Ukini akcija iz Dnevnika ────────────────────────────────────────────
    /// <summary>Ukida akciju iz Dnevnika: tip i povratak određuju koji se inverz
    /// pokreće (za diskove se traži zapis u konfiguraciji). Na uspjeh zapis
    /// označava ukinutim.</summary>
    public void Ukini(int id)
    {
        // Finds the entry by id and refuses missing, already undone and non-reversible entries. It
        // then picks the inverse by Tip, using the keys stored in Povratak. A missing key throws
        // KeyNotFoundException, which the catch logs, leaving the entry unmarked. An unknown Tip
        // returns before marking. The entry is marked undone only after the inverse call returns.
        var d = _dnevnik.Read().FirstOrDefault(x => x.Id == id);
        if (d == null) { _log.Add($"UKINI: nema zapisa #{id}"); return; }
        if (d.Ukinjeno) { _log.Add($"UKINI #{id}: već ukinuto — preskačem"); return; }
        if (!d.Ukinjivo) { _log.Add($"UKINI #{id}: '{d.Tip}' nije ukinjivo"); return; }
        var pov = d.Povratak ?? new();
        // entry za logging prefiks je samo ime iz zapisa
        var e = new WatchEntry { Name = d.Zapis };
        try
        {
            switch (d.Tip)
            {
                case "autostart-off":
                    // The name is stored under 'autostart', as Execute and StopSync write it.
                    _autostart.Enable(pov["autostart"]); break;
                case "servis-stop":
                    ServiceSet(e, pov["servis"], true); break;
                case "fw-block":
                    FirewallDelete(e, pov["pravilo"]); break;
                // The disk is looked up again by letter in the current config, so a disk no longer
                // in the config is only logged.
                case "odmontiraj":
                    var disk = _cfg.Diskovi.FirstOrDefault(x => x.Slovo.Equals(pov["slovo"],
                        StringComparison.OrdinalIgnoreCase));
                    if (disk != null) RemountDisk(e, disk);
                    else _log.Add($"UKINI #{id}: disk {pov["slovo"]} nije u cfg-u");
                    break;
                case "izoliraj": LiftIsolation(e, journal: false); break;
                // share-block and smb-block map to the same inverse.
                case "share-block": case "smb-block": FirewallDelete(e, pov["pravilo"]); break;
                default: _log.Add($"UKINI #{id}: '{d.Tip}' nema definiran inverz"); return;
            }
            _dnevnik.MarkUkinjeno(id);
            _log.Add($"UKINI #{id}: {d.Tip} {d.Target} — ukinuto");
        }
        catch (Exception ex) { _log.Add($"UKINI #{id}: greška — {ex.Message}"); }
    }
    /// <summary>Ukini sve ukinjive postupke, od najnovijeg prema starijima (LIFO).</summary>
    public void UkiniSve(string? zapis)
    {
        // Keeps reversible entries that are not yet undone. If zapis is given, only entries whose
        // Zapis, after CmdFile.Safe, equals it case-insensitively are kept. The entries are then
        // undone newest id first, so later changes are reverted before the ones they followed.
        var svi = _dnevnik.Read()
            .Where(e => e.Ukinjivo && !e.Ukinjeno
                     && (string.IsNullOrEmpty(zapis) || CmdFile.Safe(e.Zapis)
                         .Equals(zapis, StringComparison.OrdinalIgnoreCase))).ToList();
        _log.Add($"UKINI SVE ({zapis ?? "svi zapisi"}): {svi.Count} ukinjivih akcija");
        // Ukini re-reads the journal on each call, so its own checks see the current Ukinjeno
        // state rather than the list built above.
        foreach (var e in svi.OrderByDescending(e => e.Id)) Ukini(e.Id);
    }
    /// <summary>
    /// Returns the journal entries as Dnevnik reads them.
    /// </summary>
    public List<DnevnikEntry> DnevnikRead() => _dnevnik.Read();
    /// <summary>Snapshot mount točaka (izlaz mountvol) u mount-snapshot.txt,
    /// prije akcija koje diraju mount točke.</summary>
    void SnapshotMounts(WatchEntry entry)
    {
        // Runs mountvol with no arguments and overwrites mount-snapshot.txt with its standard
        // output, which is read to the end before waiting. Failures are logged and do not stop the
        // calling action.
        try
        {
            var psi = new ProcessStartInfo("mountvol") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            File.WriteAllText(Path.Combine(_baseDir, "mount-snapshot.txt"), text);
            _log.Add("AKCIJA '" + entry.Name + "': mount snapshot spremljen (mount-snapshot.txt)");
        }
        catch (Exception ex) { _log.Add("AKCIJA '" + entry.Name + "': mount snapshot greška: " + ex.Message); }
    }
    /// <summary>
    /// 'x\y\z' gives 'z'; a string without backslashes is returned whole.
    /// </summary>
    static string LastSeg(string path) => path.Split('\\').Last();
    // Broj diska za offline-diskove, da montiraj vrati točan disk.
    string OfflineMapPath => Path.Combine(_baseDir, "disk-offline.json");
    /// <summary>
    /// Maps a drive letter as configured, such as 'E:', to its disk number; read errors yield an
    /// empty map.
    /// </summary>
    Dictionary<string, int> ReadOfflineMap()
    {
        try { if (File.Exists(OfflineMapPath))
                return JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(OfflineMapPath)) ?? new(); }
        catch { }
        return new();
    }
    void WriteOfflineMap(Dictionary<string, int> m)
    {
        // Same rule as WriteFrozen: an empty map deletes the file.
        try { if (m.Count == 0) { File.Delete(OfflineMapPath); return; }
              File.WriteAllText(OfflineMapPath, JsonSerializer.Serialize(m)); }
        catch { }
    }

    /// <summary>Kao RunProc ali hvata stdout (za powershell upite); null na timeout.</summary>
    internal static string? RunProcOut(string exe, string args, int timeoutMs)
    {
        // Reads all of stdout before waiting, then applies the timeout. It returns null if the
        // process has not exited within timeoutMs, else the captured text; stderr is redirected
        // but not read.
        var psi = new ProcessStartInfo(exe, args)
        { CreateNoWindow = true, UseShellExecute = false,
          RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return null; }
        return output;
    }

    /// <summary>
    /// Returns the first IPv4 address for a name, or null when there is none or DNS fails. Unlike
    /// ResolveAll, it does not special-case CIDR or literals.
    /// </summary>
    static string? ResolveIp(string host)
    {
        try
        {
            return Dns.GetHostAddresses(host)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Starts exe without a window and returns its exit code, or -1 after killing it when it runs
    /// past timeoutMs. Every caller in this class treats any non-zero value as failure. Output is
    /// redirected but not read.
    /// </summary>
    internal static int RunProc(string exe, string args, int timeoutMs)
    {
        var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return -1; }
        return p.ExitCode;
    }
}
