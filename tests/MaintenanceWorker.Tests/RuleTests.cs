using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MaintenanceWorker.Models;
using MaintenanceWorker.Services;
using Xunit;

namespace MaintenanceWorker.Tests;

/// <summary>The rules, branches and error paths that the engine's jobs rest on.</summary>
public class RuleTests : ProgramFolder
{
    static ActionSpec A(string type, string? target = null, string? to = null) => new() { Type = type, Target = target, To = to };
    static string Show(IEnumerable<ActionSpec> list) => string.Join(" | ", list.Select(a => $"{a.Type} {a.Target} {a.To} {a.Subject}".TrimEnd()));

    [Fact]
    public void InverzDerivesRecoveryInReverseWithMailLastAndPairedPlans()
    {
        var akcije = new[] { A("mail", to: "sef@test.hr"), A("zaustavi-sync", "pCloud"), A("odmontiraj", "E:"), A("izoliraj", "x"),
            A("izvrsi-plan", "PANIKA:SVE"), A("izvrsi-plan", "Klopke"), A("izvrsi-plan", "OPORAVAK:X"), A("ubij", "a.exe"),
            A("onemoguci-autostart", "Foo"), A("blokiraj-share", "y"), A("blokiraj-sync", "pCloud") };

        var derived = Inverz.Derive(akcije);

        Assert.Equal("odblokiraj-sync | odblokiraj-share | omoguci-autostart Foo | izvrsi-plan OPORAVAK:Klopke | "
            + "izvrsi-plan OPORAVAK:SVE | odizoliraj | montiraj E: | vrati-sync pCloud | mail  sef@test.hr Oporavak — {name}", Show(derived));
        Assert.Null(Inverz.PairPlan("OPORAVAK:X"));
        Assert.Null(Inverz.PairPlan(""));
    }

    [Fact]
    public void InverzSameListComparesEveryFieldInOrder()
    {
        ActionSpec M(int? tail = null, string? body = null) => new() { Type = "mail", Body = body, TailLines = tail };

        Assert.True(Inverz.SameList([A("izoliraj"), M(body: "")], [A("izoliraj", ""), M()]));
        Assert.False(Inverz.SameList([A("izoliraj"), M()], [M(), A("izoliraj")]));
        Assert.False(Inverz.SameList([A("izoliraj")], [A("izoliraj"), M()]));
        Assert.False(Inverz.SameList([M(tail: 5)], [M(tail: 6)]));
        Assert.False(Inverz.SameList([M(body: "a")], [M(body: "b")]));
        Assert.False(Inverz.SameList([A("mail", to: "a")], [A("mail", to: "b")]));
    }

