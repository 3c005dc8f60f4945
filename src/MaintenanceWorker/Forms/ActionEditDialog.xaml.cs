/*
 * Edits a single ActionSpec. The constructor fills the action-type combo and copies any existing
 * spec into the fields. ApplyTip runs then and again on every type change, enabling the right
 * fields, resizing the target combo, reloading target suggestions and setting the description and
 * tooltips. Ok_Click checks the tail count, then builds Result with blank fields turned into null
 * and closes with DialogResult true.
 */
using MaintenanceWorker.Models;
using System.Windows;
using System.Windows.Controls;

namespace MaintenanceWorker.Forms;

/// <summary>
/// Dodaj/uredi jednu akciju u listi (reakcija na alarm ili reakcija nakon akcije).
/// Polja po TYPE-u: ubij→proces, pokreni→command u TargetCombo,
/// address+subject+body+tail za mail.
/// </summary>
public partial class ActionEditDialog : ThemedWindow
{
    /// <summary>
    /// The config is used only to feed WatchEntryDialog.SuggestTargets each time the type changes.
    /// </summary>
    private readonly WorkerConfig _cfg;

    /// <summary>
    /// Stays null unless OK passes validation.
    /// </summary>
    public ActionSpec? Result { get; private set; }

    /// <summary>
    /// A null spec means a new action. noPlanCall true removes "izvrsi-plan" from the type list.
    /// </summary>
    public ActionEditDialog(WorkerConfig cfg, ActionSpec? spec = null, bool noPlanCall = false)
    {
        _cfg = cfg;
        InitializeComponent();

        Title = spec == null ? "Nova akcija" : "Uredi akciju";

        // plan potprogram ne zove plan — to bi bila rekurzija (hijerarhija)
        TipCombo.ItemsSource = noPlanCall
            ? WatchEntryDialog.TipoviAkcija.Where(t => t != "izvrsi-plan").ToArray()
            : WatchEntryDialog.TipoviAkcija;
        if (spec != null)
        {
            // A type that is missing from ItemsSource leaves no selection, and ApplyTip then falls
            // back to TipCombo.Text.
            TipCombo.SelectedItem = spec.Type;
            TargetCombo.Text = spec.Target ?? "";
            ToBox.Text = spec.To ?? "";
            SubjectBox.Text = spec.Subject ?? "";
            BodyBox.Text = spec.Body ?? "";
            // A null TailLines becomes empty text, which means no tail.
            TailBox.Text = spec.TailLines?.ToString() ?? "";
        }
        else
        {
            // A new action starts with the first type in the list.
            TipCombo.SelectedIndex = 0;
        }
        // This explicit call makes the field states match the type even when no SelectionChanged
        // fired during construction.
        ApplyTip();
    }

    private void Tip_Changed(object sender, SelectionChangedEventArgs e) => ApplyTip();

