/*
 * Runs the engine end to end. Each test writes worker.cfg and starts the engine, then acts through
 * file changes or cmd.* commands. It then checks state.json, worker.log, the echo output, stub
 * calls, sent mails and the journal. Covered are config fallback and reload, trigger filtering,
 * debounce, latch and reset, delayed triggering, polling, late paths, panic, dry runs, config
 * checks, mail content, firewall and plan actions, undo, restoring corrupted files, and a latch
 * surviving a restart.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MaintenanceWorker.Services;
using Xunit;

namespace MaintenanceWorker.Tests;

/// <summary>The engine's jobs, each through Engine with worker.cfg, cmd.* files, state.json and worker.log
/// in the program folder (share polling through PollTracker: a UNC root cannot exist here).</summary>
public class EngineTests : ProgramFolder
{
    /// <summary>
    /// Creates the named subfolder of Temp if needed and returns its full path; calling it twice
    /// with one name gives the same folder.
    /// </summary>
    string Folder(string name = "w") => Directory.CreateDirectory(Path.Combine(Temp, name)).FullName;

    /// <summary>
    /// A single entry on an existing path is armed on start, and stopping writes "stopped" to
    /// state.json.
    /// </summary>
    [Fact]
    public void StartWritesEntriesAndStopWritesStopped()
    {
        WriteCfg($$"""{ "nadzor": [ { "name": "Mamac", "path": "{{Temp}}" } ] }""");

        StartEngine();
        var running = State();
        StopEngine();

        Assert.Equal("running", running.Engine);
        Assert.True(Assert.Single(running.Entries).Armed);
        Assert.Equal("stopped", State().Engine);
    }

    [Fact]
    public void UnreadableConfigFallsBackToBackupThenShadow()
    {
        WriteCfg("{ šifrirano");
        File.WriteAllText(Cfg + ".bak", $$"""{ "nadzor": [ { "name": "Iz-kopije", "path": "{{Temp}}" } ] }""");

        StartEngine();
        var fromBackup = State().Entries.Select(e => e.Name);
        StopEngine();
        File.Delete(Cfg + ".bak");
        StartEngine();

        Assert.Equal(["Iz-kopije"], fromBackup);
        Assert.Equal(["Iz-kopije"], State().Entries.Select(e => e.Name));
        Assert.Contains("KONFIG: učitan 'worker.cfg.sjena' (1 nadzornih zapisa)", Log());
    }

    [Fact]
    public void ShadowThatCannotBeWrittenDoesNotStopTheStart()
    {
        WriteCfg($$"""{ "nadzor": [ { "name": "Mamac", "path": "{{Temp}}" } ] }""");
        var blocked = Directory.CreateDirectory(Cfg + ".sjena.tmp");
        try
        {
            StartEngine();

            Assert.Equal(["Mamac"], State().Entries.Select(e => e.Name));
            Assert.Contains("KONFIG: sjena nije osvježena", Log());
        }
        finally { StopEngine(); blocked.Delete(); }
    }

    [Fact]
    public void ConfigChangeIsReloadedUnreadableOneKeptAndDeletionAlarms()
    {
        WriteCfg($$"""{ "nadzor": [ { "name": "Prvi", "path": "{{Temp}}" } ] }""");
        StartEngine();

        WriteCfg($$"""{ "nadzor": [ { "name": "Drugi", "path": "{{Temp}}" } ] }""");
        WaitFor(() => State().Entries.Select(e => e.Name).SequenceEqual(["Drugi"]), "reload");
        File.WriteAllText(Cfg + ".sjena", "šifrirano");
        File.WriteAllText(Cfg + ".bak", "šifrirano");
        WriteCfg("šifrirano");
        WaitLog("ALARM: konfiguracija nečitljiva (cfg+bak+sjena) — zadržavam posljednju valjanu");
        var kept = State().Entries.Select(e => e.Name);
        File.Delete(Cfg);

        WaitLog("ALARM: konfiguracija obrisana (mamac)");
        Assert.Equal(["Drugi"], kept);
    }

    [Fact]
    public void WatchRunsActionsOfMatchingEntriesWithFilterDebounceAndLatch()
    {
        // Expected trace: a.log misses *.txt, and b.txt is new for Mapa. drugi.doc is not the
        // watched file. 1.zas fires Zasun and latches it, so 2.zas does nothing. The change to
        // stari.txt is not "novi". The change and deletion of mamac.doc give one Datoteka run.
        // kraj.txt, written last, shows that all earlier events were handled.
        var w = Folder();
        File.WriteAllText(Path.Combine(w, "stari.txt"), "1");
        File.WriteAllText(Path.Combine(w, "mamac.doc"), "1");
        WriteCfg($$"""
            { "nadzor": [
              { "name": "Mapa", "path": "{{w}}", "match": "*.txt", "on": ["novi"], "akcije": [ {{Echo("Mapa:{basename}")}} ] },
              { "name": "Datoteka", "type": "datoteka", "path": "{{w}}/mamac.doc", "akcije": [ {{Echo("Datoteka:{basename}")}} ] },
              { "name": "Zasun", "path": "{{w}}", "match": "*.zas", "on": ["novi"], "zasun": true,
                "akcije": [ {{Echo("Zasun:{basename}")}} ] } ] }
            """);
        StartEngine();

        foreach (var f in new[] { "a.log", "b.txt", "drugi.doc", "1.zas", "2.zas" })
            File.WriteAllText(Path.Combine(w, f), "x");
        File.AppendAllText(Path.Combine(w, "stari.txt"), "2");   // promjena: not "novi"
        File.AppendAllText(Path.Combine(w, "mamac.doc"), "2");
        File.Delete(Path.Combine(w, "mamac.doc"));                // within 3 s: debounced
        File.WriteAllText(Path.Combine(w, "kraj.txt"), "x");
        WaitFor(() => OutLines().Contains("Mapa:kraj.txt"), "kraj.txt");

        Assert.Equal(["Mapa:b.txt", "Zasun:1.zas", "Datoteka:mamac.doc", "Mapa:kraj.txt"], OutLines());
        WaitFor(() => Entry("Zasun").Latched, "latch in state.json");
        // After the reset command the latch is cleared, and a new .zas file fires again.
        Command("reset.Zasun");
        WaitLog("PONIŠTENO 'Zasun': zasun uklonjen");
        File.WriteAllText(Path.Combine(w, "3.zas"), "x");
        WaitFor(() => OutLines().Contains("Zasun:3.zas"), "fires again after reset");
    }

    [Fact]
    public void WaitForFreeFiresOnlyOnceTheFileIsFree()
    {
        var w = Folder();
        var held = Path.Combine(w, "drzi.txt");
        File.WriteAllText(held, "");
        var gone = Path.Combine(w, "obrisi.txt");
        File.WriteAllText(gone, "");
        WriteCfg($$"""
            { "nadzor": [ { "name": "Slobodan", "path": "{{w}}", "on": ["promjena", "obrisan"], "sacekaj-slobodan": true,
                            "akcije": [ {{Echo("{basename}")}} ] } ] }
            """);
        StartEngine();

        using (var fs = new FileStream(held, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            fs.WriteByte(1);
            fs.Flush();
            WaitLog("OKIDANJE odgođeno 'Slobodan'");
            Thread.Sleep(2500);   // at least one check of the held file
            Assert.Empty(OutLines());
        }

        // Leaving the using block releases the file; a single "drzi.txt" line shows the change
        // fired once, not once per check.
        WaitFor(() => OutLines().SequenceEqual(["drzi.txt"]), "fired once free");
        Assert.Contains($"OKIDANJE 'Slobodan': {held} (slobodan)", Log());

        // a deleted file has nothing to be held by: it fires at once
        File.Delete(gone);
        WaitFor(() => OutLines().SequenceEqual(["drzi.txt", "obrisi.txt"]), "deleted file fired", 5);
        Assert.Contains($"OKIDANJE 'Slobodan': {gone} (obrisan)", Log());
    }

    [Fact]
    public void PollTrackerReportsCreatedChangedAndDeletedFiles()
    {
        foreach (var f in new[] { "izmijenjen.txt", "obrisan.txt", "proba.txt" })
            File.WriteAllText(Path.Combine(Temp, f), "1");
        var seen = new ConcurrentQueue<(string Root, string Name, WatchEventKind Kind)>();
        // PollTracker is used directly on the local Temp folder with the *.txt pattern.
        using var poll = new PollTracker(_ => { });
        poll.Triggered += (root, path, kind) => seen.Enqueue((root, Path.GetFileName(path), kind));
        poll.Track(Temp, "*.txt");
        // the first scan only takes the list: wait until a change of the probe is reported
        WaitFor(() => { File.AppendAllText(Path.Combine(Temp, "proba.txt"), "x"); return !seen.IsEmpty; }, "first scan");

        // novi.log misses the pattern and must produce no event; the final assert checks the exact
        // set.
        File.WriteAllText(Path.Combine(Temp, "novi.txt"), "1");
        File.WriteAllText(Path.Combine(Temp, "novi.log"), "1");
        File.AppendAllText(Path.Combine(Temp, "izmijenjen.txt"), "2");
        File.Delete(Path.Combine(Temp, "obrisan.txt"));
        (string, string, WatchEventKind)[] expected =
            [(Temp, "izmijenjen.txt", WatchEventKind.Change), (Temp, "novi.txt", WatchEventKind.Create), (Temp, "obrisan.txt", WatchEventKind.Delete)];
        WaitFor(() => expected.All(seen.Contains), "created, changed, deleted");

        // Order sorts by root, then name, giving izmijenjen, novi, obrisan; proba.txt is left out
        // because the probe loop may have changed it several times.
        Assert.Equal(expected, seen.Where(e => e.Name != "proba.txt").Order());
    }

    [Fact]
    public void MissingPathIsArmedWhenItAppearsAndFiresDostupan()
    {
        var kasni = Path.Combine(Temp, "kasni");
        WriteCfg($$"""
            { "nadzor": [ { "name": "Kasni", "path": "{{kasni}}", "on": ["dostupan"], "akcije": [ {{Echo("{name}")}} ] } ] }
            """);
        StartEngine();
        Assert.False(Entry("Kasni").Armed);

        Directory.CreateDirectory(kasni);

        WaitFor(() => OutLines().SequenceEqual(["Kasni"]), "dostupan", 20);
        WaitFor(() => Entry("Kasni").Armed, "armed in state.json");
        Assert.Contains($"NADZOR 'Kasni': '{kasni}' sada dostupan — armiran", Log());
    }

    [Fact]
    public void PanicLatchesEveryLatchEntryRunsPlanOnceAndResetRunsRecovery()
    {
        var w = Folder();
        WriteCfg($$"""
            { "planovi": { "PANIKA:SVE": [ {{Echo("plan")}} ] },
              "nadzor": [
              { "name": "Prvi", "path": "{{w}}", "zasun": true,
                "akcije": [ { "type": "izvrsi-plan", "target": "PANIKA:SVE" }, {{Echo("Prvi")}} ], "oporavak": [ {{Echo("oporavak-Prvi")}} ] },
              { "name": "Share/Z", "path": "{{w}}", "zasun": true,
                "akcije": [ { "type": "izvrsi-plan", "target": "PANIKA:SVE" } ], "oporavak": [ {{Echo("oporavak-Z")}} ] },
              { "name": "Bez", "path": "{{w}}", "akcije": [ {{Echo("Bez")}} ] } ] }
            """);
        StartEngine();

        Command("panic");
        WaitFor(() => Entry("Prvi").Latched && Entry("Share/Z").Latched, "latched");
        var afterPanic = OutLines();
        Command("reset.Prvi");
        WaitFor(() => !Entry("Prvi").Latched, "Prvi reset");
        var zStillLatched = Entry("Share/Z").Latched;
        Command("reset");
        WaitFor(() => !Entry("Share/Z").Latched, "Share/Z reset");

        // "plan" appears once, and Share/Z adds no output of its own, since its only action is the
        // plan.
        Assert.Equal(["plan", "Prvi"], afterPanic);
        Assert.False(Entry("Bez").Latched);
        Assert.True(zStillLatched);
        Assert.Equal(["plan", "Prvi", "oporavak-Prvi", "oporavak-Z"], OutLines());
    }

    [Fact]
    public void SimIsADryRunThatRunsAndRecordsNothing()
    {
        WriteCfg($$"""
            { "smtp": {{Smtp()}}, "planovi": { "P": [ { "type": "blokiraj-share" } ] },
              "nadzor": [ { "name": "Mamac/1", "path": "{{Temp}}", "zasun": true,
                "akcije": [ {{Echo("x")}}, { "type": "izoliraj" }, { "type": "izvrsi-plan", "target": "P" }, { "type": "mail" } ],
                "oporavak": [ { "type": "odizoliraj" } ] } ] }
            """);
        StartEngine();

        // '/' becomes '_' as in CmdFile.Safe, so "Mamac/1" is addressed as "sim.Mamac_1".
        Command("sim.Mamac_1");
        WaitLog("SIMULACIJA 'Mamac/1': kraj");

        // Each action, including plan contents and the recovery list, is only logged with what it
        // would do. The one mail that goes out carries the [TEST] prefix, and nothing runs, is
        // journaled or latches.
        var log = Log();
        Assert.Contains($"AKCIJA SIM 'Mamac/1': pokreni — bi izvršio: echo x >> {Out}", log);
        Assert.Contains("AKCIJA SIM 'Mamac/1': izoliraj — bi blokirao outbound", log);
        Assert.Contains("AKCIJA SIM 'Mamac/1': blokiraj-share — bi blokirao inbound 445", log);
        Assert.Contains("AKCIJA SIM 'Mamac/1': odizoliraj — bi vratio outbound", log);
        Assert.StartsWith("[TEST] [ALARM] Mamac/1", Assert.Single(WaitMails(1)).Subject);
        Assert.False(File.Exists(Out));
        Assert.Empty(StubLines());
        Assert.Empty(Journal());
        Assert.False(Entry("Mamac/1").Latched);
    }

    [Fact]
    public void ProvjeriReportsEachProblemOfTheConfig()
    {
        var smtp = Smtp();
        WriteCfg($$"""
            { "smtp": {{smtp}}, "nadzor": [
              { "name": "Nema", "path": "{{Temp}}/nema", "akcije": [ { "type": "izvrsi-plan", "target": "Nepoznat" } ] },
              { "name": "Ima", "path": "{{Temp}}" } ] }
            """);
        StartEngine();

        Command("provjeri");
        WaitLog("PROVJERA: 2 problema — vidi gore");

        var log = Log();
        Assert.Contains($"PROVJERA: 'Nema': putanja ne postoji: {Temp}/nema", log);
        Assert.Contains("PROVJERA: 'Nema': nepoznat plan 'Nepoznat'", log);
        Assert.Matches(@"PROVJERA: smtp 127\.0\.0\.1:\d+ — dostupan", log);
    }

    [Fact]
    public void TestmailArrivesAndUnknownCommandIsIgnored()
    {
        WriteCfg($$"""{ "smtp": {{Smtp()}} }""");
        StartEngine();

        Command("testmail");
        Command("nesto");

        var mail = Assert.Single(WaitMails(1));
        Assert.Equal($"MaintenanceWorker — test @ {Environment.MachineName}", mail.Subject);
        Assert.Equal("admin@test.hr", mail.To.ToString());
        Assert.Contains("NAREDBA: nepoznata 'cmd.nesto' — ignoriram", Log());
        Assert.Empty(Directory.GetFiles(Dir, "cmd.*"));
    }

    [Fact]
    public void MailActionFillsSubjectBodyTailAndRecipient()
    {
        var w = Folder();
        var racun = Path.Combine(w, "racun.txt");
        File.WriteAllText(racun, "r1\nr2\n");
        WriteCfg($$"""
            { "smtp": {{Smtp()}}, "nadzor": [ { "name": "Racun", "type": "datoteka", "path": "{{racun}}", "akcije": [
                { "type": "mail", "to": "sef@test.hr", "subject": "Klopka {name}: {file}", "body": "U {time} dirnut {basename}", "tail": 2 },
                { "type": "mail", "tail": 1 } ] } ] }
            """);
        StartEngine();

        File.AppendAllText(racun, "r3\n");

        var mails = WaitMails(2);
        var own = mails.Single(m => m.To.ToString() == "sef@test.hr");
        var standard = mails.Single(m => m.To.ToString() == "admin@test.hr");
        Assert.Equal($"Klopka Racun: {racun}", own.Subject);
        Assert.Matches(@"^U \d\d:\d\d:\d\d dirnut racun\.txt\nr2\nr3\n$", own.TextBody);
        Assert.Equal($"[ALARM] Racun — racun.txt @ {Environment.MachineName}", standard.Subject);
        Assert.Contains($"Zapis:     Racun  [datoteka {racun}]", standard.TextBody);
        Assert.EndsWith($"--- zadnjih 1 linija: {racun} ---\n\nr3\n", standard.TextBody);
        // Each sent mail is journaled with its recipient as target, in action order.
        Assert.Equal(["sef@test.hr", "admin@test.hr"], Journal().Select(d => d.Target));
    }

    [Fact]
    public void CommandFirewallAndPlanActionsRun()
    {
        var w = Folder();
        WriteCfg($$"""
            { "admin-pristup": [ { "host": "10.0.0.5", "portovi": "22/TCP,3389" } ],
              "planovi": { "P": [ {{Echo("P1")}}, { "type": "izvrsi-plan", "target": "Q" }, {{Echo("P2")}} ], "Q": [ {{Echo("Q")}} ] },
              "nadzor": [ { "name": "Akcije", "path": "{{w}}", "on": ["novi"], "akcije": [ {{Echo("{basename}")}}, { "type": "izoliraj" },
                  { "type": "izvrsi-plan", "target": "P" }, { "type": "izvrsi-plan", "target": "Nema" } ] } ] }
            """);
        StartEngine();

        File.WriteAllText(Path.Combine(w, "a b.txt"), "x");
        WaitLog("izvrsi-plan 'Nema' — nepoznat plan");

        Assert.Equal(["a b.txt", "P1", "P2"], OutLines());
        Assert.Contains("AKCIJA 'Akcije': plan P sadrzi izvrsi-plan — preskočeno", Log());
        Assert.Equal([
            "netsh advfirewall firewall add rule name=MW-izoliraj-0 dir=out action=allow remoteip=10.0.0.5 protocol=TCP remoteport=22",
            "netsh advfirewall firewall add rule name=MW-izoliraj-1 dir=out action=allow remoteip=10.0.0.5 protocol=TCP remoteport=3389",
            "netsh advfirewall firewall add rule name=MW-izoliraj-2 dir=out action=allow remoteip=any protocol=UDP remoteport=53",
            "netsh advfirewall firewall add rule name=MW-izoliraj-3 dir=out action=allow remoteip=any protocol=TCP remoteport=53",
            "netsh advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound"],
            StubLines().Where(l => l.StartsWith("netsh")));
        // The plan is journaled as one "plan" entry followed by its two echoes; the nested plan
        // and the unknown plan leave no entry.
        Assert.Equal(["pokreni", "izoliraj", "plan", "pokreni", "pokreni"], Journal().Select(d => d.Tip));
    }

    [Fact]
    public void UkiniUndoesOnceRefusesTheRestAndUkiniSveGoesNewestFirst()
    {
        var w = Folder();
        WriteCfg($$"""
            { "sync-programi": [ { "ime": "Sync", "pokreni": "/opt/sync/sync.exe" } ],
              "nadzor": [ { "name": "Undo", "path": "{{w}}", "on": ["novi"], "akcije": [ { "type": "blokiraj-share" },
                  {{Echo("x")}}, { "type": "izoliraj" }, { "type": "blokiraj-sync", "target": "Sync" } ] } ] }
            """);
        StartEngine();
        File.WriteAllText(Path.Combine(w, "a.txt"), "x");
        WaitFor(() => Journal().Count == 4, "4 journal entries");
        // Clearing the stub log leaves only the calls made by the undo commands.
        File.Delete(Stubs.Log);

        // ukini.2 is sent without waiting, so it and ukini.1 may arrive together. The second
        // ukini.1 may be handled before or after ukini-sve; either way #1 is already undone.
        CmdFile.Send("ukini.2");
        Command("ukini.1");
        WaitLog("UKINI #1: share-block MW-smb-in — ukinuto");
        CmdFile.Send("ukini.1");
        Command("ukini-sve");
        WaitLog("UKINI #3: izoliraj  — ukinuto");
        WaitLog("UKINI #1: već ukinuto — preskačem");   // the second ukini.1 may come after ukini-sve

        var log = Log();
        Assert.Contains("UKINI #2: 'pokreni' nije ukinjivo", log);
        Assert.Contains("UKINI SVE (svi zapisi): 2 ukinjivih akcija", log);
        // ukini-sve counts only the two entries still undoable and undoes the newest, #4, before
        // #3.
        Assert.True(log.IndexOf("UKINI #4: fw-block MW-sync-Sync — ukinuto") < log.IndexOf("UKINI #3:"));
        Assert.Equal([true, false, true, true], Journal().Select(d => d.Ukinjeno));
        Assert.Equal([
            "netsh advfirewall firewall delete rule name=MW-smb-in",
            "netsh advfirewall firewall delete rule name=MW-sync-Sync",
            "netsh advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound"],
            StubLines().Where(l => l.StartsWith("netsh")));
    }

    [Fact]
    public void CorruptedFilesAreRestoredFromMemoryWithOneMailEach()
    {
        WriteCfg($$"""{ "smtp": {{Smtp()}}, "nadzor": [ { "name": "Mamac", "path": "{{Temp}}" } ] }""");
        // dnevnik.json is created up front so that all three files exist when the engine takes its
        // memory copies.
        new Dnevnik(Dir).Add(new() { Zapis = "Mamac", Tip = "mail" });
        var cfg = File.ReadAllText(Cfg);
        var dnevnik = File.ReadAllText(Path.Combine(Dir, "dnevnik.json"));
        StartEngine();
        WaitLog("ZASTITA: 'worker.cfg.bak' nedostaje; nema memorijske kopije", 40);   // first check: copies taken
        var logAtCheck = Log();

        // Each corrupted file is rewritten from its copy and reported in its own mail; worker.log
        // comes back with the content it had at the check and may have grown since.
        WriteCfg("šifrirano");
        File.WriteAllText(Path.Combine(Dir, "dnevnik.json"), "šifrirano");
        File.WriteAllText(Path.Combine(Dir, "worker.log"), "šifrirano");

        var mails = WaitMails(3, 40);
        Assert.Equal(cfg, File.ReadAllText(Cfg));
        Assert.Equal(dnevnik, File.ReadAllText(Path.Combine(Dir, "dnevnik.json")));
        Assert.StartsWith(logAtCheck, Log());
        Assert.Equal(["dnevnik.json", "worker.cfg", "worker.log"],
            mails.Select(m => Regex.Match(m.TextBody, @"Datoteka:\s+(\S+)").Groups[1].Value).Order());
        Assert.All(mails, m => Assert.Contains("Ishod:     obnovljena iz memorije", m.TextBody));
    }

    [Fact]
    public void LatchSurvivesARestart()
    {
        var w = Folder();
        WriteCfg($$"""
            { "nadzor": [ { "name": "Zasun", "path": "{{w}}", "on": ["novi"], "zasun": true,
                            "akcije": [ {{Echo("{basename}")}} ], "oporavak": [ {{Echo("oporavak-{basename}")}} ] } ] }
            """);
        StartEngine();
        File.WriteAllText(Path.Combine(w, "1.zas"), "x");
        WaitFor(() => Entry("Zasun").Latched, "latched");

        StopEngine();
        StartEngine();
        var latched = Entry("Zasun").Latched;
        Command("reset.Zasun");
        WaitLog("PONIŠTENO 'Zasun': zasun uklonjen");

        Assert.True(latched);
        Assert.Contains("NADZOR 'Zasun': zasun vraćen iz state.json", Log());
        Assert.Equal(["1.zas", "oporavak-1.zas"], OutLines());
    }
}
