using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// ClamAV for the tests: links to Debian's clamscan and freshclam in App.Folder/clamav and a
/// one-signature database made with sigtool from a sample file in App.Data's signature folder.
/// Dispose removes what it made.
/// </summary>
sealed class ClamAvSample : IDisposable
{
    readonly string programs = Path.Combine(App.Folder, "clamav"), database = Path.Combine(App.Data, "clamav"), signature;
    readonly bool linked, created;

    internal static string Run(string program, string arguments)
    {
        using (var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output; }
    }

    internal ClamAvSample(string sample)
    {
        linked = !Directory.Exists(programs); created = !Directory.Exists(database);
        Directory.CreateDirectory(programs); Directory.CreateDirectory(database);
        foreach (var name in new[] { "clamscan", "freshclam" })
            if (!File.Exists(Path.Combine(programs, name + ".exe"))) Run("ln", "-s /usr/bin/" + name + " " + Path.Combine(programs, name + ".exe"));
        signature = Path.Combine(database, "prova-" + Guid.NewGuid().ToString("N") + ".hdb");
        File.WriteAllText(signature, Run("sigtool", "--md5 " + sample));
    }

    public void Dispose()
    {
        File.Delete(signature);
        if (created && !Directory.EnumerateFileSystemEntries(database).Any()) Directory.Delete(database);
        if (linked) Directory.Delete(programs, true);
    }
}
