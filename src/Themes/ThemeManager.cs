using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MaintenanceWorker.Forms;

namespace MaintenanceWorker;

/// <summary>Obavijest o promjeni teme i DWM atributi prozora (tamni naslov, skrivanje do prvog crtanja).</summary>
public sealed class ThemeManager
{
    public static ThemeManager Instance { get; } = new();

    public event EventHandler? ThemeChanged;

    internal void RaiseThemeChanged() => ThemeChanged?.Invoke(this, EventArgs.Empty);

    const int DWMWA_CLOAK = 13;
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    static void SetAttribute(Window w, int attr, bool on)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == IntPtr.Zero) return;
        int v = on ? 1 : 0;
        try { DwmSetWindowAttribute(hwnd, attr, ref v, sizeof(int)); }
        catch { /* stariji Windows bez DWM atributa */ }
    }

    /// <summary>Naslovna traka prati temu (tamna u tamnoj temi).</summary>
    public static void ApplyDarkTitleBar(Window w) =>
        SetAttribute(w, DWMWA_USE_IMMERSIVE_DARK_MODE, App.Settings.Theme == AppTheme.Dark);

    /// <summary>Skriva prozor dok se ne iscrta (bez bijelog bljeska u tamnoj temi).</summary>
    public static void SetDwmCloak(Window w, bool cloak) => SetAttribute(w, DWMWA_CLOAK, cloak);
}

public static class IconThemeHelper
{
    /// <summary>Ikona prozora za trenutnu temu (MW_dark.ico u tamnoj, inače MW.ico).</summary>
    public static void ApplyToWindow(Window w)
    {
        var icon = App.Settings.Theme == AppTheme.Dark ? AppIcons.Get("MW_dark.ico", 48) : null;
        w.Icon = icon ?? AppIcons.Get("MW.ico", 48);
    }
}