    [Fact]
    public void AppSettingsKeepsOtherSectionsAndKeys()
    {
        var ini = Path.Combine(Dir, "worker.ini");
        File.WriteAllLines(ini, ["; MaintenanceWorker", "[Prozor]", "Width=800", "Top=5", "[Licenca]", "Sifra=ABC"]);

        AppSettings.SetValue("prozor", "Height", "600");
        AppSettings.SetValue("Licenca", "sifra", "DEF");
        AppSettings.SetValue("Licenca", "UpdateSifra", "GHI");
        AppSettings.SetValue("Nadogradnja", "Url", "http://x/a=b");
        AppSettings.DeleteValue("Prozor", "Width");
        AppSettings.DeleteValue("Prozor", "Nema");

        Assert.Equal(["; MaintenanceWorker", "[Prozor]", "Top=5", "Height=600", "[Licenca]", "sifra=DEF", "UpdateSifra=GHI", "[Nadogradnja]", "Url=http://x/a=b"],
            File.ReadAllLines(ini));
        Assert.Equal("http://x/a=b", AppSettings.GetValue("NADOGRADNJA", "url"));
        Assert.Equal("?", AppSettings.GetValue("Prozor", "Sifra", "?"));

        // a held worker.ini: the write fails and the other settings stay
        var kept = File.ReadAllLines(ini);
        using (new FileStream(ini, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.ThrowsAny<IOException>(() => AppSettings.SetValue("Gui", "Theme", "Dark"));
            Assert.ThrowsAny<IOException>(() => AppSettings.DeleteValue("Prozor", "Top"));
        }
        Assert.Equal(kept, File.ReadAllLines(ini));
    }

    static byte[] Json(object o) => JsonSerializer.SerializeToUtf8Bytes(o);

    [Fact]
    public async Task UpdateCheckOffersOnlyANewerVersionFromTheConfiguredUrl()
    {
        var local = UpdateService.GetLocalBuildDate();
        var url = Http(new()
        {
            ["/ista.json"] = Json(new { version = local, url = "setup.exe" }),
            ["/nova/manifest.json"] = Json(new { version = "9999-12-31", changelog = "- novo", url = "../setup.exe" }),
        });

        var noUrl = await UpdateService.CheckAsync();
        AppSettings.SetValue("Nadogradnja", "Url", url + "ista.json");
        var same = await UpdateService.CheckAsync();
        AppSettings.SetValue("Nadogradnja", "Url", url + "nova/manifest.json");
        var newer = await UpdateService.CheckAsync();

        Assert.Matches(@"^\d{4}-\d\d-\d\d$", local);
        Assert.Null(noUrl);
        Assert.Null(same);
        Assert.Equal(("9999-12-31", "- novo", url + "setup.exe"), (newer!.Version, newer.Changelog, newer.Url));
    }

    [Fact]
    public async Task DownloadSavesTheInstallerOrReportsFailure()
    {
        byte[] setup = [1, 2, 3, 4];
        var url = Http(new() { ["/setup.msi"] = setup });
        var ok = new UpdateInfo { Version = "9999-12-31", Url = url + "setup.msi" };
        var missing = new UpdateInfo { Version = "9999-12-30", Url = url + "nema.exe" };

        Assert.True(await UpdateService.DownloadUpdateAsync(ok));
        Assert.False(await UpdateService.DownloadUpdateAsync(missing));
        Assert.False(await UpdateService.DownloadUpdateAsync(new UpdateInfo { Version = "9999-12-29" }));

        Assert.Equal(Path.Combine(Path.GetTempPath(), "MaintenanceWorker-9999-12-31.msi"), ok.InstallerPath);
        Assert.Equal(setup, File.ReadAllBytes(ok.InstallerPath!));
        Assert.Null(missing.InstallerPath);
        File.Delete(ok.InstallerPath!);
    }

    [Fact]
    public void DecoyGeneratorWritesValidPdfInvoices()
    {
        var folder = DecoyGenerator.Generate(Temp, "Racuni", 2);

        var year = DateTime.Now.Year;
        Assert.Equal(Path.Combine(Temp, "Racuni"), folder);
        Assert.Equal([$"Faktura_{year}-0001.pdf", $"Faktura_{year}-0002.pdf"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        var pdf = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, $"Faktura_{year}-0002.pdf")));
        Assert.StartsWith("%PDF-1.4\n", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        Assert.Contains($"(RACUN br. {year}-0002) Tj", pdf);
        var xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)\n").Groups[1].Value);
        Assert.StartsWith("xref\n0 6\n0000000000 65535 f \n", pdf[xref..]);
        var offsets = Regex.Matches(pdf[xref..], @"(\d{10}) 00000 n \n").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.Equal(5, offsets.Count);
        for (int i = 0; i < 5; i++) Assert.StartsWith($"{i + 1} 0 obj\n", pdf[offsets[i]..]);
        var stream = Regex.Match(pdf, @"/Length (\d+) >>\nstream\n(.*?)\nendstream", RegexOptions.Singleline);
        Assert.Equal(int.Parse(stream.Groups[1].Value), stream.Groups[2].Value.Length);
    }

