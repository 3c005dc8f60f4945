/*
 * Collects a parent folder, a folder name and a file count, with a browse button and up/down
 * steppers limited to 1–5000. Create checks the inputs, makes sure the parent exists and calls
 * DecoyGenerator.Generate. The returned path is stored in ResultPath and the dialog closes with
 * true. Any exception is shown to the user and the dialog stays open.
 */
using MaintenanceWorker.Services;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace MaintenanceWorker.Forms;

/// <summary>
/// Generator mamaca iz dijaloga zapisa: roditeljska mapa + ime mape (default
/// '00_NEMOJ_ME_DIRATI') + broj fajlova (default 100) → stvori mapu s prividnim PDF
/// fakturama; putanja se vraća kroz ResultPath.
/// </summary>
public partial class BaitCreateDialog : ThemedWindow
{
    /// <summary>
    /// Null unless generation succeeded.
    /// </summary>
    public string? ResultPath { get; private set; }

    public BaitCreateDialog(string? initialParent)
    {
        InitializeComponent();
        ParentBox.Text = initialParent ?? "";
        NameBox.Text = "00_NEMOJ_ME_DIRATI";
        CountBox.Text = "100";
    }

    private void CountUp_Click(object sender, RoutedEventArgs e) => Bump(+1);

    private void CountDown_Click(object sender, RoutedEventArgs e) => Bump(-1);

    private void Bump(int delta)
    {
        // Text that cannot be parsed restarts from 100. The clamp keeps the result in 1–5000, so
        // 5000+1 stays 5000 and 1−1 stays 1.
        int cur = int.TryParse(CountBox.Text.Trim(), out int v) ? v : 100;
        CountBox.Text = Math.Clamp(cur + delta, 1, 5000).ToString();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Roditeljska mapa za mamac",
            FolderName = ParentBox.Text
        };
        // The folder is replaced only when the picker is confirmed.
        if (dlg.ShowDialog(this) == true)
            ParentBox.Text = dlg.FolderName;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        string parent = ParentBox.Text.Trim();
        string name = NameBox.Text.Trim();
        if (parent.Length == 0 || name.Length == 0)
        {
            ThemedMessageBox.Show(this, "Potrebna je roditeljska mapa i ime mape.",
                "Stvori mamac", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A typed count is checked against the same 1–5000 range that Bump enforces.
        if (!int.TryParse(CountBox.Text.Trim(), out int count) || count < 1 || count > 5000)
        {
            ThemedMessageBox.Show(this, "Broj fajlova mora biti 1–5000.",
                "Stvori mamac", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // CreateDirectory does nothing if the folder exists and creates any missing parent
            // folders.
            Directory.CreateDirectory(parent);
            // The wait cursor is not reset on success because setting DialogResult closes the
            // window.
            Cursor = Cursors.Wait;
            ResultPath = DecoyGenerator.Generate(parent, name, count);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The arrow cursor is restored only on failure, before the error is shown.
            Cursor = Cursors.Arrow;
            ThemedMessageBox.Show(this, $"Mamac nije stvoren: {ex.Message}",
                "Stvori mamac", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
