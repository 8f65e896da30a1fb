using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// ClamAV run as separate programs: clamscan for scans and freshclam for signature updates. The
/// programs sit in App.Folder\clamav, the signatures in App.Data\clamav, and freshclam reads
/// App.Data\freshclam.conf.
/// </summary>
static class Engine {
    static readonly string Programs = Path.Combine(App.Folder, "clamav"), Scanner = Path.Combine(Programs, "clamscan.exe"), Updater = Path.Combine(Programs, "freshclam.exe");
    static readonly string Database = Path.Combine(App.Data, "clamav"), Config = Path.Combine(App.Data, "freshclam.conf");
    static readonly HashSet<string> Kinds = new HashSet<string>(".cvd .cld .cud .hdb .hsb .mdb .msb .ndb .ldb .cdb .yar .yara".Split(' '), StringComparer.OrdinalIgnoreCase);

    static List<FileInfo> Signatures() {
        try { return new DirectoryInfo(Database).GetFiles().Where(delegate (FileInfo f) { return Kinds.Contains(f.Extension) && f.Length > 0; }).ToList(); }
        catch (IOException) { return new List<FileInfo>(); } catch (UnauthorizedAccessException) { return new List<FileInfo>(); }
    }
    internal static bool Ready { get { return File.Exists(Scanner) && Signatures().Count > 0; } }
    internal static string State {
        get {
            if (!File.Exists(Scanner)) return "Motore ClamAV non trovato in " + Programs + ".";
            var files = Signatures();
            if (files.Count == 0) return "Firme ClamAV da scaricare. Scegli Controlla adesso.";
            return "Firme ClamAV presenti · " + files.Count + " database · aggiornate il " + files.Max(delegate (FileInfo f) { return f.LastWriteTime; }).ToString("dd/MM/yyyy HH:mm") + ".";
        }
    }

