/*
 * The main window of the GUI. A three-second timer reloads worker.cfg when its write time changes,
 * reads state.json and the journal, and rebuilds each grid only when its content differs, keeping
 * the selection. Edits reload the config first, change _cfg in memory and then call SaveConfig,
 * which writes the file and forces a reload. Commands reach the engine as empty cmd.* files, with
 * entry names passed through CmdFile.Safe.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using MaintenanceWorker.Forms;
using MaintenanceWorker.Models;
using MaintenanceWorker.Services;

namespace MaintenanceWorker;

/// <summary>
/// Glavni prozor: naredbe motoru (cmd.*), nadzorni zapisi sa stanjem iz state.json,
/// Dnevnik, planovi i log. Konfiguracija se sprema kroz ConfigLoader.Save.
/// </summary>
public partial class MainWindow : ThemedWindow
{
    /// <summary>
    /// A record, so the rows compare by value and RefreshStatus can detect change with
    /// SequenceEqual.
    /// </summary>
    public sealed record EntryRow(string Name, string Type, string? Cilj, string Aktivan, string Zasun,
                                  string? Okidanje, string? Datoteka);

    static readonly string BaseDir = AppContext.BaseDirectory;
    readonly WorkerLog _log = new();
    readonly ConfigLoader _loader;
    readonly StatusStore _status = new(BaseDir);
    readonly Dnevnik _dnevnik = new(BaseDir);
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the refresh can touch controls directly.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    WorkerConfig _cfg = new();
    /// <summary>
    /// The last write time loaded. The default value forces the next ReloadConfig to load.
    /// </summary>
    DateTime _cfgTime;
    List<EntryRow> _rows = new();
    string _journalSig = "";

    public MainWindow()
    {
        InitializeComponent();
        TabControl = Tabs;
        _loader = new ConfigLoader(Path.Combine(BaseDir, "worker.cfg"), _log);
        ReloadConfig();
        RefreshStatus();
        LogBox.Text = _log.Tail();
        // While a dialog owned by this window is open, refreshing is skipped so that _cfg is not
        // replaced under an editor that holds entries from it.
        _timer.Tick += (_, _) => { if (OwnedWindows.Count == 0) RefreshStatus(); }; // ne dok je dijalog otvoren
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
        WindowStateStore.Restore(this);
    }

    protected override void OnEscapePressed() { }

    // ---------- konfiguracija i stanje ----------

    /// <summary>Ponovno učitava worker.cfg ako se promijenio (motor ga obnavlja, korisnik ga uređuje u datoteci).</summary>
    void ReloadConfig()
    {
        var t = File.GetLastWriteTimeUtc(_loader.ConfigPath);
        // Loads only when the write time differs from the one last seen, except on the first call.
        if (t == _cfgTime && _cfgTime != default) return;
        _cfgTime = t;
        _cfg = _loader.Load();
        // Each plan row shows its name and its steps joined by commas, with the target after the
        // type when there is one, e.g. "ubij X, mail".
        PlansGrid.ItemsSource = _cfg.Planovi.Select(p => new KeyValuePair<string, string>(p.Key,
            string.Join(", ", p.Value.Select(a => a.Target == null ? a.Type : $"{a.Type} {a.Target}")))).ToList();
    }

    void SaveConfig()
    {
        // A failed save is reported but the reload still runs. In that case the reload restores
        // _cfg from the file, so the unsaved change is dropped.
        try { _loader.Save(_cfg); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "worker.cfg nije spremljen: " + ex.Message, "Spremanje",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Resetting the time forces a reload even when the file system reports an unchanged write
        // time.
        _cfgTime = default;
        ReloadConfig();
        RefreshStatus();
    }

    void RefreshStatus()
    {
        ReloadConfig();
        var st = _status.Read();
        EngineText.Text = st == null ? "Motor: nema stanja (state.json)"
            : $"Motor: {st.Engine}" + (st.AuditPolicy != null ? $"    Audit politika: {st.AuditPolicy}" : "");

        // State is matched to entries by exact name. An entry with no state shows "?" as armed and
        // an empty latch column.
        var rows = _cfg.Watch.Select(w =>
        {
            var s = st?.Entries.FirstOrDefault(x => x.Name == w.Name);
            // The latch column takes the first true case among resetting, latched, and latch
            // configured; otherwise it shows a dash.
            return new EntryRow(w.Name, w.Type, w.Path ?? w.Service,
                s == null ? "?" : s.Armed ? "da" : "ne",
                s == null ? "" : s.Resetting ? "poništava" : s.Latched ? "OKINUT" : w.Latch ? "spreman" : "—",
                s?.LastTrigger?.ToString("dd.MM.yyyy. HH:mm:ss"), s?.LastFile);
        }).ToList();
        // Rebuilt only on a real change so the grid does not flicker or lose scroll position. The
        // selection is restored by name.
        if (!_rows.SequenceEqual(rows))
        {
            var sel = (EntriesGrid.SelectedItem as EntryRow)?.Name;
            EntriesGrid.ItemsSource = _rows = rows;
            EntriesGrid.SelectedItem = rows.FirstOrDefault(r => r.Name == sel);
        }

        // The journal is shown newest first. Example signature: "5:False,4:True". Only new ids or
        // changed undo flags trigger a rebuild.
        var journal = _dnevnik.Read().OrderByDescending(j => j.Id).ToList();
        var sig = string.Join(",", journal.Select(j => $"{j.Id}:{j.Ukinjeno}"));
        if (sig != _journalSig)
        {
            var sel = (JournalGrid.SelectedItem as DnevnikEntry)?.Id;
            _journalSig = sig;
            JournalGrid.ItemsSource = journal;
            JournalGrid.SelectedItem = journal.FirstOrDefault(j => j.Id == sel);
        }
    }

    /// <summary>Naredba motoru: prazna datoteka cmd.&lt;command&gt;.</summary>
    void Send(string command)
    {
        // A write failure is shown to the user instead of being thrown.
        try { CmdFile.Send(command); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, $"Naredba cmd.{command} nije poslana: {ex.Message}", "Naredba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------- traka ----------

    void Panic_Click(object sender, RoutedEventArgs e)
    {
        if (ThemedMessageBox.Show(this, "Spustiti sve klopke odjednom (PANIKA)?", "PANIKA",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            Send("panic");
    }

    void ResetAll_Click(object sender, RoutedEventArgs e) => Send("reset");
    void TestMail_Click(object sender, RoutedEventArgs e) => Send("testmail");
    void Check_Click(object sender, RoutedEventArgs e) => Send("provjeri");
    void Upute_Click(object sender, RoutedEventArgs e) => new UputeDialog { Owner = this }.ShowDialog();
    void Changelog_Click(object sender, RoutedEventArgs e) => new ChangelogDialog { Owner = this }.ShowDialog();
    void About_Click(object sender, RoutedEventArgs e) => new AboutDialog { Owner = this }.ShowDialog();

    /// <summary>
    /// The handler is async void, so every failure is caught and shown here. No update, a cancelled
    /// dialog or no downloaded installer each end the handler quietly or with a message.
    /// </summary>
    async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateInfo? info;
        try { info = await UpdateService.CheckAsync(); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "Provjera nadogradnje nije uspjela: " + ex.Message, "Nadogradnja",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (info == null)
        {
            ThemedMessageBox.Show(this, "Nema novije verzije (ili adresa nadogradnje nije zadana u worker.ini).",
                "Nadogradnja", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var d = new UpdateDialog(info, UpdateService.GetLocalBuildDate()) { Owner = this };
        if (d.ShowDialog() != true || info.InstallerPath == null) return;
        // The installer is opened through the shell, and the app exits only if that start
        // succeeds.
        try { Process.Start(new ProcessStartInfo(info.InstallerPath) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "Instalacija nije pokrenuta: " + ex.Message, "Nadogradnja",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Application.Current.Shutdown();
    }

    // ---------- Nadzor ----------

    WatchEntry? SelectedEntry() =>
        EntriesGrid.SelectedItem is EntryRow r ? _cfg.Watch.FirstOrDefault(w => w.Name == r.Name) : null;

    /// <summary>
    /// Reloads before opening the dialog, so the duplicate check and the save work on the current
    /// file content.
    /// </summary>
    void EntryAdd_Click(object sender, RoutedEventArgs e)
    {
        ReloadConfig();
        var d = new WatchEntryDialog(_cfg) { Owner = this };
        if (d.ShowDialog() != true || d.Result == null) return;
        _cfg.Watch.Add(d.Result);
        SaveConfig();
    }

    void EntryEdit_Click(object sender, RoutedEventArgs e)
    {
        ReloadConfig();
        if (SelectedEntry() is not { } w) return;
        var d = new WatchEntryDialog(_cfg, w) { Owner = this };
        if (d.ShowDialog() != true || d.Result == null) return;
        // The edited entry replaces the old one at its list position.
        _cfg.Watch[_cfg.Watch.IndexOf(w)] = d.Result;
        SaveConfig();
    }

    void EntryDelete_Click(object sender, RoutedEventArgs e)
    {
        ReloadConfig();
        if (SelectedEntry() is not { } w) return;
        if (ThemedMessageBox.Show(this, $"Obrisati zapis '{w.Name}'?", "Obriši",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _cfg.Watch.Remove(w);
        SaveConfig();
    }

    void EntryReset_Click(object sender, RoutedEventArgs e)
    {
        // The entry name goes through Safe, e.g. "a/b" becomes "cmd.reset.a_b".
        if (EntriesGrid.SelectedItem is EntryRow r) Send("reset." + CmdFile.Safe(r.Name));
    }

    void EntrySim_Click(object sender, RoutedEventArgs e)
    {
        if (EntriesGrid.SelectedItem is EntryRow r) Send("sim." + CmdFile.Safe(r.Name));
    }

    // ---------- Dnevnik ----------

    void Ukini_Click(object sender, RoutedEventArgs e)
    {
        // Only journal rows that can be undone and have not been undone yet send a command,
        // addressed by id.
        if (JournalGrid.SelectedItem is DnevnikEntry { Ukinjivo: true, Ukinjeno: false } j) Send("ukini." + j.Id);
    }

    void UkiniSve_Click(object sender, RoutedEventArgs e) => Send("ukini-sve");

    void UkiniZapis_Click(object sender, RoutedEventArgs e)
    {
        // Undoes everything recorded for the selected row's entry name.
        if (JournalGrid.SelectedItem is DnevnikEntry j) Send("ukini-sve." + CmdFile.Safe(j.Zapis));
    }

    // ---------- Postavke → Planovi ----------

    string? SelectedPlan() => (PlansGrid.SelectedItem as KeyValuePair<string, string>?)?.Key;

    void PlanAdd_Click(object sender, RoutedEventArgs e)
    {
        ReloadConfig();
        var d = new PlanEditDialog(_cfg) { Owner = this };
        if (d.ShowDialog() != true) return;
        SetPlan(d.PlanName, d.Actions);
    }

    void PlanEdit_Click(object sender, RoutedEventArgs e)
    {
        ReloadConfig();
        // The selected plan must still exist after the reload, or nothing opens.
        if (SelectedPlan() is not { } name || !_cfg.Planovi.TryGetValue(name, out var steps)) return;
        var d = new PlanEditDialog(_cfg, name, steps) { Owner = this };
        if (d.ShowDialog() != true) return;
        SetPlan(name, d.Actions);
    }

    /// <summary>Sprema plan; PANIKA:X dobiva par (Inverz.PairPlan) izveden iz koraka kad para nema
    /// ili je par izveden iz prijašnjih koraka.</summary>
    void SetPlan(string name, List<ActionSpec> steps)
    {
        // Example: saving "PANIKA:X" writes Derive(steps) into its pair plan if the pair is
        // missing, or if it still equals Derive of the previous steps. A hand-edited pair is kept,
        // and so is an existing pair when the plan itself is new.
        _cfg.Planovi.TryGetValue(name, out var old);
        _cfg.Planovi[name] = steps;
        if (name.StartsWith("PANIKA:") && Inverz.PairPlan(name) is { } pair
            && (!_cfg.Planovi.TryGetValue(pair, out var cur) || (old != null && Inverz.SameList(cur, Inverz.Derive(old)))))
            _cfg.Planovi[pair] = Inverz.Derive(steps);
        SaveConfig();
    }

    void PlanDelete_Click(object sender, RoutedEventArgs e)
    {
        ReloadConfig();
        if (SelectedPlan() is not { } name) return;
        if (ThemedMessageBox.Show(this, $"Obrisati plan '{name}'?", "Obriši",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Only the named plan is removed; a PANIKA pair plan stays.
        _cfg.Planovi.Remove(name);
        SaveConfig();
    }

    // ---------- Log ----------

    void LogRefresh_Click(object sender, RoutedEventArgs e)
    {
        LogBox.Text = _log.Tail();
        LogBox.ScrollToEnd();
    }

    void LogClear_Click(object sender, RoutedEventArgs e)
    {
        // The log is cleared first, and the refresh then shows the emptied log.
        _log.Clear();
        LogRefresh_Click(sender, e);
    }
}
