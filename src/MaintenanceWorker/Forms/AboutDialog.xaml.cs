/*
 * Shows the program's about window. The constructor sets the version line from the build date,
 * loads the logos and fills two grids in code: the feature list and the technical info. Each grid
 * row holds a label TextBlock in column 0 and a value TextBlock in column 1. After Loaded, the
 * activation switch is set from Licenca.CheckActivation. Its Click handler asks for a code or a
 * confirmation, and puts the switch back whenever the user cancels or Licenca.RunElevated returns
 * false.
 */
using MaintenanceWorker.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MaintenanceWorker.Forms;

/// <summary>
/// Info dijalog: lista mogućnosti kao raspisani stupci, aktivacija toggle i tehničke
/// info grid-om.
/// </summary>
public partial class AboutDialog : ThemedWindow
{
    /// <summary>Lista mogućnosti za sekciju „Šta ovaj program radi" — raspisana u dva stupca
    /// (naziv — opis)</summary>
    private static readonly (string Name, string Desc)[] Features = new[]
    {
        ("Nadzor mapa i datoteka",
         "prati zadane mape i pojedine datoteke te javlja svaku novu, izmijenjenu ili obrisanu datoteku"),
        ("Nadzor servisa",
         "nadzire Windowse servise — ako praćeni servis stane, okida zadanu akciju (npr. mail); " +
         "tipična upotreba: upozorenje da je isključen antivirusni program"),
        ("Mamac",
         "datoteka ili mapa namijenjena napadaču — izgleda kao pravi dokument, ali je nitko u normalnom radu ne dira"),
        ("Klopka",
         "nadzor nad mamcem; čim ga netko dirne, klopka se \"spusti\" i pokreće zadanu reakciju " +
         "(gašenje programa, unmount diska, mail…)"),
        ("PANIKA / Vrati sve",
         "crveni gumb ručno spušta sve klopke odjednom — npr. kod sumnje na ransomware; Vrati sve poništava njihov učinak"),
        ("Tko piše po mamcima",
         "uključuje Windows-ovo bilježenje pristupa — kad netko dirne mamac, vidi se koji ju je program dirao; " +
         "tako se razotkriva napadačev program koji se zatim može blokirati " +
         "(npr. smrznuti proces koji drži mamac)"),
        ("Stvori mamac",
         "generator u dijalogu zapisa — jednim klikom stvara mapu s prividnim PDF fakturama i sam popunjava klopku"),
        ("Klopke na prijenosnim diskovima",
         "klopka na odspojenom disku ne pada — čeka i armira se sama kad se disk priključi; " +
         "odspajanje i spajanje se mogu javiti mailom (nedostupan/dostupan)"),
        ("Mail obavijesti",
         "alarmi i potvrde o okinutim klopkama stižu na e-mail"),
        ("Samoiscjeljenje postavki",
         "i same postavke programa su mamac — ako ih netko ošteti ili obriše, program ih sam obnavlja i javlja alarm"),
        ("Sync programi",
         "programi koji lokalne datoteke automatski kopiraju u oblak (pCloud, Google Drive, OneDrive…) — " +
         "program ih sam pronalazi, a panika ih odmah gasi da šifrirane datoteke ne stignu u oblak"),
        ("Web nadogradnja",
         "na zahtjev provjerava postoji li novija verzija i sam je instalira"),
        ("Rad u pozadini",
         "pokreće se zajedno s računalom i radi i kad nitko nije prijavljen — ne treba ga ručno pokretati"),
    };

    public AboutDialog()
    {
        InitializeComponent();

        // The version line shows the date returned by UpdateService.GetLocalBuildDate, not an
        // assembly version number.
        VersionText.Text = "Verzija " + UpdateService.GetLocalBuildDate();

        // logo programa (png, inače ico)
        try { LogoImage.Source = AppIcons.Get("MW.png", 84); }
        catch { /* fallback na ico ispod */ }
        // AppIcons.Get catches its own errors and returns null, so this null check, more than the
        // catch above, is what falls back to the .ico. Both images are decoded at 84 px width.
        if (LogoImage.Source == null) LogoImage.Source = AppIcons.Get("MW.ico", 84);
        // If the second logo cannot be loaded, its Image simply stays empty.
        try { FfLogo.Source = AppIcons.Get("FF-logo.png", 84); } catch { /* ikona opcionalna */ }

        // Both grids are built after InitializeComponent so that FeaturesGrid and TechGrid already
        // exist.
        FillFeatures();
        FillTech();

        // switch aktivacija — reflektira stvarno stanje licence (elevacija pri promjeni)
        Loaded += (_, _) => ActSwitch.IsChecked =
            Licenca.CheckActivation() == Licenca.ActivationState.Activated;
    }

