using System.Windows;

namespace MaintenanceWorker.Services;

/// <summary>
/// Pamti poziciju, veličinu i maximize stanje prozora svakog ekrana.
/// Svaki prozor zove Restore() jednom iz konstruktora, nakon InitializeComponent — tad još nema
/// layouta, pa Width/Height stoje na default-vrijednostima iz XAML-a i smijemo
/// ih bez straha prepisati.
///
/// Stanje se pohranjuje u Closing.
/// </summary>
public static class WindowStateStore
{
    /// <summary>
    /// One section per window type, so all instances of the same window class share one saved
    /// state.
    /// </summary>
    private static string Section(Window w) => "Window." + w.GetType().Name;

    public static void Restore(Window w)
    {
        // Hooked before any reading, so state is saved on close even when nothing was stored yet.
        w.Closing += (_, _) => Save(w);

        string section = Section(w);

        // Both sizes must parse and reach at least 200×150. Otherwise the XAML defaults stay.
        if (double.TryParse(AppSettings.GetValue(section, "Width"), out double width) && width >= 200 &&
            double.TryParse(AppSettings.GetValue(section, "Height"), out double height) && height >= 150)
        {
            w.Width = width;
            w.Height = height;
        }

        // Provjera da je koordinata na nekom ekranu: inače bi prozor mogao upasti
        // na pozaciju koja više ne postoji (izvađen monitor, promjena rezolucije)
        // i korisnik bi mislio da je prozor "izgubljen".
        if (double.TryParse(AppSettings.GetValue(section, "Left"), out double left) &&
            double.TryParse(AppSettings.GetValue(section, "Top"), out double top) &&
            IsOnScreen(left, top, w.Width, w.Height))
        {
            // Without Manual, a startup location such as CenterScreen would override Left/Top.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = left;
            w.Top = top;
        }

        // Maximize se stavlja na posljednje, nakon Width/Height/Left/Top:
        // inače bi restore-bounds koji spremamo bio veličina/pozicija koju
        // smo upravo spremili, i maximize se nikad ne bi sačuvao.
        if (AppSettings.GetValue(section, "Maximized", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
            w.WindowState = WindowState.Maximized;
    }

    private static bool IsOnScreen(double x, double y, double w, double h)
    {
        // Width and height are at least 50, so a zero-size saved window still needs real overlap.
        // Any overlap at all counts as on screen.
        var windowRect = new Rect(x, y, Math.Max(w, 50), Math.Max(h, 50));
        // The virtual screen is the bounding rectangle of all monitors together.
        var screenRect = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                  SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        return screenRect.IntersectsWith(windowRect);
    }

    private static void Save(Window w)
    {
        try
        {
            bool maximized = w.WindowState == WindowState.Maximized;
            Rect bounds = w.RestoreBounds; // pri maximize-u Width/Height vraćaju desktop veličinu, ne onu prije maximize-a
            string section = Section(w);

            // F0 writes whole numbers with no decimal or group separator, so TryParse can read
            // them back whatever the culture's decimal mark.
            AppSettings.SetValue(section, "Left", bounds.Left.ToString("F0"));
            AppSettings.SetValue(section, "Top", bounds.Top.ToString("F0"));
            AppSettings.SetValue(section, "Width", bounds.Width.ToString("F0"));
            AppSettings.SetValue(section, "Height", bounds.Height.ToString("F0"));
            AppSettings.SetValue(section, "Maximized", maximized ? "true" : "false");
        }
        catch
        {
            // Ne smijemo srušiti aplikaciju zato što se prozor ne mogao zapisati na disk —
            // posljedica je samo da ovo nije zapamćeno za sljedeće otvaranje.
        }
    }
}