    [Fact]
    public void LicenceRefusesBadCodesAndReportsMissingOrMismatch()
    {
        var y = UpdateService.GetLocalBuildDate()[..4];
        var z = (int.Parse(y) + 1).ToString();
        // activation: at least 10 characters, 'X' and the build year at the even places; each code breaks one rule
        Assert.False(Licenca.ValidateActivationCode($"X9{y[0]}9{y[1]}9{y[2]}9{y[3]}"));
        Assert.False(Licenca.ValidateActivationCode($"A9{y[0]}9{y[1]}9{y[2]}9{y[3]}9"));
        Assert.False(Licenca.ValidateActivationCode($"X9{z[0]}9{z[1]}9{z[2]}9{z[3]}9"));
        // install: a letter other than 'X', then the target year at places 2, 4, 6 and 8
        Assert.False(Licenca.ValidateInstallCode("X92-909-3919", "2031-05-05"));
        Assert.False(Licenca.ValidateInstallCode("992-909-3919", "2031-05-05"));
        Assert.False(Licenca.ValidateInstallCode("A92-909-3929", "2031-05-05"));
        Assert.False(Licenca.ValidateInstallCode("A92-909-391", "2031-05-05"));
        Assert.False(Licenca.Activate("ABC-DEF-GHIJ"));

        var missing = Licenca.CheckActivation();
        AppSettings.SetValue("Licenca", "Sifra", "ABC-DEF-GHIJ");   // in worker.ini, not in the registry
        var mismatch = Licenca.CheckActivation();
        Licenca.Deactivate();

        Assert.Equal(Licenca.ActivationState.Missing, missing);
        Assert.Equal(Licenca.ActivationState.Mismatch, mismatch);
        Assert.Equal(Licenca.ActivationState.Missing, Licenca.CheckActivation());
    }

    [Fact]
    public void MailIsSkippedWithoutSmtpOrRecipientAndRefusedWithAnUndecryptablePassword()
    {
        Smtp();
        var mail = new MailService(new WorkerLog());

        Assert.False(mail.Send(null, "sef@test.hr", "s", "b"));
        Assert.False(mail.Send(new SmtpConfig { Host = "127.0.0.1" }, null, "s", "b"));
        Assert.False(mail.Send(SmtpConfig("mw", "dpapi:" + Convert.ToBase64String(new byte[32])), null, "s", "b"));
        Assert.True(mail.Send(SmtpConfig(), "a@test.hr; b@test.hr", "s", "b"));

        var log = Log();
        Assert.Contains("MAIL: SMTP nije konfiguriran — preskačem", log);
        Assert.Contains("MAIL: nema primatelja (ni action 'to' ni smtp 'to')", log);
        Assert.Contains("MAIL: lozinku nije moguće dešifrirati (cfg s drugog stroja?)", log);
        Assert.Equal("a@test.hr, b@test.hr", Assert.Single(WaitMails(1)).To.ToString());
    }

