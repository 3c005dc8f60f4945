/*
 * Edits one watch entry in a modal window. The constructor copies the given entry, or a new one,
 * into the controls and into two observable lists. Actions and recovery steps are edited through
 * ActionEditDialog, and Ok_Click checks the name and builds a new WatchEntry into Result, which
 * the caller reads only when ShowDialog returns true. Recovery follows the actions: each change to
 * the action list derives recovery again through Inverz, but only while recovery is empty or still
 * equals what was derived from the previous actions. Recovery the user changed by hand is kept.
 * _prevActions holds the snapshot that comparison needs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MaintenanceWorker.Models;
using MaintenanceWorker.Services;
using Microsoft.Win32;

namespace MaintenanceWorker.Forms;

/// <summary>
/// Dodaj/uredi jedan nadzorni zapis: mapa, datoteka ili servis, događaji, akcije i oporavak.
/// Oporavak se izvodi iz akcija (Inverz) dok ga korisnik ne promijeni.
/// </summary>
public partial class WatchEntryDialog : ThemedWindow
{
    /// <summary>Tipovi akcija koje motor zna (ActionRunner.Execute).</summary>
    public static readonly string[] TipoviAkcija =
    {
        "mail", "pokreni", "ubij", "ubij-drzaca", "onemoguci-autostart", "omoguci-autostart",
        "zaustavi-sync", "vrati-sync", "blokiraj-sync", "odblokiraj-sync", "odmontiraj", "montiraj",
        "izoliraj", "odizoliraj", "blokiraj-share", "odblokiraj-share", "smrzni-drzaca", "odmrzni", "izvrsi-plan",
    };

    /// <summary>
    /// These are the only types the combo offers; an entry whose Type matches none of them opens as
    /// "mapa".
    /// </summary>
    static readonly string[] Tipovi = { "mapa", "datoteka", "servis" };
    /// <summary>
    /// One checkbox is built per name, in this order, and Ok_Click reads the checked names back as
    /// the On list.
    /// </summary>
    static readonly string[] Dogadaji = { "novi", "promjena", "obrisan", "preimenovan", "ugašen", "pokrenut", "dostupan", "nedostupan" };

    /// <summary>Prijedlozi cilja iz worker.cfg za zadani tip akcije.</summary>
    public static IEnumerable<string> SuggestTargets(WorkerConfig cfg, string tip) => (tip switch
    {
        "ubij" => cfg.SyncProgrami.Select(s => s.Proces),
        "onemoguci-autostart" or "omoguci-autostart" => cfg.SyncProgrami.SelectMany(s => s.Autostart),
        "zaustavi-sync" or "vrati-sync" or "blokiraj-sync" => cfg.SyncProgrami.Select(s => s.Ime),
        "odmontiraj" or "montiraj" => cfg.Diskovi.Select(d => d.Slovo),
        "izvrsi-plan" => cfg.Planovi.Keys,
        _ => Enumerable.Empty<string?>(),
    }).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).Distinct();

    readonly WorkerConfig _cfg;
    /// <summary>
    /// Null means a new entry. It sets the title and lets an edited entry keep its own name in the
    /// duplicate check.
    /// </summary>
    readonly string? _oldName;
    readonly ObservableCollection<ActionSpec> _actions, _recovery;
    /// <summary>
    /// The action list as it stood before the latest change. ActionsChanged compares the current
    /// recovery with what Inverz derives from it.
    /// </summary>
    List<ActionSpec> _prevActions;

    public WatchEntry? Result { get; private set; }

    public WatchEntryDialog(WorkerConfig cfg, WatchEntry? entry = null)
    {
        _cfg = cfg;
        _oldName = entry?.Name;
        entry ??= new WatchEntry();
        InitializeComponent();
        Title = _oldName == null ? "Novi zapis" : "Uredi zapis";

        NameBox.Text = entry.Name;
        TypeCombo.ItemsSource = Tipovi;
        // The match ignores case, so "Mapa" selects "mapa"; a null or unknown type falls back to
        // "mapa".
        TypeCombo.SelectedItem = Tipovi.FirstOrDefault(t => t.Equals(entry.Type, StringComparison.OrdinalIgnoreCase)) ?? "mapa";
        PathBox.Text = entry.Path ?? "";
        ServiceBox.Text = entry.Service ?? "";
        MatchBox.Text = entry.Match;
        foreach (var d in Dogadaji)
            OnPanel.Children.Add(new CheckBox
            {
                Content = d, Margin = new Thickness(0, 0, 12, 2),
                IsChecked = entry.On.Contains(d, StringComparer.OrdinalIgnoreCase),
            });
        LatchCheck.IsChecked = entry.Latch;
        WaitFreeCheck.IsChecked = entry.WaitForFree;

        // The collections are filled from the entry's lists, so adding, removing or reordering
        // here does not change the entry's own lists; Ok_Click builds a new entry instead.
        _actions = new(entry.Actions);
        _recovery = new(entry.OnReset);
        // Baseline for the first change: recovery loaded from the entry counts as unedited only if
        // it equals Derive of these actions.
        _prevActions = entry.Actions.ToList();
        ActionsGrid.ItemsSource = _actions;
        RecoveryGrid.ItemsSource = _recovery;
        // The handler is attached after the grids are filled, so loading the entry does not
        // rewrite its stored recovery. Only changes to the action list trigger it; changes to the
        // recovery list do not.
        _actions.CollectionChanged += (_, _) => ActionsChanged();
        DataGridDrag.EnableReorder(ActionsGrid, _actions);
        DataGridDrag.EnableReorder(RecoveryGrid, _recovery);
        WindowStateStore.Restore(this);
    }

    /// <summary>
    /// Falls back to "mapa" while nothing is selected.
    /// </summary>
    string Tip => TypeCombo.SelectedItem as string ?? "mapa";

    void Type_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Service entries use only the service box, and the others use only the path. The match
        // pattern applies only to folders.
        PathPanel.IsEnabled = Tip != "servis";
        ServicePanel.IsEnabled = Tip == "servis";
        MatchBox.IsEnabled = Tip == "mapa";
    }

    /// <summary>Oporavak koji korisnik nije mijenjao (prazan ili izveden iz prijašnjih akcija) prati akcije.</summary>
    void ActionsChanged()
    {
        // Example: actions [A] with recovery Derive([A]). The user adds B, recovery still equals
        // Derive of the previous [A], so it becomes Derive([A, B]). If the user had changed
        // recovery to [X], the comparison fails and [X] stays.
        if (_recovery.Count == 0 || Inverz.SameList(_recovery, Inverz.Derive(_prevActions)))
        {
            _recovery.Clear();
            foreach (var a in Inverz.Derive(_actions)) _recovery.Add(a);
        }
        // The snapshot is taken after every change, whether or not recovery was rewritten, so the
        // next comparison uses the list that was shown.
        _prevActions = _actions.ToList();
    }

    (DataGrid Grid, ObservableCollection<ActionSpec> Items) List(object sender) =>
        (sender as FrameworkElement)?.Tag as string == "R" ? (RecoveryGrid, _recovery) : (ActionsGrid, _actions);

    void Add_Click(object sender, RoutedEventArgs e)
    {
        // A sender whose Tag is "R" works on the recovery grid and any other sender on the action
        // grid, so one handler set serves both grids.
        var (_, items) = List(sender);
        var d = new ActionEditDialog(_cfg) { Owner = this };
        if (d.ShowDialog() == true && d.Result != null) items.Add(d.Result);
    }

    void Edit_Click(object sender, RoutedEventArgs e)
    {
        var (grid, items) = List(sender);
        if (grid.SelectedItem is not ActionSpec a) return;
        var d = new ActionEditDialog(_cfg, a) { Owner = this };
        // The edited action replaces the old one at the same index, so the order is kept and a
        // change in the action grid still runs ActionsChanged.
        if (d.ShowDialog() == true && d.Result != null) items[items.IndexOf(a)] = d.Result;
    }

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        var (grid, items) = List(sender);
        // Does nothing when no row is selected.
        if (grid.SelectedItem is ActionSpec a) items.Remove(a);
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        // A file entry gets a file picker, and every other type gets a folder picker that starts
        // from the current path text.
        if (Tip == "datoteka")
        {
            var f = new OpenFileDialog { Title = "Datoteka za nadzor", FileName = PathBox.Text };
            if (f.ShowDialog(this) == true) PathBox.Text = f.FileName;
            return;
        }
        var d = new OpenFolderDialog { Title = "Mapa za nadzor", FolderName = PathBox.Text };
        if (d.ShowDialog(this) == true) PathBox.Text = d.FolderName;
    }

    /// <summary>Novi mamac postaje klopka: putanja, tip mapa, zasun uključen.</summary>
    void Bait_Click(object sender, RoutedEventArgs e)
    {
        // The creation dialog starts in the typed path when it is an existing folder; otherwise it
        // starts in the parent of the typed path.
        string? parent = Directory.Exists(PathBox.Text) ? PathBox.Text : Path.GetDirectoryName(PathBox.Text);
        var d = new BaitCreateDialog(parent) { Owner = this };
        if (d.ShowDialog() != true || d.ResultPath == null) return;
        // The new decoy folder becomes the watched path, as a folder entry with the latch turned
        // on.
        PathBox.Text = d.ResultPath;
        TypeCombo.SelectedItem = "mapa";
        LatchCheck.IsChecked = true;
    }

    void Service_Click(object sender, RoutedEventArgs e)
    {
        var d = new ServicePickerDialog(ServiceBox.Text.Trim()) { Owner = this };
        // The current box text is passed in as the starting value. A confirmed dialog with no
        // selection empties the box.
        if (d.ShowDialog() == true) ServiceBox.Text = d.Selected ?? "";
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // Names are trimmed before the empty check and before they are stored.
        if (name.Length == 0)
        {
            ThemedMessageBox.Show(this, "Ime ne može biti prazno.", "Zapis");
            return;
        }
        // The duplicate check ignores case but lets the entry keep its own old name. Example:
        // renaming "Klopka" to "klopka" passes, because the only match is the entry itself.
        if (_cfg.Watch.Any(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && w.Name != _oldName))
        {
            ThemedMessageBox.Show(this, $"Zapis '{name}' već postoji.", "Zapis");
            return;
        }
        // A service entry stores only Service and a path entry stores only Path. Blank text
        // becomes null, and a blank match pattern becomes "*".
        bool servis = Tip == "servis";
        Result = new WatchEntry
        {
            Name = name,
            Type = Tip,
            Path = servis ? null : Empty(PathBox.Text),
            Service = servis ? Empty(ServiceBox.Text) : null,
            Match = MatchBox.Text.Trim().Length == 0 ? "*" : MatchBox.Text.Trim(),
            On = OnPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList(),
            Actions = _actions.ToList(),
            OnReset = _recovery.ToList(),
            Latch = LatchCheck.IsChecked == true,
            WaitForFree = WaitFreeCheck.IsChecked == true,
        };
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Whitespace-only text turns into null; any other text is stored trimmed.
    /// </summary>
    static string? Empty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
