using System.IO;
using System.Text;

namespace MaintenanceWorker.Services;

/// <summary>
/// Log radnje koju je pokrenula aplikacija. Živi pored exe-a; nakon 2 MB
/// trenutni log se seli u .1.log i počinje novi.
/// </summary>
public sealed class WorkerLog
{
    /// <summary>
    /// 2 MiB = 2,097,152 bytes.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private readonly string _path;
    private readonly object _lock = new();

    public WorkerLog(string? path = null)
    {
        _path = path ?? System.IO.Path.Combine(AppContext.BaseDirectory, "worker.log");
    }

    public string Path => _path;

    public void Add(string message)
    {
        try
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}";
            lock (_lock)
            {
                // Rotation happens inside the lock, so two writers cannot both move the file.
                RotateIfNeeded();
                File.AppendAllText(_path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Log ne smije obarati rad ni servisa ni sesije aplikacije.
        }
    }

    public void AddFormat(string format, params object?[] args)
    {
        // A bad format string is dropped silently, just like a failed write.
        try { Add(string.Format(format, args)); }
        catch { }
    }

    /// <summary>
    /// Trenutni log seli se u zaseban file.
    /// </summary>
    private void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var info = new FileInfo(_path);
            // Checked before the append, so the file can go one line past the limit before it is
            // rotated.
            if (info.Length <= MaxBytes) return;

            // "worker.log" becomes "worker.1.log". The old archive is deleted first because
            // File.Move fails if the target exists, so only one archive is ever kept.
            string archive = System.IO.Path.ChangeExtension(_path, ".1.log");
            File.Delete(archive);
            File.Move(_path, archive);
        }
        catch
        {
        }
    }

    public void Clear()
    {
        try
        {
            // Empties only the current log; the .1.log archive stays.
            lock (_lock) File.WriteAllText(_path, "");
        }
        catch
        {
        }
    }

    /// <summary>Zadnjih tailBytes bajtova — log zna narasti, učitavanje cijelog file-a bi zaleđivalo UI.</summary>
    public string Tail(int tailBytes = 32 * 1024)
    {
        try
        {
            if (!File.Exists(_path)) return "";
            using FileStream fs = new(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Example: a 100,000-byte file with tailBytes 32,768 starts reading at byte 67,232.
            long start = Math.Max(0, fs.Length - tailBytes);
            fs.Seek(start, SeekOrigin.Begin);
            using StreamReader sr = new(fs, Encoding.UTF8);
            string content = sr.ReadToEnd();
            // Only a read that starts mid-file can begin inside a line.
            if (start > 0)
            {
                int cut = content.IndexOf('\n');
                if (cut >= 0) content = content[(cut + 1)..]; // izbaci razlomljen prvi red
            }
            return content;
        }
        catch
        {
            return "";
        }
    }
}
