using System;
using System.IO;
using System.Linq;
using Xunit;

public class AppTests
{
    [Fact]
    public void PauseFollowsTheFileRules()
    {
        // The pause file sits in the shared data folder. It is deleted first so the run starts
        // unpaused, and deleted again in finally.
        string pause = Path.Combine(App.Data, "pausa.txt");
        try
        {
            File.Delete(pause);
            Assert.False(App.Paused());
            // "manual" pauses with no end.
            App.Save(pause, "manual");
            Assert.True(App.Paused());
            // An ISO 8601 time pauses until that moment, so a time one minute back no longer
            // pauses.
            App.Save(pause, DateTimeOffset.Now.AddMinutes(15).ToString("o"));
            Assert.True(App.Paused());
            App.Save(pause, DateTimeOffset.Now.AddMinutes(-1).ToString("o"));
            Assert.False(App.Paused());
            // "boot:" followed by the current boot time pauses until the next boot. A boot time
            // 400 days back belongs to an earlier boot and no longer pauses.
            App.Save(pause, "boot:" + App.Boot());
            Assert.True(App.Paused());
            App.Save(pause, "boot:" + DateTime.UtcNow.AddDays(-400).ToString("o"));
            Assert.False(App.Paused());
        }
        finally { File.Delete(pause); }
    }

    [Fact]
    public void IntegrityReportsChangedAddedAndDeletedFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), "integrita-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "uno");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "due");
            File.WriteAllText(Path.Combine(folder, "c.txt"), "tre");
            // Passing true records the reference. The count of 3 includes the file inside "sub",
            // so subfolders are walked.
            Assert.StartsWith("Riferimento SHA-256 salvato · 3 file", Premium.Integrity(folder, true, () => false, new ScanProgress()));
            Assert.StartsWith("Differenze: 0 ", Premium.Integrity(folder, false, () => false, new ScanProgress()));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "cambiato");
            File.WriteAllText(Path.Combine(folder, "d.txt"), "nuovo");
            File.Delete(Path.Combine(folder, "c.txt"));
            var lines = Premium.Integrity(folder, false, () => false, new ScanProgress()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Differenze: 3 · Accessi non riusciti: 0", lines[0]);
            // The difference lines come in no fixed order, so they are sorted before comparing.
            Assert.Equal(new[] { "Assente o illeggibile · c.txt", "Modificato · a.txt", "Nuovo · d.txt" }, lines.Skip(1).OrderBy(l => l).ToArray());
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void LogLinesSortByTimeAndTailKeepsTheLast()
    {
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
        try
        {
            Assert.Empty(App.Tail(log, 3));
            for (int i = 1; i <= 5; i++) App.Log(log, "riga " + i);
            var tail = App.Tail(log, 3);
            Assert.Equal(3, tail.Length);
            Assert.EndsWith("] riga 5", tail[2]);
            // Each log line starts with a bracketed local timestamp to the second.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] riga 3$", tail[0]);
        }
        finally { File.Delete(log); }
    }

    [Fact]
    public void QuoteKeepsOneArgument()
    {
        Assert.Equal("plain", App.Quote("plain"));
        Assert.Equal("\"\"", App.Quote(""));
        // The trailing backslash is doubled so it does not escape the closing quote. An empty
        // argument becomes a pair of quotes, so it still counts as one argument.
        Assert.Equal("\"C:\\a b\\\\\"", App.Quote("C:\\a b\\"));
        Assert.Equal("\"say \\\"hi\\\"\"", App.Quote("say \"hi\""));
    }

    [Fact]
    public void MediaDevicesLoadsFromTheEmbeddedCopy()
    {
        // Only names starting with MediaDevices are answered. Any other name gets null, so the
        // runtime keeps looking elsewhere.
        var assembly = PortableAssembly.Resolve(null, new ResolveEventArgs("MediaDevices, Version=1.0.0.0"));
        Assert.NotNull(assembly.GetType("MediaDevices.MediaDevice"));
        Assert.Null(PortableAssembly.Resolve(null, new ResolveEventArgs("Other")));
    }
}
