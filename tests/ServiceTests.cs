using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ServiceTests
{
    static readonly string events = Path.Combine(App.Data, "protezione-cartella.log");

    // The service records to the shared event log file; the file is put back as it was.
    static void KeepingEvents(Action body)
    {
        string before = File.Exists(events) ? File.ReadAllText(events) : null;
        try { body(); }
        finally { if (before == null) File.Delete(events); else File.WriteAllText(events, before); }
    }

    [DllImport("libc", EntryPoint = "rename")] static extern int UnixRename(string from, string to);

    // Mono's File.Move links and unlinks, which a watcher reports as created and deleted.
    static void Rename(string from, string to) { if (Path.DirectorySeparatorChar == '\\') File.Move(from, to); else Assert.Equal(0, UnixRename(from, to)); }

    /// <summary>
    /// The event id follows the closing bracket of the timestamp. Only the last 1000 lines are
    /// searched.
    /// </summary>
    static int Count(string id) { return App.Tail(events, 1000).Count(line => line.Contains("] " + id + " · ")); }

    [Fact]
    public void PauseRulesHoldThroughThePipe() => KeepingEvents(delegate
    {
        string pause = Path.Combine(App.Data, "pausa.txt");
        try
        {
            using (var service = new SecurityService())
            {
                // Listen runs on a worker, so commands can be sent from here with a 5-second wait.
                var listening = Task.Run(service.Listen);
                // The first resume clears any pause left by an earlier run.
                App.Command("resume", 5000);
                Assert.False(App.Paused());
                Assert.StartsWith("Protezione in pausa fino al ", App.Command("pause:15", 5000));
                Assert.True(App.Paused());
                // The 14–15 minute window allows for the time spent since the command.
                Assert.InRange(DateTimeOffset.Parse(File.ReadAllText(pause)) - DateTimeOffset.Now, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
                Assert.Equal("Protezione riattivata.", App.Command("resume", 5000));
                Assert.False(App.Paused());
                // A duration of zero is refused and leaves the state unpaused.
                Assert.Equal("Durata della pausa non valida.", App.Command("pause:0", 5000));
                Assert.False(App.Paused());
                App.Command("pause:manual", 5000);
                Assert.Equal("manual", File.ReadAllText(pause));
                App.Command("pause:boot", 5000);
                Assert.True(App.Paused());
                App.Command("resume", 5000);
                Assert.False(App.Paused());
                Assert.Equal("Comando non riconosciuto.", App.Command("pausa", 5000));
                service.Dispose();
                Assert.True(listening.Wait(5000));
            }
            // After Dispose the pipe is gone, so a command fails within 300 ms.
            Assert.ThrowsAny<Exception>(() => App.Command("resume", 300));
        }
        finally { File.Delete(pause); }
    });

    [Fact]
    public void DailyMarkerIsDueOncePerDay()
    {
        string marker = Path.Combine(Path.GetTempPath(), "giorno-" + Guid.NewGuid().ToString("N"));
        try
        {
            // 23:50 plus 5 minutes is still the same day, so the marker is not due. Plus 15
            // minutes crosses midnight, so it is due again.
            var day = new DateTime(2024, 3, 9, 23, 50, 0);
            Assert.True(FolderProtection.Due(marker, day));
            FolderProtection.Mark(marker, day);
            Assert.False(FolderProtection.Due(marker, day.AddMinutes(5)));
            Assert.True(FolderProtection.Due(marker, day.AddMinutes(15)));
        }
        finally { File.Delete(marker); }
    }

    [Fact]
    public void ThirtyRenamesWithinAMinuteRecord2101() => KeepingEvents(delegate
    {
        string folder = Path.Combine(Path.GetTempPath(), "rinomine-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // The event log is shared and kept between runs, so only the increase is checked.
            int before = Count("2101");
            using (var watch = new FolderWatch(folder))
            {
                for (int i = 0; i < 30; i++) File.WriteAllText(Path.Combine(folder, i + ".txt"), "x");
                // The pause lets the creation events settle before the renames start.
                Thread.Sleep(1000);
                for (int i = 0; i < 29; i++) Rename(Path.Combine(folder, i + ".txt"), Path.Combine(folder, i + ".bloccato"));
                Thread.Sleep(2000);
                // Twenty-nine renames stay below the threshold.
                Assert.Equal(before, Count("2101"));
                Rename(Path.Combine(folder, "29.txt"), Path.Combine(folder, "29.bloccato"));
                // The wait polls up to 50 × 100 ms = 5 s for the thirtieth rename to be recorded.
                for (int wait = 0; wait < 50 && Count("2101") == before; wait++) Thread.Sleep(100);
                Assert.Equal(before + 1, Count("2101"));
            }
            // Thirty renames spread over more than a minute are ordinary work.
            using (var watch = new FolderWatch(folder))
            {
                var start = DateTime.UtcNow.AddHours(-1);
                // Renames 2.5 s apart span 29 × 2.5 = 72.5 s, which is over a minute, so no new
                // 2101 is added.
                for (int i = 0; i < 30; i++) watch.Renamed(start.AddSeconds(i * 2.5));
                Assert.Equal(before + 1, Count("2101"));
            }
        }
        finally { Directory.Delete(folder, true); }
    });
}
