/*
 * Finds the installed WebView2 runtime version and, if there is none, downloads the bootstrapper
 * and runs it silently. GetInstalledVersion first checks the "pv" value in the EdgeUpdate client
 * keys. If that finds nothing, it asks the WebView2 API, and any exception there counts as not
 * installed. InstallAsync reports success only when the installer exits with code 0 and a version
 * can then be found. OpenDownloadPage is the manual alternative.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace MaintenanceWorker.Services;

/// <summary>
/// WebView2 runtime je zavisnost aplikacije, ne dio MaintenanceWorker instalacije.
/// </summary>
public static class WebView2RuntimeService
{
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    private const string DownloadPageUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/";
    private const string RuntimeClientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    private static readonly string[] RuntimeKeyPaths =
    [
        $@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{RuntimeClientId}",
        $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{RuntimeClientId}"
    ];

    public static string? GetInstalledVersion()
    {
        string? registered = GetRegisteredVersion();
        // A blank or whitespace registry value does not count, so that case falls through to the
        // API check.
        if (!string.IsNullOrWhiteSpace(registered)) return registered;

        // Fiksni runtime ili rijetki Evergreen instalacija mogu biti valjani
        // a da se EdgeUpdate client key ne pojavi odmah. WebView2 API je zadnja provjera.
        try
        {
            string? version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return string.IsNullOrWhiteSpace(version) ? null : version;
        }
        catch
        {
            return null;
        }
    }

    private static string? GetRegisteredVersion()
    {
        // Keys are tried in order: machine hive before user hive, and within each the WOW6432Node
        // path before the native one; the first non-blank string value wins.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string keyPath in RuntimeKeyPaths)
            {
                try
                {
                    using RegistryKey? key = root.OpenSubKey(keyPath);
                    // A "pv" value that is not a string is skipped, the same as a missing key.
                    if (key?.GetValue("pv") is string version && !string.IsNullOrWhiteSpace(version))
                        return version;
                }
                catch { }
            }
        }

        return null;
    }

    /// <summary>Evergreen bootstrapper je mali; Microsoft ga instalira/ažurira preko postojećeg kanala.</summary>
    public static async Task<bool> InstallAsync()
    {
        string installerPath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
        using (var http = new HttpClient())
        {
            // Download and write failures are not caught here, so they reach the caller instead of
            // returning false.
            byte[] data = await http.GetByteArrayAsync(BootstrapperUrl);
            await File.WriteAllBytesAsync(installerPath, data);
        }

        var startInfo = new ProcessStartInfo(installerPath, "/silent /install")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Installer did not start.");
        await process.WaitForExitAsync();
        // A non-zero exit code returns false without checking the version again.
        if (process.ExitCode != 0) return false;

        // The one-second pause gives the installer's registration a moment before the version is
        // checked again.
        await Task.Delay(1000);
        return GetInstalledVersion() is not null;
    }

    public static void OpenDownloadPage()
    {
        // UseShellExecute must be true so the URL opens through the shell's default handler rather
        // than being run as a file.
        Process.Start(new ProcessStartInfo(DownloadPageUrl) { UseShellExecute = true });
    }
}
