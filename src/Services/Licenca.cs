using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace MaintenanceWorker.Services;

/// <summary>
/// Aktivacija bez mrežnog poziva: šifra se provjerava prema godini build datuma.
/// Aktivacija: HKLM\SOFTWARE\MaintenanceWorker\Sifra + worker.ini.
/// Upis u HKLM traži elevaciju (RunElevated).
/// </summary>
public static class Licenca
{
    /// <summary>
    /// Keys are read and written through the 64-bit registry view, so 32- and 64-bit processes see
    /// the same value.
    /// </summary>
    private const string RegPath = @"SOFTWARE\MaintenanceWorker";
    private const string RegValue = "Sifra";
    private const string IniSection = "Licenca";
    private const string IniKey = "Sifra";
    private const string IniUpdateKey = "UpdateSifra";
    private const string ServiceName = "MaintenanceWorker";

    public enum ActivationState
    {
        Activated,
        /// <summary>Šifre nema ni u registru ni u worker.ini.</summary>
        Missing,
        /// <summary>Registar i worker.ini sadrže različite šifre.</summary>
        Mismatch,
    }

    /// <summary>
    /// Dashes and spaces are removed and the text upper-cased, so "ab-cd 12" and "ABCD12" compare
    /// equal.
    /// </summary>
    private static string Normalize(string? s) =>
        (s ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();

    private static string? RegMarker()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(RegPath);
            var u = Normalize(key?.GetValue(RegValue) as string);
            return u.Length > 0 ? u : null;
        }
        catch { return null; }
    }

    private static string? IniMarker()
    {
        var u = Normalize(AppSettings.GetValue(IniSection, IniKey, ""));
        return u.Length > 0 ? u : null;
    }

    /// <summary>Stanje aktivacije — registar i worker.ini moraju se podudarati.</summary>
    public static ActivationState CheckActivation()
    {
        var reg = RegMarker();
        var ini = IniMarker();

        if (reg == null && ini == null) return ActivationState.Missing;
        // Registry only: the code is copied into worker.ini and counts as activated. Ini only: it
        // falls through to Mismatch, because null differs from the ini value.
        if (ini == null)
        {
            // šifra postoji samo u registru — prepiši je u worker.ini
            try { AppSettings.SetValue(IniSection, IniKey, reg!); }
            catch { }
            return ActivationState.Activated;
        }
        if (reg != ini) return ActivationState.Mismatch;
        return ActivationState.Activated;
    }

    /// <summary>Znakovi šifre na parnim pozicijama (0, 2, 4…) moraju odgovarati
    /// znakovima payloada.</summary>
    public static bool Provjeri(string kljuc, string payload)
    {
        var u = Normalize(kljuc);
        // A payload of n characters checks indices 0, 2, … 2n-2, so the key needs at least 2n-1
        // characters. For "X" plus four year characters that is 9.
        if (u.Length < payload.Length * 2 - 1) return false;

        for (var i = 0; i < payload.Length; i++)
        {
            if (u[i * 2] != char.ToUpperInvariant(payload[i])) return false;
        }
        return true;
    }

    /// <summary>Aktivacijska šifra: najmanje 10 znakova, 'X' + godina lokalnog
    /// build datuma na parnim pozicijama.</summary>
    public static bool ValidateActivationCode(string kljuc)
    {
        // At least 10 characters, one more than the 9 that Provjeri requires for a 5-character
        // payload.
        if (Normalize(kljuc).Length < 10) return false;
        var ciljna = UpdateService.GetLocalBuildDate();
        // Only the first four characters of the build date are used. A shorter value is used whole
        // and gives a shorter payload.
        var yyyy = ciljna.Length >= 4 ? ciljna[..4] : ciljna;
        return Provjeri(kljuc, "X" + yyyy);
    }

    /// <summary>Instalacijska šifra: prvi znak slovo A–Z osim 'X', godina ciljne
    /// verzije na pozicijama 2, 4, 6 i 8.</summary>
    public static bool ValidateInstallCode(string kljuc, string ciljnaVerzija)
    {
        var u = Normalize(kljuc);
        var build = ciljnaVerzija.Length >= 4 ? ciljnaVerzija[..4] : ciljnaVerzija;
        if (u.Length < 10 || build.Length < 4) return false;
        var c = u[0];
        if (c < 'A' || c > 'Z' || c == 'X') return false;
        // Compares indices 2, 4, 6 and 8, which is why at least 10 characters are required.
        for (var i = 0; i < 4; i++)
            if (u[2 + i * 2] != build[i]) return false;
        return true;
    }

    /// <summary>Aktivacija: upis šifre u HKLM i worker.ini.</summary>
    public static bool Activate(string kljuc)
    {
        if (!ValidateActivationCode(kljuc)) return false;
        var kod = Normalize(kljuc);

        try
        {
            // The registry is written first. If that fails, worker.ini is left untouched.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(RegPath, true))
                key!.SetValue(RegValue, kod, RegistryValueKind.String);
        }
        catch { return false; } // bez HKLM-dozvole

        AppSettings.SetValue(IniSection, IniKey, kod);
        return true;
    }

    /// <summary>Deaktivacija: brisanje šifre iz HKLM i worker.ini.</summary>
    public static void Deactivate()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(RegPath, writable: true);
            key?.DeleteValue(RegValue, throwOnMissingValue: false);
        }
        catch { /* nema dozvole */ }
        AppSettings.DeleteValue(IniSection, IniKey);
    }

    /// <summary>Posljednja spremljena update šifra iz worker.ini.</summary>
    public static string? LastUpdateCode()
    {
        var u = Normalize(AppSettings.GetValue(IniSection, IniUpdateKey, ""));
        return u.Length > 0 ? u : null;
    }

    /// <summary>Sprema update šifru u worker.ini.</summary>
    public static void SaveUpdateCode(string sifra)
    {
        AppSettings.SetValue(IniSection, IniUpdateKey, Normalize(sifra));
    }

    // ---------- elevacija i servis ----------

    /// <summary>Pokreće isti program s UAC elevacijom i čeka izlazni kod.</summary>
    public static bool RunElevated(string arguments)
    {
        try
        {
            // UseShellExecute must be true for the "runas" verb. A refused prompt shows up as an
            // exception and returns false.
            var psi = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                Arguments = arguments,
                Verb = "runas", // elevacija
                UseShellExecute = true,
            };
            using var p = Process.Start(psi);
            p?.WaitForExit();
            // True only when the child exits with 0. A null process gives false.
            return p?.ExitCode == 0;
        }
        catch { return false; }
    }

    public static void StartService()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                // Waits at most 20 s. Timeouts and any other errors are swallowed, so the caller
                // cannot tell whether the service started.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }
        }
        catch { }
    }

    public static void StopService()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }
        catch { }
    }
}
