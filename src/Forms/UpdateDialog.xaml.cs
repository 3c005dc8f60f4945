/*
 * Presents an available update with its changelog and drives a two-step button. The first click
 * requires a valid upgrade code and downloads the update. Once the download succeeds, the same
 * button closes the dialog with a true result.
 */
using System.Windows;
using MaintenanceWorker.Services;

namespace MaintenanceWorker.Forms
{
    /// <summary>
    /// Obavijest o dostupnoj nadogradnji s changelogom. Pri "Nadogradi" prvo
    /// traži šifru za nadogradnju.
    /// </summary>
    public partial class UpdateDialog : ThemedWindow
    {
        readonly UpdateInfo _info;
        /// <summary>
        /// Switches Yes_Click from downloading to confirming; it stays false after a failed
        /// download so the user can retry.
        /// </summary>
        bool _downloaded;

        public UpdateDialog(UpdateInfo info, string localVersion)
        {
            _info = info;
            InitializeComponent();
            VersionText.Text = $"Nova verzija: {info.Version}     Trenutna: {localVersion}";
            ChangelogBox.Text = string.IsNullOrEmpty(info.Changelog)
                ? "(nema opisa promjena)"
                : info.Changelog.Replace("\n", "\r\n");
            WindowStateStore.Restore(this);
        }

        async void Yes_Click(object sender, RoutedEventArgs e)
        {
            // Tek preuzeta nadogradnja: Pokreni zatvara okvir.
            if (_downloaded)
            {
                DialogResult = true;
                return;
            }

            if (!ProvjeriSifru()) return;

            // The button is disabled during the await so a second click cannot start a parallel
            // download.
            BtnYes.IsEnabled = false;
            Progress.Visibility = Visibility.Visible;
            bool ok = await UpdateService.DownloadUpdateAsync(_info);
            Progress.Visibility = Visibility.Collapsed;
            BtnYes.IsEnabled = true;
            if (ok)
            {
                _downloaded = true;
                BtnYesText.Text = "Pokreni nadogradnju";
            }
            else
            {
                ThemedMessageBox.Show(this, "Download nadogradnje nije uspio.",
                    "Nadogradi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Traži šifru za nadogradnju (pamti se posljednja).</summary>
        bool ProvjeriSifru()
        {
            // A previously saved code is reused without prompting if it still validates for this
            // version. Otherwise it prefills the prompt, whose mask limits input to ten characters
            // in the form XXX-XXX-XXXX.
            string? prethodna = Licenca.LastUpdateCode();
            if (prethodna != null && Licenca.ValidateInstallCode(prethodna, _info.Version))
                return true;
            var w = new SifraWindow("Šifra za nadogradnju",
                "Unesi šifru za nadogradnju u obliku XXX-XXX-XXXX.",
                s => Licenca.ValidateInstallCode(s, _info.Version), prethodna, mask: "XXX-XXX-XXXX")
            { Owner = this };
            if (w.ShowDialog() != true) return false;
            // Only an accepted code reaches this line, since SifraWindow returns true only after
            // its validator passes.
            Licenca.SaveUpdateCode(w.Sifra);
            return true;
        }
    }
}
