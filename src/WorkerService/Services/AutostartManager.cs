/*
 * Turns an autostart item off and back on by name, covering the value of that name in several Run
 * keys and a scheduled task of the same name. Disable reads each value, records hive, view, key,
 * data and kind, deletes it, and saves the records in autostart-off.json under the name. Enable
 * writes them back and keeps only what could not be restored. Both hold one static lock and load
 * and save the whole JSON file on each call.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace MaintenanceWorker.Services;

/// <summary>
/// Autostart stavke (Run ključevi + zakazani zadatak istog imena): Disable ih uklanja
/// i pamti u autostart-off.json, Enable vraća ono što je Disable spremio.
/// Run ključevi: CurrentUser, HKLM (64/32) i Run svakog učitanog korisničkog hivea (HKEY_USERS\S-1-5-21-…),
/// jer je pod servisom CurrentUser hive sustavskog računa. Svaki korak ide u log; iznimke se ne propuštaju.
/// </summary>
public sealed class AutostartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// CurrentUser plus both the 64-bit and 32-bit views of HKLM, since 32-bit programs keep their
    /// Run values under a separate view.
    /// </summary>
    private static readonly (RegistryHive, RegistryView, string)[] RunKeys =
    {
        (RegistryHive.CurrentUser, RegistryView.Default, RunKey),
        (RegistryHive.LocalMachine, RegistryView.Registry64, RunKey),
        (RegistryHive.LocalMachine, RegistryView.Registry32, RunKey),
    };

    /// <summary>Key = putanja Run ključa u hiveu (za HKEY_USERS s SID-om korisnika).</summary>
    public sealed record RunValue(RegistryHive Hive, RegistryView View, string Data, RegistryValueKind Kind, string Key = RunKey);
    public sealed class Saved
    {
        public List<RunValue> Run { get; set; } = new();
        public string? TaskXml { get; set; }
    }

    /// <summary>
    /// Static, so managers working on the same file do not interleave their load, modify and save.
    /// </summary>
    private static readonly object Lock = new();
    private readonly WorkerLog _log;
    private readonly string _path;

    public AutostartManager(WorkerLog log, string baseDir)
    {
        _log = log;
        _path = Path.Combine(baseDir, "autostart-off.json");
    }

    public void Disable(string name)
    {
        lock (Lock)
        {
            var all = Load();
            // A name that is disabled again adds any newly found values to what is already saved
            // for it.
            var item = all.GetValueOrDefault(name) ?? new Saved();
            foreach (var (hive, view, key) in RunKeys.Concat(UserRunKeys()))
            {
                try
                {
                    using var b = RegistryKey.OpenBaseKey(hive, view);
                    using var k = b.OpenSubKey(key, writable: true);
                    // The raw, unexpanded text and the value kind are kept so Enable writes back
                    // the same REG_SZ or REG_EXPAND_SZ; a missing key, missing value or non-string
                    // value is skipped.
                    if (k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string data) continue;
                    item.Run.Add(new RunValue(hive, view, data, k.GetValueKind(name), key));
                    k.DeleteValue(name);
                    _log.Add($"AUTOSTART: '{name}' uklonjen iz {hive}\\{key} ({view})");
                }
                catch (Exception ex) { _log.Add($"AUTOSTART: '{name}' {hive}\\{key}: {ex.Message}"); }
            }
            try
            {
                var xml = ActionRunner.RunProcOut("schtasks", $"/Query /TN \"{name}\" /XML", 15000);
                if (xml != null && xml.Contains("<Task"))
                {
                    int code = ActionRunner.RunProc("schtasks", $"/Delete /TN \"{name}\" /F", 15000);
                    // The output counts as a task only when it contains "<Task", and the XML is
                    // kept only after schtasks deletes the task with exit code 0.
                    if (code == 0) item.TaskXml = xml;
                    _log.Add($"AUTOSTART: '{name}' zadatak obrisan -> izlaz {code}");
                }
            }
            catch (Exception ex) { _log.Add($"AUTOSTART: '{name}' schtasks: {ex.Message}"); }
            // When nothing was removed, the JSON file is left untouched.
            if (item.Run.Count == 0 && item.TaskXml == null)
            {
                _log.Add($"AUTOSTART: '{name}' — nema stavke za ukloniti");
                return;
            }
            all[name] = item;
            Save(all);
        }
    }

    public void Enable(string name)
    {
        lock (Lock)
        {
            var all = Load();
            if (!all.Remove(name, out var item))
            {
                _log.Add($"AUTOSTART: '{name}' — nema spremljene stavke za vratiti");
                return;
            }
            var failed = new Saved();   // što se nije vratilo ostaje spremljeno
            foreach (var v in item.Run)
            {
                try
                {
                    using var b = RegistryKey.OpenBaseKey(v.Hive, v.View);
                    // CreateSubKey opens the key, or recreates it if it was removed in the
                    // meantime.
                    using var k = b.CreateSubKey(v.Key, writable: true);
                    k.SetValue(name, v.Data, v.Kind);
                    _log.Add($"AUTOSTART: '{name}' vraćen u {v.Hive}\\{v.Key} ({v.View})");
                }
                catch (Exception ex) { _log.Add($"AUTOSTART: '{name}' {v.Hive}\\{v.Key}: {ex.Message}"); failed.Run.Add(v); }
            }
            if (item.TaskXml != null)
            {
                try
                {
                    var xmlPath = Path.Combine(Path.GetTempPath(), $"mw-task-{Guid.NewGuid():N}.xml");
                    // The exported definition goes back through schtasks /Create /XML from a
                    // uniquely named temp file, which is deleted right after the call.
                    File.WriteAllText(xmlPath, item.TaskXml, Encoding.Unicode);
                    int code = ActionRunner.RunProc("schtasks", $"/Create /TN \"{name}\" /XML \"{xmlPath}\" /F", 15000);
                    File.Delete(xmlPath);
                    if (code != 0) failed.TaskXml = item.TaskXml;
                    _log.Add($"AUTOSTART: '{name}' zadatak vraćen -> izlaz {code}");
                }
                catch (Exception ex) { _log.Add($"AUTOSTART: '{name}' schtasks: {ex.Message}"); failed.TaskXml = item.TaskXml; }
            }
            // The name was already removed from all; it comes back only with the parts that
            // failed, and Save writes in either case.
            if (failed.Run.Count > 0 || failed.TaskXml != null) all[name] = failed;
            Save(all);
        }
    }

    /// <summary>Run ključevi učitanih korisničkih hiveova (S-1-5-21-…, bez _Classes).</summary>
    private List<(RegistryHive, RegistryView, string)> UserRunKeys()
    {
        var keys = new List<(RegistryHive, RegistryView, string)>();
        try
        {
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            // Each loaded user hive adds its Run key path, prefixed by the SID; if HKEY_USERS
            // cannot be listed, only the fixed keys are used.
            foreach (var sid in users.GetSubKeyNames())
                if (sid.StartsWith("S-1-5-21-") && !sid.EndsWith("_Classes"))
                    keys.Add((RegistryHive.Users, RegistryView.Default, sid + "\\" + RunKey));
        }
        catch (Exception ex) { _log.Add($"AUTOSTART: HKEY_USERS: {ex.Message}"); }
        return keys;
    }

    private Dictionary<string, Saved> Load()
    {
        // A missing or unreadable file counts as nothing saved.
        try { return JsonSerializer.Deserialize<Dictionary<string, Saved>>(File.ReadAllText(_path)) ?? new(); }
        catch { return new(); }
    }

    private void Save(Dictionary<string, Saved> all)
    {
        try
        {
            // Temp file then move replaces the JSON whole; a failure is only logged.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { _log.Add($"AUTOSTART: {Path.GetFileName(_path)}: {ex.Message}"); }
    }
}
