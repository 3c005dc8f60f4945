namespace MaintenanceWorker.Services;

/// <summary>Naredbe GUI → motor: prazne datoteke cmd.* u mapi programa.</summary>
public static class CmdFile
{
    private const string Invalid = "\\/:*?\"<>|";

    /// <summary>Ime zapisa kakvo stoji u imenu naredbe (cmd.reset.X): znakovi koje ime datoteke ne može imati → '_'.</summary>
    public static string Safe(string name) =>
        new(name.Select(c => c < ' ' || Invalid.Contains(c) ? '_' : c).ToArray());

    /// <summary>Šalje naredbu: prazna datoteka cmd.&lt;command&gt;.</summary>
    public static void Send(string command) =>
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "cmd." + command), Array.Empty<byte>());
}
