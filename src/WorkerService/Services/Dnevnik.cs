/*
 * Keeps a log of automatic actions as one JSON array in a file, rewriting the whole file on each
 * change. Add and MarkUkinjeno read the full list, change it and write it back while holding one
 * static lock, so every instance in the process is serialised through it.
 */
using System.Text.Json;
using MaintenanceWorker.Models;

namespace MaintenanceWorker.Services;

/// <summary>Dnevnik automatskih akcija: dnevnik.json (JSON niz), zapis atomaran i zaključan.</summary>
public sealed class Dnevnik
{
    private static readonly object Lock = new();
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private readonly string _path;

    public Dnevnik(string baseDir) { _path = Path.Combine(baseDir, "dnevnik.json"); }

    /// <summary>Dodaje zapis sa sljedećim Id-om i trenutnim vremenom.</summary>
    public DnevnikEntry Add(DnevnikEntry e)
    {
        lock (Lock)
        {
            // Read takes the same lock again; Monitor locks are reentrant, so this does not
            // deadlock.
            var all = Read();
            // Ids continue from the current maximum: existing ids 1, 2 and 5 give 6. A missing or
            // unreadable file reads as empty, so numbering restarts at 1.
            e.Id = all.Count == 0 ? 1 : all.Max(x => x.Id) + 1;
            e.Vrijeme = DateTime.Now;
            all.Add(e);
            Write(all);
            return e;
        }
    }

    public List<DnevnikEntry> Read()
    {
        lock (Lock)
        {
            try { return JsonSerializer.Deserialize<List<DnevnikEntry>>(File.ReadAllText(_path)) ?? new(); }
            catch { return new(); }
        }
    }

    public void MarkUkinjeno(int id)
    {
        lock (Lock)
        {
            var all = Read();
            var e = all.FirstOrDefault(x => x.Id == id);
            if (e == null) return;
            e.Ukinjeno = true;
            Write(all);
        }
    }

    private void Write(List<DnevnikEntry> all)
    {
        // Writing a temporary file and then moving it over the target replaces the log in one step
        // rather than leaving it half-written.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, Opts));
        File.Move(tmp, _path, overwrite: true);
    }
}