    /// <summary>Toggle okida elevirano aktiviranje ili deaktiviranje licence.</summary>
    private void ActSwitch_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked already holds the value after the click, so true means the user is switching
        // activation on.
        if (ActSwitch.IsChecked == true)
        {
            // Licenca.ValidateActivationCode is passed as a delegate, and the code the user enters
            // is read back from sw.Sifra.
            var sw = new SifraWindow("Aktivacija",
                "Unesite aktivacijsku šifru u obliku XXX-XXX-XXXX. Šifru dobivaš od prodavatelja.",
                Licenca.ValidateActivationCode, null, "XXX-XXX-XXXX") { Owner = this };
            // Because of short-circuit evaluation, RunElevated is called only after a confirmed
            // dialog. The code is wrapped in quotes inside the argument string. On success the
            // switch stays on.
            if (sw.ShowDialog() == true && Licenca.RunElevated($"--lic-activate \"{sw.Sifra}\""))
                return;
            // A cancelled dialog or a false result turns the switch back off, so it never shows an
            // activation that did not happen.
            ActSwitch.IsChecked = false;
        }
        else
        {
            // Any answer other than Yes, including closing the box, restores the checked state and
            // leaves the licence alone.
            if (ThemedMessageBox.Show(this,
                    "Želiš li doista deaktivirati aplikaciju? Servis se zaustavlja, " +
                    "a sljedeći pokretaj će ponovno tražiti aktivacijsku šifru.",
                    "Deaktivacija", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                ActSwitch.IsChecked = true;
                return;
            }
            // If the deactivation call returns false, the switch returns to on.
            if (!Licenca.RunElevated("--lic-deactivate"))
                ActSwitch.IsChecked = true;
        }
    }

    /// <summary>
    /// Adds one Auto-height row per Features tuple. The name goes in column 0 in italics and the
    /// description in column 1; both wrap and are top-aligned so long descriptions stay level with
    /// their names.
    /// </summary>
    private void FillFeatures()
    {
        int row = 0;
        foreach (var (name, desc) in Features)
        {
            FeaturesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var n = new TextBlock
            {
                Text = name, FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 12, 7), VerticalAlignment = VerticalAlignment.Top,
            };
            // SetResourceReference works like a dynamic resource, so the colour follows theme
            // changes at runtime instead of staying fixed.
            n.SetResourceReference(TextBlock.ForegroundProperty, "AboutFeatureBrush");
            Grid.SetRow(n, row);
            FeaturesGrid.Children.Add(n);

            var d = new TextBlock
            {
                Text = desc, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 7), VerticalAlignment = VerticalAlignment.Top,
            };
            d.SetResourceReference(TextBlock.ForegroundProperty, "AboutTextBrush");
            Grid.SetRow(d, row); Grid.SetColumn(d, 1);
            FeaturesGrid.Children.Add(d);
            // The counter advances once per pair, so the name and the description share the same
            // row index.
            row++;
        }
    }

    private void FillTech()
    {
        // These values are read once when the dialog opens, so Memory is a snapshot, not a live
        // reading.
        var rows = new[]
        {
            ("Runtime",      $".NET {Environment.Version}"),
            ("Framework",    "WPF"),
            ("OS",           OsName()),
            ("Architecture", Environment.Is64BitOperatingSystem ? "x64" : "x86"),
            ("Memory",       MemoryUsage()),
        };
        int row = 0;
        foreach (var (label, value) in rows)
        {
            TechGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 10.0 * 4 / 3 ≈ 13.33 device-independent units, which is 10 points at 96 units per
            // inch.
            var l = new TextBlock { Text = label, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                                    FontSize = 10.0 * 4 / 3, Margin = new Thickness(0, 0, 0, 5) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "AboutTechLabelBrush");
            Grid.SetRow(l, row);
            TechGrid.Children.Add(l);

            // The left margin of 16 separates the value column from the label column.
            var v = new TextBlock { Text = value, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                                    FontSize = 10.0 * 4 / 3, Margin = new Thickness(16, 0, 0, 5) };
            v.SetResourceReference(TextBlock.ForegroundProperty, "AboutFeatureBrush");
            Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            TechGrid.Children.Add(v);
            row++;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Esc closes the dialog the same way as OK.
    /// </summary>
    protected override void OnEscapePressed() => Close();

    /// <summary>
    /// Windows 10 and 11 both report major version 10, so they are grouped together. Older systems
    /// show raw numbers; for example, 6.1 gives "Windows 6.1".
    /// </summary>
    private static string OsName()
    {
        var v = Environment.OSVersion.Version;
        if (v.Major >= 10) return "Windows 10/11";
        return $"Windows {v.Major}.{v.Minor}";
    }

    private static string MemoryUsage()
    {
        // Any exception while reading the process gives "?" instead of failing the dialog.
        try
        {
            var p = Process.GetCurrentProcess();
            // Integer division truncates the value; for example, 157,286,400 bytes gives "150 MB".
            return $"{p.WorkingSet64 / (1024 * 1024)} MB";
        }
        catch { return "?"; }
    }
}
