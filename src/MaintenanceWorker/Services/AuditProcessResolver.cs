using System.Diagnostics;

namespace MaintenanceWorker.Services;

/// <summary>
/// Je li proces iz audit događaja (pid + slika) još onaj koji je pisao: živ, ista slika
/// i pokrenut najkasnije u trenutku događaja + razmak kreiranja. Inače nestao ili
/// je pid preuzeo drugi proces.
/// </summary>
internal sealed class AuditProcessResolver
{
    /// <summary>Stanje: "isti-proces", "proces-nestao" ili "pid-preuzet".</summary>
    internal sealed record Result(string Stanje, int Pid, string? Slika = null, DateTime? PokrenutUtc = null);

    internal Result Resolve(int pid, string image, DateTime eventUtc, int creationMarginMs)
    {
        Process p;
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException) { return new Result("proces-nestao", pid); }
        using (p)
        {
            string? slika = null;
            DateTime? start = null;
            try { slika = p.MainModule?.FileName; } catch { }
            try { start = p.StartTime.ToUniversalTime(); } catch { }
            if (p.HasExited) return new Result("proces-nestao", pid);
            bool sameImage = slika != null
                ? slika.Equals(image, StringComparison.OrdinalIgnoreCase)
                : Path.GetFileNameWithoutExtension(image.Replace('\\', '/')).Equals(p.ProcessName, StringComparison.OrdinalIgnoreCase);
            bool startedBefore = start == null || start <= eventUtc.AddMilliseconds(creationMarginMs);
            return new Result(sameImage && startedBefore ? "isti-proces" : "pid-preuzet", pid, slika ?? p.ProcessName, start);
        }
    }
}
