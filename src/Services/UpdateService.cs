using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;

namespace MaintenanceWorker.Services;

/// <summary>Nadogradnja: manifest {version, changelog, url} s adrese iz worker.ini
/// ([Nadogradnja] Url=…). Bez postavke nema nadogradnje.</summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    /// <summary>Adresa instalacije (relativna se razrješava prema manifestu).</summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>Preuzeta instalacija (DownloadUpdateAsync).</summary>
    [JsonIgnore]
    public string? InstallerPath { get; set; }
}

public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Datum builda (yyyy-MM-dd) iz metapodataka assemblyja.</summary>
    public static string GetLocalBuildDate() =>
        typeof(UpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "";

    /// <summary>Novija verzija ili null (nema postavke, nije novija).</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var url = AppSettings.GetValue("Nadogradnja", "Url");
        if (url.Length == 0) return null;
        var info = await Http.GetFromJsonAsync<UpdateInfo>(url);
        if (info == null || string.CompareOrdinal(info.Version, GetLocalBuildDate()) <= 0) return null;
        if (!string.IsNullOrEmpty(info.Url)) info.Url = new Uri(new Uri(url), info.Url).ToString();
        return info;
    }

    /// <summary>Instalaciju sprema u privremeni fajl (InstallerPath).</summary>
    public static async Task<bool> DownloadUpdateAsync(UpdateInfo info)
    {
        if (string.IsNullOrEmpty(info.Url)) return false;
        try
        {
            var ext = Path.GetExtension(new Uri(info.Url).AbsolutePath);
            var path = Path.Combine(Path.GetTempPath(), $"MaintenanceWorker-{info.Version}{(ext.Length > 0 ? ext : ".exe")}");
            var bytes = await Http.GetByteArrayAsync(info.Url);
            await File.WriteAllBytesAsync(path, bytes);
            info.InstallerPath = path;
            return true;
        }
        catch { return false; }
    }
}
