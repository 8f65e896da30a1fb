using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Runs Debian's clamscan on a folder holding a sample with its own signature and a clean file.
/// </summary>
public class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "motore-" + Guid.NewGuid().ToString("N"));
    readonly ClamAvSample clamav;

    public EngineTests()
    {
        Directory.CreateDirectory(folder);
        // The Guid makes the content unique, so the signature built from this file matches nothing
        // else.
        File.WriteAllText(Path.Combine(folder, "campione.bin"), "campione di prova " + Guid.NewGuid());
        File.WriteAllText(Path.Combine(folder, "pulito.txt"), "niente da segnalare");
        clamav = new ClamAvSample(Path.Combine(folder, "campione.bin"));
    }

    public void Dispose() { clamav.Dispose(); Directory.Delete(folder, true); }

    [Fact]
    public void ManualScanReportsClamAvFindingThenCleanFolder()
    {
        // Without a ready engine, the assertions below would fail for lack of an engine rather
        // than for a missed detection.
        Assert.True(Engine.Ready);
        string report = Scanning.Manual(folder, () => false, new ScanProgress());
        Assert.Contains("Minacce rilevate", report);
        // The finding is named after the sample file with the .UNOFFICIAL suffix.
        Assert.Contains(Path.Combine(folder, "campione.bin") + ": campione.bin.UNOFFICIAL FOUND", report);
        Assert.Contains("Infected files: 1", report);
        // Two files are counted: the sample and the clean one. The trailing space keeps a count
        // such as 20 from matching.
        Assert.Contains("File analizzati: 2 ", report);
        Assert.DoesNotContain("Copertura da verificare", report);
        File.Delete(Path.Combine(folder, "campione.bin"));
        report = Scanning.Manual(folder, () => false, new ScanProgress());
        Assert.Contains("Nessun rilevamento nei file analizzati", report);
        Assert.DoesNotContain(" FOUND", report);
    }

    [Fact]
    public void CancelEndsAScanThatHangs()
    {
        // clamscan waits for a writer on a FIFO given as its file list, so only cancel ends it.
        string fifo = Path.Combine(folder, "elenco");
        ClamAvSample.Run("mkfifo", fifo);
        var clock = Stopwatch.StartNew(); string found;
        // The cancel check turns true after 1000 ms. The 8000 ms upper bound leaves room for
        // polling and for ending the process.
        Assert.Throws<OperationCanceledException>(() => Engine.Scan(fifo, true, () => clock.ElapsedMilliseconds > 1000, out found, false, null, false));
        Assert.InRange(clock.ElapsedMilliseconds, 1000, 8000);
    }

    [Fact]
    public void DriverCatalogIsParsedKeptSixHoursAndFlagsKnownDrivers()
    {
        string cache = Path.Combine(App.Data, "loldrivers-sha256.txt"), settings = App.Services;
        // The real cache and settings are changed here. Their content and the cache's write time
        // are kept for the finally block.
        string oldCache = App.Read(cache, null), oldSettings = App.Read(settings, null); DateTime oldTime = File.GetLastWriteTimeUtc(cache);
        var server = new LocalServer();
        string driver = Path.Combine(folder, "campione.sys"), other = new string('a', 64);
        try
        {
            var values = App.Load(settings); values["loldrivers"] = server.Url + "drivers.json"; App.Save(settings, App.Json().Serialize(values));
            File.WriteAllText(driver, "driver di prova");
            string hash = App.Hash(driver);
            // One entry has an upper-case hash and an empty SHA256, one has no samples, and one
            // holds another hash beside an MD5. Only 2 prints count, so empty values are skipped.
            server.Reply = "[{\"Id\":\"1\",\"KnownVulnerableSamples\":[{\"SHA256\":\"" + hash.ToUpperInvariant() + "\"},{\"SHA256\":\"\"}]},{\"Id\":\"2\"},{\"KnownVulnerableSamples\":[{\"MD5\":\"x\",\"SHA256\":\"" + other + "\"}]}]";
            Assert.Equal("LOLDrivers · catalogo aggiornato · impronte: 2.", RootkitCatalog.Update(true));
            Assert.Contains("campione.sys · Driver malevolo noto · LOLDrivers · SHA-256 " + hash, Scanning.Manual(folder, () => false, new ScanProgress()));
            server.Reply = "non è JSON";
            // Without force, a cache younger than six hours is not downloaded again, so bad JSON
            // goes unnoticed.
            Assert.StartsWith("LOLDrivers · catalogo controllato il ", RootkitCatalog.Update(false));
            // With force, bad JSON throws, and the previous two prints stay loaded.
            Assert.Throws<InvalidDataException>(() => RootkitCatalog.Update(true));
            Assert.Equal(new[] { other, hash }.OrderBy(h => h, StringComparer.Ordinal), RootkitCatalog.Load().OrderBy(h => h, StringComparer.Ordinal));
            // Seven hours is past the six-hour window, so the next update without force downloads
            // and replaces the catalogue.
            File.SetLastWriteTimeUtc(cache, DateTime.UtcNow.AddHours(-7));
            server.Reply = "[{\"KnownVulnerableSamples\":[{\"SHA256\":\"" + other + "\"}]}]";
            Assert.Equal("LOLDrivers · catalogo aggiornato · impronte: 1.", RootkitCatalog.Update(false));
        }
        finally
        {
            server.Dispose();
            if (oldSettings == null) File.Delete(settings); else App.Save(settings, oldSettings);
            if (oldCache == null) File.Delete(cache); else { App.Save(cache, oldCache); File.SetLastWriteTimeUtc(cache, oldTime); }
        }
    }

    /// <summary>
    /// Items is null for a file. Link marks an entry the walk must not follow.
    /// </summary>
    sealed class Entry { public string Name; public long Size; public Entry[] Items; public bool Link; }

    [Fact]
    public void QuickSelectionKeepsTwoLevelsPriorityFirstAndLeavesArchivesAndLargeFiles()
    {
        var root = new Entry { Items = new[] {
            new Entry { Name = "leggimi.txt" }, new Entry { Name = "setup.exe" }, new Entry { Name = "grande.txt", Size = 16L * 1024 * 1024 + 1 },
            new Entry { Name = "pacchetto.zip" }, new Entry { Name = "collegamento", Link = true },
            new Entry { Name = "a", Items = new[] { new Entry { Name = "avvia.lnk" }, new Entry { Name = "bloccata" },
                new Entry { Name = "b", Items = new[] { new Entry { Name = "autorun.inf" }, new Entry { Name = "script.ps1" },
                    new Entry { Name = "c", Items = new[] { new Entry { Name = "profondo.exe" } } } } } } } } };
        int errors;
        // "bloccata" counts as a folder, but listing it throws UnauthorizedAccessException.
        // profondo.exe lies below the depth reached. grande.txt is one byte over 16 MiB. The zip
        // and the link are left out.
        var picked = QuickMedia.Select(root, e => e.Items ?? throw new UnauthorizedAccessException(), e => e.Items != null || e.Name == "bloccata", e => e.Name, e => e.Size, e => e.Link, () => false, out errors);
        Assert.Equal(new[] { "autorun.inf", "script.ps1", "avvia.lnk", "setup.exe", "leggimi.txt" }, picked.Select(e => e.Name));
        Assert.Equal(2, errors);
        // A cancel check that is already true throws before any result.
        Assert.Throws<OperationCanceledException>(() => QuickMedia.Select(root, e => e.Items, e => e.Items != null, e => e.Name, e => e.Size, e => e.Link, () => true, out errors));
    }
}