    [Fact]
    public void WorkerLogRotatesPast2MBAndTailDropsTheCutLine()
    {
        var path = Path.Combine(Temp, "w.log");
        File.WriteAllText(path, new string('x', 2 * 1024 * 1024) + "\n");
        var log = new WorkerLog(path);

        log.Add("prvi");
        log.Add("drugi");

        Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(Path.Combine(Temp, "w.1.log")).Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  prvi\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  drugi\n$", File.ReadAllText(path));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  drugi\n$", log.Tail(30));
        Assert.Equal("", new WorkerLog(Path.Combine(Temp, "nema.log")).Tail());
    }

    const string Op = "\"OperationId\":\"00000000-0000-0000-0000-000000000001\",\"Utc\":\"2026-01-01T00:00:00Z\"";

    [Theory]
    [InlineData("audit-promjene.jsonl", "{}\n", "Stari journal nema potvrde")]
    [InlineData("audit-operacije.jsonl", "{\"Version\":2," + Op + ",\"Kind\":\"intent\"}", "Nedovrsen zadnji zapis")]
    [InlineData("audit-operacije.jsonl", "{\"Version\":1," + Op + ",\"Kind\":\"intent\"}\n", "Nepoznat format")]
    [InlineData("audit-operacije.jsonl", "{\"Version\":2," + Op + ",\"Kind\":\"verified\"}\n", "Potvrda bez otvorene namjere")]
    [InlineData("audit-operacije.jsonl", "{\"Version\":2," + Op + ",\"Kind\":\"intent\",\"Root\":\"/tmp\"}\n", "Nepoznat opseg")]
    public void AuditJournalRefusesADamagedJournal(string file, string text, string error)
    {
        File.WriteAllText(Path.Combine(Temp, file), text);
        var journal = new AuditOperationJournal(Temp);

        journal.Load();

        Assert.False(journal.Healthy);
        Assert.StartsWith(error, journal.Error);
        Assert.Contains(error, Assert.Throws<IOException>(() => journal.Begin(Temp, null!, null)).Message);
    }

    [Fact]
    public void AuditDiagnosticsReportsBlockedJournalDisabledAndRefusedConfig()
    {
        File.WriteAllText(Path.Combine(Temp, "audit-promjene.jsonl"), "{}\n");
        var reports = Path.Combine(Temp, "audit-dijagnostika.jsonl");
        List<string> Reports() => File.Exists(reports)
            ? File.ReadAllLines(reports).Select(l => JsonDocument.Parse(l).RootElement)
                .Select(r => r.GetProperty("stavka") + (r.TryGetProperty("razlog", out var w) ? ": " + w : "")).ToList()
            : [];
        using var audit = new AuditDiagnostics(Temp, new WorkerLog());

        audit.ApplyConfig(new AuditDiagnosticConfig { Enabled = false });
        WaitFor(() => Reports().Count == 2, "disabled");
        audit.ApplyConfig(new AuditDiagnosticConfig { Enabled = true });
        WaitFor(() => Reports().Count == 3, "refused");

        Assert.Equal(["journal-blokiran: Stari journal nema potvrde operacija; potreban rucni pregled.", "iskljuceno",
            "konfiguracija-odbijena: Potrebno 1-32 mapa i razmak kreiranja 100-5000 ms."], Reports());
    }

    [Fact]
    public void AuditRootsSkipWhatCannotBeAudited()
    {
        var cfg = new WorkerConfig
        {
            AuditDiagnostics = new() { Directories = ["/audit/a", " /audit/a ", ""] },
            Watch = [new() { Name = "Mapa", Path = Temp }, new() { Name = "Dat", Type = "datoteka", Path = Temp + "/f" },
                     new() { Name = "Servis", Type = "servis", Service = "Spooler" }, new() { Name = "Ista", Path = "/audit/a" }],
        };
        var notes = new List<string>();

        Assert.Equal(["/audit/a"], AuditDiagnostics.DeriveRoots(cfg, Dir, notes.Add));
        Assert.Equal([$"preskočena '{Temp}' (Potrebna je lokalna NTFS podmapa, ne korijen diska ili UNC.)"], notes);
    }

    [Fact]
    public void AuditProcessResolverTellsSameTakenAndGoneProcesses()
    {
        var r = new AuditProcessResolver();
        var self = Process.GetCurrentProcess();
        using var gone = Process.Start("true")!;
        gone.WaitForExit();

        Assert.Equal("isti-proces", r.Resolve(self.Id, Environment.ProcessPath!, DateTime.UtcNow, 100).Stanje);
        Assert.Equal("pid-preuzet", r.Resolve(self.Id, "/usr/bin/drugi", DateTime.UtcNow, 100).Stanje);
        Assert.Equal("pid-preuzet", r.Resolve(self.Id, Environment.ProcessPath!, self.StartTime.ToUniversalTime().AddSeconds(-1), 100).Stanje);
        Assert.Equal("proces-nestao", r.Resolve(gone.Id, "/usr/bin/true", DateTime.UtcNow, 100).Stanje);
    }
}
