using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs Debian's clamscan through links in App.Folder/clamav and a one-signature database made
/// with sigtool in App.Data's signature folder; everything written is removed afterwards.
/// </summary>
public class EngineTests : IDisposable
{
    readonly string programs = Path.Combine(App.Folder, "clamav"), database = Path.Combine(App.Data, "clamav");
    readonly string folder = Path.Combine(Path.GetTempPath(), "motore-" + Guid.NewGuid().ToString("N")), signature;
    readonly bool linked, created;

    static string Run(string program, string arguments)
    {
        using (var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output; }
    }

    public EngineTests()
    {
        linked = !Directory.Exists(programs); created = !Directory.Exists(database);
        Directory.CreateDirectory(programs); Directory.CreateDirectory(database); Directory.CreateDirectory(folder);
        foreach (var name in new[] { "clamscan", "freshclam" })
            if (!File.Exists(Path.Combine(programs, name + ".exe"))) Run("ln", "-s /usr/bin/" + name + " " + Path.Combine(programs, name + ".exe"));
        File.WriteAllText(Path.Combine(folder, "campione.bin"), "campione di prova " + Guid.NewGuid());
        File.WriteAllText(Path.Combine(folder, "pulito.txt"), "niente da segnalare");
        signature = Path.Combine(database, "prova-" + Guid.NewGuid().ToString("N") + ".hdb");
        File.WriteAllText(signature, Run("sigtool", "--md5 " + Path.Combine(folder, "campione.bin")));
    }

    public void Dispose()
    {
        File.Delete(signature); Directory.Delete(folder, true);
        if (created) Directory.Delete(database, true);
        if (linked) Directory.Delete(programs, true);
    }

    [Fact]
    public void ManualScanReportsClamAvFindingThenCleanFolder()
    {
        Assert.True(Engine.Ready);
        string report = Scanning.Manual(folder, () => false, new ScanProgress());
        Assert.Contains("Minacce rilevate", report);
        Assert.Contains(Path.Combine(folder, "campione.bin") + ": campione.bin.UNOFFICIAL FOUND", report);
        Assert.Contains("Infected files: 1", report);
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
        Run("mkfifo", fifo);
        var clock = Stopwatch.StartNew(); string found;
        Assert.Throws<OperationCanceledException>(() => Engine.Scan(fifo, true, () => clock.ElapsedMilliseconds > 1000, out found, false, null, false));
        Assert.InRange(clock.ElapsedMilliseconds, 1000, 8000);
    }
}
