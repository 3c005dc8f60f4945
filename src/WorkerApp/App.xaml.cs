/*
 * Starts the desktop app. The two licence arguments are handled as windowless helper runs that end
 * with an exit code. A normal start registers the theme foreground, applies the saved theme and
 * demands activation, then opens MainWindow. GuiSettings keeps the theme choice in the [Gui]
 * section of worker.ini.
 */
using System.Windows;
using System.Windows.Controls;
using MaintenanceWorker.Forms;
using MaintenanceWorker.Services;

namespace MaintenanceWorker;

public enum AppTheme { Light, Dark }

/// <summary>Postavke GUI-ja u worker.ini ([Gui]).</summary>
public sealed class GuiSettings
{
    public AppTheme Theme
    {
        // A missing or unrecognised value gives Light.
        get => Enum.TryParse(AppSettings.GetValue("Gui", "Theme"), out AppTheme t) ? t : AppTheme.Light;
        // A failed write is ignored, so the theme still applies for this session and is simply not
        // remembered.
        set { try { AppSettings.SetValue("Gui", "Theme", value.ToString()); } catch { /* mapa bez prava pisanja */ } }
    }
}

public partial class App : Application
{
    public static GuiSettings Settings { get; } = new();

    /// <summary>Zamjenjuje rječnik teme, pamti izbor i javlja promjenu otvorenim prozorima.</summary>
    public static void ApplyTheme(AppTheme theme)
    {
        var dicts = Current.Resources.MergedDictionaries;
        // Clearing removes every merged dictionary, so the theme dictionary must be the only one
        // merged at application level.
        dicts.Clear();
        dicts.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/Themes/{theme}.xaml") });
        Settings.Theme = theme;
        // Already open windows get their title bar updated here; the ThemeChanged event covers
        // anything else that follows the theme.
        foreach (Window w in Current.Windows) ThemeManager.ApplyDarkTitleBar(w);
        ThemeManager.Instance.RaiseThemeChanged();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Elevirani poziv iz AboutDialog / aktivacije (Licenca.RunElevated): bez prozora, izlazni kod.
        if (e.Args.Length >= 1 && e.Args[0] == "--lic-activate")
        {
            // Exit code 0 means success and 1 failure. The parent process reads it after
            // RunElevated.
            bool ok = e.Args.Length >= 2 && Licenca.Activate(e.Args[1]);
            if (ok) Licenca.StartService();
            Shutdown(ok ? 0 : 1);
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--lic-deactivate")
        {
            Licenca.StopService();
            Licenca.Deactivate();
            Shutdown(0);
            return;
        }

        // Tekst prozora prati temu (kontrole zadržavaju svoje boje).
        EventManager.RegisterClassHandler(typeof(ThemedWindow), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => ((Window)s).SetResourceReference(Control.ForegroundProperty, "ForegroundBrush")));
        // The theme is applied before any window is created, the activation window included.
        ApplyTheme(Settings.Theme);

        // Aktivacija: bez nje program ne radi.
        if (Licenca.CheckActivation() != Licenca.ActivationState.Activated)
        {
            var sw = new SifraWindow("Aktivacija",
                "Unesite aktivacijsku šifru u obliku XXX-XXX-XXXX. Šifru dobivaš od prodavatelja.",
                Licenca.ValidateActivationCode, null, "XXX-XXX-XXXX");
            if (sw.ShowDialog() != true) { Shutdown(1); return; }
            // Activation runs in a separate elevated process, and the state is then checked again
            // here. A refused elevation or a state that is still not activated both end the app
            // with code 1.
            if (!Licenca.RunElevated($"--lic-activate \"{sw.Sifra}\"")
                || Licenca.CheckActivation() != Licenca.ActivationState.Activated)
            {
                ThemedMessageBox.Show("Aktivacija nije uspjela (potrebna su administratorska prava).",
                    "Aktivacija", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
        }

        var main = new MainWindow();
        MainWindow = main;
        // Set just before the main window opens, so from then on closing that window ends the app
        // even if other windows are open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }
}
