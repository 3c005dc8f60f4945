/*
 * Watches the Windows Security event log for object-access events on a set of audited directories
 * and their direct children, writes each event as a JSON line, and can keep the audit settings on
 * those objects in place through AuditObjectSecurity, recording every change in an
 * AuditOperationJournal. The event-log callback only filters and parses records and posts
 * envelopes into a bounded channel. A single background loop in Run drains that channel and,
 * between items, applies queued configuration, reports dropped events and runs periodic sweeps.
 * Each Configure bumps a generation number, so envelopes from an older watcher are discarded. Any
 * anomaly latches its root into a persisted alarm set, and once that set cannot be loaded or
 * written, maintenance stays blocked for the life of the instance.
 */
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using MaintenanceWorker.Models;

namespace MaintenanceWorker.Services;

internal sealed class AuditDiagnostics : IDisposable
{
    /// <summary>
    /// Maximum number of entries one sweep visits per root; reaching the 501st entry latches the
    /// root and reports limit-mape.
    /// </summary>
    const int FileLimit = 500;
    /// <summary>
    /// Compared with each record's ProviderId in Receive, so a record that passes the XPath query
    /// is still ignored if its provider id differs.
    /// </summary>
    static readonly Guid SecurityProvider = new("54849625-5478-4994-a5ba-3e3b0328c30d");
    readonly string _baseDir;
    readonly WorkerLog _log;
    readonly AuditOperationJournal _journal;
    readonly Action<string>? _checkpoint;
    /// <summary>
    /// Capacity is 1024 and writers use TryWrite, so when the channel is full the callback thread
    /// does not block; the envelope is counted in _dropped instead.
    /// </summary>
    readonly Channel<Envelope> _queue = Channel.CreateBounded<Envelope>(1024);
    readonly CancellationTokenSource _stop = new();
    readonly Task _worker;
    /// <summary>
    /// Replaced as a whole array and used only on the worker thread; the watcher callback works on
    /// its own array captured in Configure.
    /// </summary>
    string[] _roots = Array.Empty<string>();
    /// <summary>
    /// Latest serialized configuration not yet applied; a newer ApplyConfig overwrites an unread
    /// one, so only the last is applied, and while it is set Maintain aborts any change in
    /// progress.
    /// </summary>
    string? _pending;
    AuditDiagnosticConfig _config = new();
    AuditProcessResolver _resolver = new();
    /// <summary>
    /// Root path to the UTC time it was first latched, compared case-insensitively; entries are
    /// added here but never removed.
    /// </summary>
    Dictionary<string, DateTime> _alarms = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths already reported as having more than one link, so vise-imena is reported once per path
    /// per instance.
    /// </summary>
    readonly HashSet<string> _linkedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per path, the times of identity mismatches seen within the last 60 seconds.
    /// </summary>
    readonly Dictionary<string, Queue<DateTime>> _swaps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Envelopes that could not be queued; incremented by the callback thread and swapped to zero
    /// by the worker with Interlocked.
    /// </summary>
    long _dropped;
    int _disposed;
    /// <summary>
    /// Incremented by every Configure call; envelopes carry the value current when their watcher
    /// was created.
    /// </summary>
    int _generation;
    System.Diagnostics.Eventing.Reader.EventLogWatcher? _watcher;
    /// <summary>
    /// _stateHealthy turns false once the alarm file cannot be loaded or written, and nothing in
    /// this class sets it back.
    /// </summary>
    bool _policySuccess, _stateHealthy = true;
    DateTime _nextSweep;
    /// <summary>
    /// Error set means the callback failed; the event fields are then empty or zero.
    /// </summary>
    sealed record Envelope(int Generation, long? RecordId, DateTime EventUtc, DateTime CallbackUtc,
        long CallbackQpc, string Path, string ObjectType, uint Mask, int Pid, string Image, string? Error = null);