    /// <summary>
    /// Runs a program and hands every line of its output and error streams to `line`. cancel is
    /// polled every 150 ms: true ends the program and throws OperationCanceledException, and so
    /// does running past `timeout`. A program that cannot start throws IOException.
    /// </summary>
    static int Run(string program, string arguments, Action<string> line, Func<bool> cancel, TimeSpan timeout) {
        if (cancel()) throw new OperationCanceledException();
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = App.Utf, StandardErrorEncoding = App.Utf, WorkingDirectory = Programs };
        Process process;
        try { process = Process.Start(info); } catch (Win32Exception ex) { throw new IOException("Impossibile avviare " + Path.GetFileName(program) + " · " + ex.Message, ex); } catch (InvalidOperationException ex) { throw new IOException("Impossibile avviare " + Path.GetFileName(program) + " · " + ex.Message, ex); }
        using (process) {
            object gate = new object();
            var readers = new[] { process.StandardOutput, process.StandardError }.Select(delegate (StreamReader reader) {
                var thread = new Thread(delegate () { string text; while ((text = reader.ReadLine()) != null) lock (gate) line(text); }) { IsBackground = true }; thread.Start(); return thread;
            }).ToArray();
            var clock = Stopwatch.StartNew();
            while (!process.WaitForExit(150)) {
                if (cancel() || clock.Elapsed > timeout) { try { process.Kill(); } catch (InvalidOperationException) { } process.WaitForExit(); throw new OperationCanceledException(); }
            }
            foreach (Thread reader in readers) reader.Join();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// clamscan over a folder or file (or, with pathIsFileList, the files listed one a line in
    /// `path`). Returns clamscan's exit code: 0 clean, 1 found, anything else incomplete. `found`
    /// holds the FOUND lines, warnings and errors (up to 300 of them) and clamscan's summary.
    /// allMatches asks clamscan for every matching signature; listClean also lists clean files.
    /// progress advances once per file result (OK, FOUND, empty file or a per-file error).
    /// </summary>
    internal static int Scan(string path, bool pathIsFileList, Func<bool> cancel, out string found, bool allMatches, ScanProgress progress, bool listClean) {
        var detail = new System.Text.StringBuilder(); int listed = 0; bool summary = false;
        string arguments = "--stdout --recursive " + App.Quote("--database=" + Database) + (allMatches ? " --allmatch" : "") + " " + App.Quote(pathIsFileList ? "--file-list=" + path : path);
        int code = Run(Scanner, arguments, delegate (string line) {
            if (line.Trim().Length == 0) return;
            if (line.StartsWith("----------- SCAN SUMMARY")) summary = true;
            if (summary) { detail.AppendLine(line); return; }
            int colon = line.LastIndexOf(": ", StringComparison.Ordinal); string status = colon < 0 ? "" : line.Substring(colon + 2);
            bool result = !line.StartsWith("WARNING:") && !line.StartsWith("ERROR:") && (status == "OK" || status == "Empty file" || status.EndsWith(" FOUND") || status.EndsWith(" ERROR"));
            if (result && progress != null) progress.Advance();
            if ((status != "OK" || listClean) && status != "Symbolic link" && status != "Empty file" && listed++ < 300) detail.AppendLine(line);
        }, cancel, TimeSpan.MaxValue);
        if (cancel()) throw new OperationCanceledException();
        found = detail.ToString().TrimEnd();
        return code;
    }
    internal static int ScanQuick(List<string> files, Func<bool> cancel, out string detail, ScanProgress progress) {
        string list = Path.Combine(Path.GetTempPath(), "renverio-rapida-" + Guid.NewGuid().ToString("N") + ".txt");
        try { File.WriteAllLines(list, files, App.Utf); return Scan(list, true, cancel, out detail, false, progress, false); }
        finally { File.Delete(list); }
    }

    /// <summary>
    /// Runs freshclam once into the signature folder. The config file is written with the
    /// defaults only when missing, so an administrator's own config stands. freshclam itself
    /// asks the mirror what is new, so a forced run and a plain one run it the same way.
    /// Returns one report line; a failure throws with freshclam's own error.
    /// </summary>
    internal static string Update(bool force) {
        if (!File.Exists(Updater)) throw new IOException("freshclam non trovato in " + Programs + ".");
        Directory.CreateDirectory(Database);
        if (!File.Exists(Config)) App.Save(Config, "DatabaseMirror database.clamav.net" + Environment.NewLine + (StorageVolumes.IsWindows ? "" : "DatabaseOwner " + Environment.UserName + Environment.NewLine));
        var updated = new List<string>(); var errors = new List<string>(); string last = "";
        int code;
        try {
            code = Run(Updater, "--stdout " + App.Quote("--config-file=" + Config) + " " + App.Quote("--datadir=" + Database), delegate (string line) {
                line = line.Trim(); if (line.Length == 0) return; last = line;
                if (line.Contains(" updated (")) updated.Add(line.Substring(0, line.IndexOf(' ')));
                if (line.StartsWith("ERROR:") && line != "ERROR: Update failed.") errors.Add(line.Substring(6).Trim());
            }, delegate { return false; }, TimeSpan.FromMinutes(20));
        } catch (OperationCanceledException) { throw new IOException("freshclam non ha terminato in 20 minuti."); }
        if (code != 0) throw new IOException("aggiornamento non riuscito (freshclam " + code + ") · " + (errors.Count > 0 ? errors[errors.Count - 1] : last));
        return "ClamAV · " + (updated.Count > 0 ? "firme aggiornate: " + string.Join(", ", updated) : "firme già aggiornate") + " · " + DateTime.Now.ToString("dd/MM/yyyy HH:mm");
    }
}
/// <summary>
/// SHA-256 fingerprints of the drivers that LOLDrivers lists, kept one a line in
/// App.Data\loldrivers-sha256.txt, whose write time is the last successful check.
/// </summary>
static class RootkitCatalog {
    static readonly string Cache = Path.Combine(App.Data, "loldrivers-sha256.txt");
    static readonly HashSet<string> Drivers = new HashSet<string>(".sys .drv .efi".Split(' '), StringComparer.OrdinalIgnoreCase);

    internal static HashSet<string> Load() {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try { foreach (string line in File.ReadAllLines(Cache, App.Utf)) if (line.Trim().Length == 64) result.Add(line.Trim().ToLowerInvariant()); }
        catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        return result;
    }
    internal static bool Candidate(string extension) { return Drivers.Contains(extension ?? ""); }
    internal static string Update(bool force) { throw new NotImplementedException("issue 4"); }
    internal static string Scan(CancellationToken token, ScanProgress progress) { throw new NotImplementedException("issue 4"); }
}
static class QuickMedia {
    internal static List<T> Select<T>(T root, Func<T, IEnumerable<T>> children, Func<T, bool> isDirectory, Func<T, string> name, Func<T, long> length, Func<T, bool> unusable, Func<bool> cancel, out int errors) { throw new NotImplementedException("issue 4"); }
}
static class StorageVolumes {
    internal static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
    internal static List<DataDevice> Snapshot() { throw new NotImplementedException("issue 4"); }
    internal static string Identity(string root) { throw new NotImplementedException("issue 4"); }
    internal static bool Trusted(string id) { throw new NotImplementedException("issue 4"); }
    internal static void ObserveForMonitor(List<DataDevice> devices) { throw new NotImplementedException("issue 4"); }
    internal static string MonitorPath(string path) { throw new NotImplementedException("issue 4"); }
    internal static bool CanMonitor(string path) { throw new NotImplementedException("issue 4"); }
}