    /// <summary>
    /// Po TYPE-u mijenja se namjena, širina i dostupnost TargetCombo-a, prijedlozi ciljeva,
    /// opis i tooltipovi; mail polja su dostupna samo za mail.
    /// </summary>
    private void ApplyTip()
    {
        string tip = TipCombo.SelectedItem as string ?? TipCombo.Text; // Text se osvježi tek nakon SelectionChanged
        bool isMail = tip == "mail";
        // Types in this list take no target, so TargetCombo is disabled. Mail is included because
        // it uses the four mail boxes instead of a target.
        bool noTarget = tip is "mail" or "ubij-drzaca" or "odblokiraj-sync" or "izoliraj" or "odizoliraj"
                              or "smrzni-drzaca" or "odmrzni" or "blokiraj-share" or "odblokiraj-share";

        TargetCombo.IsEnabled = !noTarget;
        // "pokreni" gets a 430-wide combo for full command lines; every other type gets 160.
        TargetCombo.Width = tip == "pokreni" ? 430 : 160;
        // A chained assignment enables or disables all four mail boxes together.
        ToBox.IsEnabled = SubjectBox.IsEnabled = BodyBox.IsEnabled = TailBox.IsEnabled = isMail;

        // Suggestions are recomputed for each type, so switching the type replaces the dropdown
        // items.
        TargetCombo.ItemsSource = WatchEntryDialog.SuggestTargets(_cfg, tip).ToArray();

        // An unknown type gets an empty description.
        TipOpis.Text = tip switch
        {
            "mail"                         => "šalje mail obavijest",
            "ubij"                         => "taskkill /F /T na proces",
            "ubij-drzaca"                  => "ubija proces koji drži dirnuti fajl",
            "pokreni"                      => "izvršava komandu (cmd /c)",
            "onemoguci-autostart"          => "briše autostart stavku (Run + schtasks)",
            "omoguci-autostart"            => "vraća onemogućenu autostart stavku",
            "zaustavi-sync"                => "kill + autostart + servis + fw po sync listi",
            "vrati-sync"                   => "inverz zaustavi-sync (oporavak)",
            "blokiraj-sync"                => "MW-sync-* firewall pravilo na sync exe",
            "odblokiraj-sync"              => "briše sva MW-* firewall pravila",
            "odmontiraj"                   => "unmount/offline/net use+fw po zastiti listi",
            "montiraj"                     => "inverz odmontiraja",
            "izoliraj"                     => "blokira sav outbound osim admin-pristup + smtp + dns whitelist",
            "odizoliraj"                   => "ukida izoliraj — outbound vraća na allow",
            "smrzni-drzaca"                => "suspendira procese koji drže dirnuti fajl — bez kontra-akcije, osumnjičenik ostaje smrznut",
            "odmrzni"                      => "resumea sve smrznute procese",
            "blokiraj-share"               => "MW-smb-in: blokira inbound TCP 445 — reže share-write udaljenom napadaču (i admin share!)",
            "odblokiraj-share"             => "ukida blokiraj-share — MW-smb-in pravilo se briše",
            "izvrsi-plan"                  => "izvršava imenovani plan (Postavke → Planovi) — potprogram bez rekurzije",
            _                              => ""
        };
        TipCombo.ToolTip = TipOpis.Text;

        TargetCombo.ToolTip = tip switch
        {
            "ubij"                => "ime procesa, npr. pCloud.exe",
            "pokreni"             => "cijela komandna linija\n\n" +
                                     "{file} = puni path dirnutog fajla\n" +
                                     "{basename} = samo ime fajla\n" +
                                     "{name} = ime zapisa\n" +
                                     "{time} = vrijeme okidanja",
            "onemoguci-autostart" or
            "omoguci-autostart"   => "ime autostart stavke",
            "zaustavi-sync" or
            "blokiraj-sync" or
            "vrati-sync"          => "ime programa — prazno = svi ☑ iz sync liste",
            "odmontiraj" or
            "montiraj"            => "slovo diska — prazno = svi ☑",
            "izvrsi-plan"         => "ime plana iz Postavke → Planovi (npr. PANIKA:KLOPKE)",
            _                     => ""
        };
        // Non-mail types get a null tooltip, so the disabled mail boxes show no hints.
        ToBox.ToolTip = isMail
            ? "prazno = default primatelj\nviše adresa sa ; — a@x; b@y\n\n" +
              "{file} = puni path dirnutog fajla\n" +
              "{basename} = samo ime fajla\n" +
              "{name} = ime zapisa\n" +
              "{time} = vrijeme okidanja"
            : null;
        SubjectBox.ToolTip = isMail
            ? "prazno = generički naslov\n\n" +
              "{file} = puni path dirnutog fajla\n" +
              "{basename} = samo ime fajla\n" +
              "{name} = ime zapisa\n" +
              "{time} = vrijeme okidanja"
            : null;
        BodyBox.ToolTip = isMail
            ? "prazno = generički tekst\nrep fajla dodaje se po Broj linija\n\n" +
              "{file} = puni path dirnutog fajla\n" +
              "{basename} = samo ime fajla\n" +
              "{name} = ime zapisa\n" +
              "{time} = vrijeme okidanja"
            : null;
        TailBox.ToolTip = isMail
            ? "zadnjih N linija dirnutog fajla\n0 ili prazno = bez repa"
            : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The tail count may be empty; otherwise it must parse as an int of 0 or more. "-3" or
        // "abc" shows a message and keeps the dialog open.
        string tailText = TailBox.Text.Trim();
        if (tailText.Length > 0 && (!int.TryParse(tailText, out int tailVal) || tailVal < 0))
        {
            ThemedMessageBox.Show(this, "Broj linija mora biti nenegativan broj.", "Akcija",
                MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }

        // Type comes from TipCombo.Text. int.Parse cannot fail here because of the check above,
        // and "0" is stored as 0, not null.
        Result = new ActionSpec
        {
            Type = TipCombo.Text,
            Target = Empty(TargetCombo.Text),
            To = Empty(ToBox.Text),
            Subject = Empty(SubjectBox.Text),
            Body = Empty(BodyBox.Text),
            TailLines = tailText.Length > 0 ? int.Parse(tailText) : null
        };
        DialogResult = true;
    }

    /// <summary>
    /// Whitespace-only text becomes null and anything else is trimmed; for example, "  a@x "
    /// becomes "a@x".
    /// </summary>
    private static string? Empty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