    public AuditDiagnostics(string baseDirectory, WorkerLog log, Action<string>? checkpoint = null)
    {
        _baseDir = baseDirectory; _log = log; _journal = new AuditOperationJournal(baseDirectory); _checkpoint = checkpoint;
        // The worker starts at once; configuration passed to ApplyConfig before it is ready waits
        // in _pending.
        _worker = Task.Run(Run);
    }
    // Audit mape iz konfiguracije i mape iz Watch popisa, bez preklapanja.
    internal static List<string> DeriveRoots(WorkerConfig cfg, string baseDir, Action<string>? skipNote = null)
    {
        // Configured Directories are added only trimmed and deduplicated, without validation or
        // overlap checks; only Watch entries of type "mapa" are validated and checked for overlap.
        var d = cfg.AuditDiagnostics ?? new AuditDiagnosticConfig();
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in d.Directories) { var v = (r ?? "").Trim(); if (v.Length > 0 && seen.Add(v)) roots.Add(v); }
        foreach (var e in cfg.Watch)
        {
            var p = e.Path?.Trim();
            // The raw path is added to seen before validation, so a Watch entry equal to an
            // already listed path is skipped with no note.
            if (!string.Equals(e.Type, "mapa", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(p) || !seen.Add(p!)) continue;
            // Mapa se provjerava istom provjerom kao u Configure.
            try { p = AuditObjectSecurity.ValidateRoot(p!, baseDir); }
            catch (Exception ex) { skipNote?.Invoke($"preskočena '{p}' ({ex.Message})"); continue; }
            // Mapa koja preklapa vec ukljucenu se preskace.
            if (roots.Any(x => p.StartsWith(x + "\\", StringComparison.OrdinalIgnoreCase)
                || x.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                skipNote?.Invoke($"preskočena '{p}' — preklapa postojeću audit mapu");
                continue;
            }
            // The validated form is also recorded, so later entries that only match after
            // validation count as duplicates.
            roots.Add(p!); seen.Add(p!);
        }
        return roots;
    }

    public void ApplyConfig(AuditDiagnosticConfig config)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Serializing takes a snapshot of the config at call time; a null config becomes the
        // default one.
        Interlocked.Exchange(ref _pending, JsonSerializer.Serialize(config ?? new AuditDiagnosticConfig()));
        // The null item only wakes the worker and is skipped in Run; if the channel is full the
        // loop still wakes within 500 ms.
        _queue.Writer.TryWrite(null!);
    }

