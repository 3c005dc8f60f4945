/*
 * Reads and edits worker.ini beside the program line by line. Find locates a key inside a section,
 * and each setter rewrites the whole file after changing, inserting or removing one line, so
 * comments and unrelated lines survive. A read error gives GetValue its default but stops the
 * setters.
 */
using System.Text;

namespace MaintenanceWorker.Services;

/// <summary>worker.ini pored programa: [sekcija] i ključ=vrijednost. Ostale sekcije i ključevi ostaju.</summary>
public static class AppSettings
{
    private static readonly object Lock = new();
    private static string IniPath => Path.Combine(AppContext.BaseDirectory, "worker.ini");

    public static string GetValue(string section, string key, string defaultValue = "")
    {
        lock (Lock)
        {
            var lines = ReadLines();
            int i = Find(lines, section, key, out _);
            // Everything after the first '=' is the value, trimmed: "Url = a=b" gives "a=b".
            return i < 0 ? defaultValue : lines[i][(lines[i].IndexOf('=') + 1)..].Trim();
        }
    }

    public static void SetValue(string section, string key, string value)
    {
        lock (Lock)
        {
            var lines = ReadLines(throwOnError: true);
            int i = Find(lines, section, key, out int end);
            // An existing key is replaced, a missing key goes just before the next section header,
            // and a missing section is appended at the end together with its key.
            if (i >= 0) lines[i] = $"{key}={value}";
            else if (end >= 0) lines.Insert(end, $"{key}={value}");
            else lines.AddRange(new[] { $"[{section}]", $"{key}={value}" });
            Write(lines);
        }
    }

    public static void DeleteValue(string section, string key)
    {
        lock (Lock)
        {
            var lines = ReadLines(throwOnError: true);
            int i = Find(lines, section, key, out _);
            if (i < 0) return;
            lines.RemoveAt(i);
            Write(lines);
        }
    }

    /// <summary>Indeks retka s ključem (-1 ako nema); end = gdje sekcija završava (-1 ako je nema).</summary>
    private static int Find(List<string> lines, string section, string key, out int end)
    {
        end = -1;
        bool inSection = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith('[') && t.EndsWith(']'))
            {
                // Reaching another header after the section ends the search, so only the first
                // occurrence of a repeated section is looked at.
                if (inSection) { end = i; return -1; }
                inSection = t[1..^1].Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                continue;
            }
            int eq = t.IndexOf('=');
            // eq > 0 skips lines that begin with '='; section and key names match ignoring case
            // and surrounding spaces.
            if (inSection && eq > 0 && t[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
        }
        // For a section that runs to the end of the file, the insertion point is after the last
        // line.
        if (inSection) end = lines.Count;
        return -1;
    }

    /// <summary>Za upis (throwOnError) greška čitanja ide dalje: prazan popis bi pri upisu izbrisao ostale postavke.</summary>
    private static List<string> ReadLines(bool throwOnError = false)
    {
        try { return File.Exists(IniPath) ? File.ReadAllLines(IniPath, Encoding.UTF8).ToList() : new(); }
        catch when (!throwOnError) { return new(); }
    }

    private static void Write(List<string> lines)
    {
        var tmp = IniPath + ".tmp";
        // Writing to a .tmp file first and moving it over means a failed write leaves the old
        // worker.ini intact.
        File.WriteAllLines(tmp, lines, Encoding.UTF8);
        File.Move(tmp, IniPath, overwrite: true);
    }
}