    async Task Run()
    {
        try
        {
            // Alarms and the journal are loaded before any configuration is applied, and every
            // root the journal knows is latched at start.
            LoadAlarms();
            _journal.Load();
            foreach (var root in _journal.Roots) Latch(root);
            if (!_journal.Healthy) Report(new { stavka = "journal-blokiran", razlog = _journal.Error });
            while (!_stop.IsCancellationRequested)
            {
                var pending = Interlocked.Exchange(ref _pending, null);
                if (pending != null)
                {
                    try { Configure(JsonSerializer.Deserialize<AuditDiagnosticConfig>(pending) ?? new()); }
                    catch (Exception ex) { CloseWatcher(); _roots = Array.Empty<string>(); _config = new(); Report(new { stavka = "konfiguracija-odbijena", razlog = ex.Message }); }
                }
                var dropped = Interlocked.Exchange(ref _dropped, 0);
                // Any drop latches every current root, since the missing envelopes cannot be tied
                // to one root.
                if (dropped > 0) { foreach (var r in _roots) Latch(r); Report(new { stavka = "gubitak-dogadjaja", broj = dropped }); }
                // Sweeps run at most every 30 seconds; a failure on one root latches and reports
                // it, and the others are still swept.
                if (_config.Enabled && _config.MaintainSacl && DateTime.UtcNow >= _nextSweep)
                {
                    _nextSweep = DateTime.UtcNow.AddSeconds(30);
                    foreach (var r in _roots) { try { Sweep(r); } catch (Exception ex) { Latch(r); Report(new { stavka = "sweep-neuspjela", root = r, razlog = ex.Message }); } }
                }
                // Only one item is handled per iteration, so configuration, drops and sweeps are
                // checked between items.
                if (_queue.Reader.TryRead(out var item))
                {
                    // Null wake-up items and envelopes from an earlier generation are skipped.
                    if (item != null && item.Generation == _generation)
                    {
                        try { Process(item); } catch (Exception ex) { Report(new { stavka = "obrada-neuspjela", razlog = ex.Message }); }
                    }
                    continue;
                }
                // The wait ends after 500 ms at most; that timeout is swallowed unless stop was
                // requested, so the loop rechecks its state at least twice a second.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                wait.CancelAfter(500);
                try { await _queue.Reader.WaitToReadAsync(wait.Token); } catch (OperationCanceledException) when (!_stop.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { _log.Add("AUDIT: dijagnostika zaustavljena: " + ex.Message); }
        finally { CloseWatcher(); }
    }

    void Configure(AuditDiagnosticConfig config)
    {
        // The old watcher is closed and the generation bumped before validation, so even a
        // rejected configuration discards envelopes from the previous watcher.
        CloseWatcher();
        ++_generation;
        _roots = Array.Empty<string>();
        _config = config;
        if (!config.Enabled) { Report(new { stavka = "iskljuceno" }); return; }
        // Example: 33 directories or a 50 ms margin throw, which Run reports as
        // konfiguracija-odbijena.
        if (config.Directories == null || config.Directories.Count is < 1 or > 32 ||
            config.CreationMarginMs is < 100 or > 5000) throw new ArgumentException("Potrebno 1-32 mapa i razmak kreiranja 100-5000 ms.");
        var roots = config.Directories.Select(p => AuditObjectSecurity.ValidateRoot(p, _baseDir)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Nested roots are rejected: C:\A together with C:\A\B throws, while C:\A with C:\AB does
        // not.
        if (roots.Any(root => roots.Any(other => !root.Equals(other, StringComparison.OrdinalIgnoreCase)
            && root.StartsWith(other + "\\", StringComparison.OrdinalIgnoreCase)))) throw new ArgumentException("Audit mape se ne smiju preklapati.");
        // Bit 1 of the policy value read here sets _policySuccess; Sweep re-reads it each time.
        AuditObjectSecurity.EnablePrivilege(); _policySuccess = (AuditObjectSecurity.ReadPolicy() & 1u) != 0;
        _resolver = new AuditProcessResolver(); _roots = roots;
        if (!_journal.Healthy) foreach (var root in roots) Latch(root);
        // Generation and roots are captured locally, so the callback stamps envelopes with this
        // configuration even after a later one replaces it.
        var generation = _generation;
        _watcher = new System.Diagnostics.Eventing.Reader.EventLogWatcher(new System.Diagnostics.Eventing.Reader.EventLogQuery("Security",
            System.Diagnostics.Eventing.Reader.PathType.LogName,
            "*[System[EventID=4663 and Provider[@Name='Microsoft-Windows-Security-Auditing']]]"));
        _watcher.EventRecordWritten += (_, args) => Receive(generation, roots, args);
        _watcher.Enabled = true;
        // Pending journal operations are reconciled before the first sweep, and setting _nextSweep
        // to now makes the loop sweep on its next pass.
        ReconcilePending();
        _nextSweep = DateTime.UtcNow;
        Report(new { stavka = "ukljuceno", mape = roots, odrzavajSacl = config.MaintainSacl, marginaMs = config.CreationMarginMs, politikaUspjeha = _policySuccess, qpcFrekv = System.Diagnostics.Stopwatch.Frequency, napomena = "Bez suspenzije/novih panicnih akcija; globalnu audit politiku postavlja administrator." });
    }

    void Receive(int generation, string[] roots, System.Diagnostics.Eventing.Reader.EventRecordWrittenEventArgs args)
    {
        // Timestamps are taken on entry, before parsing, so callback time reflects arrival of the
        // record.
        var qpc = System.Diagnostics.Stopwatch.GetTimestamp();
        var utc = DateTime.UtcNow;
        try
        {
            using var record = args.EventRecord;
            // Rethrowing moves watcher errors into the catch below, which posts them as error
            // envelopes.
            if (args.EventException != null) throw args.EventException;
            if (record == null || record.Id != 4663 || record.ProviderId != SecurityProvider
                || !string.Equals(record.LogName, "Security", StringComparison.OrdinalIgnoreCase) || record.TimeCreated == null) return;
            var doc = System.Xml.Linq.XDocument.Parse(record.ToXml());
            System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            // Data elements are keyed by their Name attribute; a missing key throws and produces
            // an error envelope.
            var data = doc.Root!.Element(ns + "EventData")!.Elements(ns + "Data").ToDictionary(
                e => (string)e.Attribute("Name")!, e => e.Value);
            var path = data["ObjectName"];
            // Only the root itself and its direct children pass: for root C:\A, C:\A\f.txt is kept
            // and C:\A\B\f.txt is dropped.
            if (!roots.Any(root => path.Equals(root, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase))) return;
            // AccessMask and ProcessId are parsed as base-16 text.
            var mask = Convert.ToUInt32(data["AccessMask"], 16);
            // Events whose mask shares no bit with 0x10046 are dropped.
            if ((mask & 0x10046u) == 0) return;
            Post(new Envelope(generation, record.RecordId, record.TimeCreated.Value.ToUniversalTime(), utc, qpc,
                path, data["ObjectType"], mask, Convert.ToInt32(data["ProcessId"], 16), data["ProcessName"]));
        }
        catch (Exception ex) { Post(new Envelope(generation, null, utc, utc, qpc, "", "", 0, 0, "", ex.Message)); }
    }

    void Post(Envelope item)
    {
        // After Dispose, envelopes are discarded without being counted as dropped.
        if (Volatile.Read(ref _disposed) != 0 || _queue.Writer.TryWrite(item)) return;
        Interlocked.Increment(ref _dropped);
    }

    void Process(Envelope item)
    {
        // A callback error latches every current root, since the failed record cannot be tied to
        // one.
        if (item.Error != null) { foreach (var r in _roots) Latch(r); Report(new { stavka = "watcher-greska", razlog = item.Error }); return; }
        var root = _roots.FirstOrDefault(r => item.Path.Equals(r, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetDirectoryName(item.Path), r, StringComparison.OrdinalIgnoreCase));
        if (root == null) return;
        // Every event that matches a root latches that root, even before any maintenance.
        Latch(root);
        var isRoot = item.Path.Equals(root, StringComparison.OrdinalIgnoreCase);
        AuditProcessResolver.Result? attribution = null;
        string? attributionError = null;
        // Process attribution is attempted only for child paths whose mask has a bit of 6 set; its
        // errors go into atribGreska instead of stopping the report.
        if (!isRoot && (item.Mask & 6u) != 0)
        {
            try
            {
                AuditObjectSecurity.ValidateFile(root, item.Path);
                attribution = _resolver.Resolve(item.Pid, item.Image, item.EventUtc, _config.CreationMarginMs);
            }
            catch (Exception ex) { attributionError = ex.Message; }
        }
        var avail = DateTime.UtcNow; var availQpc = System.Diagnostics.Stopwatch.GetTimestamp();
        var cls = isRoot ? "direktorij" : "izravni-potomak";
        // availabilityLagMs is callback time minus event time; availabilityLagQpcMs measures from
        // callback to this point on the performance counter.
        Report(new { stavka = "dogadjaj", recordId = item.RecordId, eventUtc = item.EventUtc, callbackUtc = item.CallbackUtc,
            callbackQpc = item.CallbackQpc, putanja = item.Path, tip = item.ObjectType, access = item.Mask, pid = item.Pid,
            slika = item.Image, klasa = cls, atribucija = attribution, atribGreska = attributionError,
            // Udaljeni UNC zahtjev ide kroz sistemski proces s praznim imenom.
            napomena = item.Pid <= 4 && string.IsNullOrEmpty(item.Image) ? "remote-write-unattributed" : null,
            availabilityResponseUtc = avail, availabilityQpc = availQpc,
            availabilityLagMs = (item.CallbackUtc - item.EventUtc).TotalMilliseconds,
            availabilityLagQpcMs = System.Diagnostics.Stopwatch.GetElapsedTime(item.CallbackQpc, availQpc).TotalMilliseconds,
            availabilitySource = true, saclMaintainedOnResponse = _config.MaintainSacl });
        if (!_config.MaintainSacl) return;
        // An event on the root directory triggers a full sweep of it; an event on a child
        // maintains only that file.
        if (isRoot) Sweep(root, item.RecordId); else Maintain(root, item.Path, false, item.RecordId);
    }

    void Sweep(string root, long? cause = null)
    {
        // Sweeps are skipped while alarm state or journal is unhealthy or stop is requested.
        if (!_stateHealthy || !_journal.Healthy || _stop.IsCancellationRequested) return;
        ReconcilePending(root);
        try { _policySuccess = (AuditObjectSecurity.ReadPolicy() & 1u) != 0; }
        catch (Exception ex) { _policySuccess = false; Latch(root); Report(new { stavka = "audit-politika-nedostupna", razlog = ex.Message }); }
        // The global policy is changed only when EnsurePolicy is set; otherwise an inactive policy
        // blocks maintenance of this root.
        if (!_policySuccess && _config.EnsurePolicy)
        {
            try
            {
                AuditObjectSecurity.EnableSuccessPolicy();
                _policySuccess = true; Latch(root);
                _log.Add("AUDIT: File System Success politika uključena (postavi-audit-politiku).");
                Report(new { stavka = "audit-politika-postavljena", root, politika = AuditObjectSecurity.ReadPolicy() });
            }
            catch (Exception ex) { Latch(root); Report(new { stavka = "audit-politika-postavka-neuspjela", razlog = ex.Message }); }
        }
        if (!_policySuccess) { Latch(root); Report(new { stavka = "audit-politika-neaktivna", root, napomena = "Odrzavanje blokirano; globalna politika se ne mijenja." }); return; }
        // The root directory is maintained first; if it is not supported, its files are not
        // visited.
        if (!Maintain(root, root, true, cause)) return;
        try
        {
            int seen = 0;
            foreach (var entry in Directory.EnumerateFileSystemEntries(root))
            {
                // Cancellation short-circuits before seen is incremented, so a stop breaks without
                // latching; only the 501st entry latches and reports the limit.
                if (_stop.IsCancellationRequested || ++seen > FileLimit)
                { if (seen <= FileLimit) break; Latch(root); Report(new { stavka = "limit-mape", root, limit = FileLimit }); break; }
                // Subdirectories are skipped; only direct child files are maintained.
                if ((File.GetAttributes(entry) & FileAttributes.Directory) == 0) Maintain(root, entry, false, cause);
            }
        }
        catch (Exception ex)
        {
            Latch(root);
            Report(new { stavka = "obilazak-neuspio", root, razlog = ex.Message });
        }
    }

    bool Maintain(string root, string path, bool directory, long? cause = null)
    {
        // Returns true only when audit is present or was restored; every guard here returns false
        // without reporting.
        if (!_stateHealthy || !_journal.Healthy || !_policySuccess || _stop.IsCancellationRequested || _journal.IsBlocked(path)) return false;
        var state = _journal.StateOf(path);
        // A path left in RecoveryPending by ReconcilePending is not touched until the journal
        // records another state.
        if (state == "RecoveryPending") return false;
        if (state == "Unsupported")
        {
            // Nakon rucne pripreme direktorija odrzavanje se nastavlja cim priprema vise nije potrebna.
            var prepared = false;
            // An Unsupported path is retried only if it is a directory marked for manual
            // preparation and NeedsRootPrepare now returns false; an exception there leaves it
            // unsupported.
            if (directory && _journal.DetailOf(path) == "potrebna-rucna-priprema-direktorija")
                try { prepared = !AuditObjectSecurity.NeedsRootPrepare(path); } catch { }
            if (!prepared) return false;
        }
        var expectedObjectId = _journal.ObjectIdOf(path);
        Guid? operationId = null;
        bool supported;
        try
        {
            var outcome = AuditObjectSecurity.Ensure(root, path, directory, change =>
            {
                // The callback handed to Ensure aborts on stop or pending configuration, latches
                // the root, requires the alarm to be persisted, and then begins a journal
                // operation whose id is kept.
                if (_stop.IsCancellationRequested) throw new OperationCanceledException();
                if (Volatile.Read(ref _pending) != null) throw new OperationCanceledException("Promjena konfiguracije u tijeku.");
                Latch(root);
                if (!_stateHealthy) throw new IOException("Trajni alarm nije zapisan.");
                operationId = _journal.Begin(root, change, cause);
            }, _checkpoint);
            // A mismatch needs both ids known; a missing id on either side is not treated as a
            // change.
            var mismatch = outcome.ObjectId != null && expectedObjectId != null && outcome.ObjectId != expectedObjectId;
            if (mismatch)
            {
                Latch(root); Report(new { stavka = "zdravlje-neusklađenost", putanja = path, ocekivanObjekt = expectedObjectId, stvarnObjekt = outcome.ObjectId, cause });
                // Brza ponovljena zamjena istog imena.
                var now = DateTime.UtcNow; if (!_swaps.TryGetValue(path, out var list)) _swaps[path] = list = new Queue<DateTime>();
                // Entries older than 60 seconds are dropped, so mismatches at 0, 20 and 40 s reach
                // a count of 3 and report cesta-zamjena once, while a fourth at 50 s makes 4 and
                // reports nothing more.
                list.Enqueue(now); while (list.Count > 0 && now - list.Peek() > TimeSpan.FromSeconds(60)) list.Dequeue();
                if (list.Count == 3) { Latch(root); Report(new { stavka = "cesta-zamjena", putanja = path, brojac = list.Count, prozorSek = 60 }); }
            }
            // The journal operation is closed as verified only when audit was restored and an
            // operation was actually begun.
            if (outcome.Decision == "audit-obnovljen" && operationId != null)
            {
                _journal.End(operationId.Value, "verified", outcome.Descriptor);
                _checkpoint?.Invoke("potvrdjeno");
            }
            if (outcome.Decision != "audit-prisutan") Report(new
            { stavka = "odrzavanje", cause, outcome, callbackUtc = DateTime.UtcNow, callbackQpc = System.Diagnostics.Stopwatch.GetTimestamp() });
            supported = outcome.Decision is "audit-prisutan" or "audit-obnovljen";
            if (outcome.Links is > 1 && _linkedNames.Add(path)) { Latch(root); Report(new { stavka = "vise-imena", putanja = path, links = outcome.Links, cause }); }
            // Supported decisions map to Supported, the two manual-preparation or model decisions
            // to Unsupported, and the rest to RecoveryFailed; a mismatch replaces the detail with
            // identitet-promijenjen.
            _journal.Observe(path, supported ? "Supported"
                : outcome.Decision is "potrebna-rucna-priprema-direktorija" or "nepodrzan-sacl-model" ? "Unsupported" : "RecoveryFailed",
                mismatch ? "identitet-promijenjen" : outcome.Decision, operationId, outcome.ObjectId);
            if (!supported) Latch(root);
        }
        catch (Exception ex)
        {
            Latch(root);
            // The journal write is best-effort here so the failure is still latched and reported.
            try { _journal.Observe(path, "RecoveryFailed", ex.Message, operationId); } catch { }
            Report(new { stavka = "obnova-neuspjela", putanja = path, razlog = ex.Message, cause, win32 = (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode,
                callbackUtc = DateTime.UtcNow, callbackQpc = System.Diagnostics.Stopwatch.GetTimestamp() });
            supported = false;
        }
        return supported;
    }

    /// <summary>
    /// Each journal entry that is pending, belongs to a current root (or to onlyRoot) and still
    /// needs reconciling is latched first, and the pass stops once the alarm cannot be persisted.
    /// </summary>
    void ReconcilePending(string? onlyRoot = null)
    {
        if (!_journal.Healthy) return;
        foreach (var entry in _journal.Pending)
        {
            if (_stop.IsCancellationRequested) return;
            var root = entry.Root;
            if (!_roots.Contains(root, StringComparer.OrdinalIgnoreCase)
                || (onlyRoot != null && !root.Equals(onlyRoot, StringComparison.OrdinalIgnoreCase))) continue;
            if (!_journal.NeedsReconcile(entry.Change.Path)) continue;
            Latch(root); if (!_stateHealthy) return;
            try
            {
                var outcome = AuditObjectSecurity.Reconcile(root, entry.Change);
                // nije-primijenjeno and potvrdjeno-oporavkom close the operation as not-applied or
                // recovered-verified; any other decision leaves the path RecoveryPending, which
                // Maintain then skips.
                if (outcome.Decision is "nije-primijenjeno" or "potvrdjeno-oporavkom")
                    _journal.End(entry.OperationId, outcome.Decision == "nije-primijenjeno" ? "not-applied" : "recovered-verified", outcome.Descriptor);
                else _journal.Observe(entry.Change.Path, "RecoveryPending", outcome.Decision, entry.OperationId);
                Report(new { stavka = "oporavak", operacija = entry.OperationId, ishod = outcome });
            }
            catch (Exception ex)
            {
                _journal.Observe(entry.Change.Path, "RecoveryFailed", ex.Message, entry.OperationId);
                Report(new { stavka = "oporavak-neuspio", operacija = entry.OperationId, razlog = ex.Message });
            }
        }
    }

    void LoadAlarms()
    {
        try
        {
            var path = Path.Combine(_baseDir, "audit-alarmi.json");
            // A missing file leaves the alarm set empty; a file that deserializes to null or fails
            // to parse blocks maintenance, though latches are still kept in memory.
            if (File.Exists(path)) _alarms = new(JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(path)) ?? throw new IOException("Prazno stanje audit alarma."), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) { _stateHealthy = false; _log.Add("AUDIT: stanje alarma ne valja; odrzavanje blokirano: " + ex.Message); }
    }

    void Latch(string root)
    {
        // Only the first latch of a root writes; the entry is added before writing, so a failed
        // write is not retried for that root.
        if (_alarms.ContainsKey(root)) return;
        _alarms[root] = DateTime.UtcNow;
        try
        {
            // With state unhealthy the latch stays in memory and no file is written.
            if (!_stateHealthy) return;
            var path = Path.Combine(_baseDir, "audit-alarmi.json");
            // The whole set goes to a temporary file written through and flushed to disk, then
            // moved over the real file.
            using (var fs = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            { JsonSerializer.Serialize(fs, _alarms); fs.Flush(true); }
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception ex) { _stateHealthy = false; _log.Add("AUDIT: zapis alarma nije uspio; odrzavanje blokirano: " + ex.Message); }
    }
    void Report(object value)
    {
        // Failures are logged and never thrown, so reporting never interrupts processing or
        // maintenance.
        try { Append("audit-dijagnostika.jsonl", value, false); }
        catch (Exception ex) { _log.Add("AUDIT: zapis dijagnostike nije uspio: " + ex.Message); }
    }

    void Append(string name, object value, bool durable)
    {
        var path = Path.Combine(_baseDir, name);
        // Non-durable files over 10 MiB are moved to the fixed name audit-dijagnostika.1.jsonl,
        // replacing any earlier copy.
        if (!durable && File.Exists(path) && new FileInfo(path).Length > 10 * 1024 * 1024) File.Move(path, Path.Combine(_baseDir, "audit-dijagnostika.1.jsonl"), true);
        using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, durable ? FileOptions.WriteThrough : FileOptions.None);
        var json = JsonSerializer.SerializeToUtf8Bytes(value);
        // One JSON object per line.
        fs.Write(json); fs.WriteByte((byte)'\n');
        if (durable) fs.Flush(true);
    }

    /// <summary>
    /// The field is cleared first so a second call does nothing, and the watcher is disposed even
    /// if disabling it throws.
    /// </summary>
    void CloseWatcher() { var w = _watcher; _watcher = null; if (w == null) return; try { w.Enabled = false; } finally { w.Dispose(); } }

    public void Dispose()
    {
        // Only the first call acts; after it, ApplyConfig and Post ignore new input.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel(); _queue.Writer.TryComplete();
        // Waits at most three seconds for the worker and ignores its exceptions; Dispose returns
        // even if the loop is still finishing.
        try { _worker.Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
    }
}
