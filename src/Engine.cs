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
        try { process = Process.Start(info); } catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) { throw new IOException("Impossibile avviare " + Path.GetFileName(program) + " · " + ex.Message, ex); }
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
    /// <summary>
    /// Downloads LOLDrivers' catalog (a JSON array of drivers, each with KnownVulnerableSamples
    /// holding SHA256) at most every 6 hours unless forced. The address comes from key
    /// "loldrivers" of App.Data\servizi.json, else the public one. Failure throws and keeps the
    /// cached catalog.
    /// </summary>
    internal static string Update(bool force) {
        if (!force && File.Exists(Cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(Cache) < TimeSpan.FromHours(6))
            return "LOLDrivers · catalogo controllato il " + File.GetLastWriteTime(Cache).ToString("dd/MM/yyyy HH:mm") + " · impronte: " + Load().Count + " · prossimo controllo dopo 6 ore.";
        string address = App.Str(App.Load(App.Services), "loldrivers"); if (address == "") address = "https://www.loldrivers.io/api/drivers.json";
        string text;
        try { using (var web = new System.Net.WebClient { Encoding = App.Utf }) text = web.DownloadString(address); }
        catch (System.Net.WebException ex) { throw new IOException("catalogo non raggiungibile (" + address + ") · " + ex.Message, ex); }
        var hashes = new SortedSet<string>(StringComparer.Ordinal);
        object[] drivers;
        try { drivers = App.Json().DeserializeObject(text) as object[]; } catch (ArgumentException) { drivers = null; }
        if (drivers == null) throw new InvalidDataException("catalogo non valido.");
        foreach (var driver in drivers.OfType<Dictionary<string, object>>()) {
            object samples; driver.TryGetValue("KnownVulnerableSamples", out samples);
            foreach (var sample in App.Items(samples).OfType<Dictionary<string, object>>()) {
                string hash = App.Str(sample, "SHA256").Trim().ToLowerInvariant();
                if (System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-f]{64}$")) hashes.Add(hash);
            }
        }
        if (hashes.Count == 0) throw new InvalidDataException("catalogo senza impronte SHA-256.");
        App.Save(Cache, string.Join("\n", hashes) + "\n");
        return "LOLDrivers · catalogo aggiornato · impronte: " + hashes.Count + ".";
    }
    /// <summary>
    /// Checks the drivers registered as services (on Windows) and the driver files under
    /// System32\drivers and DriverStore against the catalog.
    /// </summary>
    internal static string Scan(CancellationToken token, ScanProgress progress) {
        var catalog = Load(); var result = new System.Text.StringBuilder("ANTI-ROOTKIT RENVERIO\r\n");
        if (catalog.Count == 0) { progress.Begin("Catalogo LOLDrivers assente", 0); progress.Warn(); return result.Append("Catalogo LOLDrivers non ancora scaricato. Scegli Aggiorna firme.").ToString(); }
        result.AppendLine("Catalogo LOLDrivers · impronte: " + catalog.Count + ".");
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int errors = 0, registered = 0, missing = 0; Func<bool> cancel = delegate { return token.IsCancellationRequested; };
        if (StorageVolumes.IsWindows) {
            using (var services = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                foreach (string name in services == null ? new string[0] : services.GetSubKeyNames()) {
                    token.ThrowIfCancellationRequested();
                    try {
                        using (var service = services.OpenSubKey(name)) {
                            // Type 1 is a kernel driver and 2 a file system driver.
                            object type = service == null ? null : service.GetValue("Type"), image = service == null ? null : service.GetValue("ImagePath");
                            if (!(type is int) || ((int)type != 1 && (int)type != 2) || image == null) continue;
                            string file = Environment.ExpandEnvironmentVariables(image.ToString().Trim().Trim('"'));
                            if (file.StartsWith(@"\??\")) file = file.Substring(4);
                            else if (file.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), file.Substring(12));
                            else if (!Path.IsPathRooted(file)) file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), file);
                            registered++; if (File.Exists(file)) { if (files.Add(file)) progress.Found(); } else missing++;
                        }
                    } catch (System.Security.SecurityException) { errors++; } catch (IOException) { errors++; } catch (UnauthorizedAccessException) { errors++; } catch (ArgumentException) { errors++; }
                }
            result.AppendLine("Driver registrati: " + registered + " · file non trovati: " + missing + ".");
        } else result.AppendLine("Elenco dei driver registrati disponibile solo su Windows.");
        string system = Environment.SystemDirectory;
        if (system == "") result.AppendLine("Cartelle dei driver di Windows non presenti su questo sistema.");
        else foreach (string folder in new[] { Path.Combine(system, "drivers"), Path.Combine(system, "DriverStore") })
                if (Directory.Exists(folder)) foreach (string file in Scanning.Walk(folder, delegate (string x) { errors++; }, cancel)) if (Candidate(Path.GetExtension(file)) && files.Add(file)) progress.Found();
        progress.Begin("Impronte dei driver", files.Count); int known = 0;
        foreach (string file in files) {
            token.ThrowIfCancellationRequested();
            try { string hash = App.Hash(file); if (catalog.Contains(hash)) { known++; result.AppendLine(file + " · Driver malevolo noto · LOLDrivers · SHA-256 " + hash); } }
            catch (IOException) { errors++; } catch (UnauthorizedAccessException) { errors++; }
            progress.Advance();
        }
        if (errors > 0) progress.Warn();
        return result.Append("File driver analizzati: " + files.Count + " · Driver malevoli noti: " + known + " · Accessi non riusciti: " + errors).ToString();
    }
}
/// <summary>
/// The file choice of a quick device scan, for folders and for portable devices alike.
/// </summary>
static class QuickMedia {
    static readonly string[] Ranks = { "", ".ps1 .bat .cmd .js .jse .vbs .vbe .hta .wsf", ".lnk .url .pif .scf", ".exe .dll .com .scr .msi .cpl .sys" };
    static readonly HashSet<string> Archives = new HashSet<string>(".zip .7z .rar .cab .iso .img .vhd .vhdx .tar .gz .tgz .bz2 .xz .jar".Split(' '), StringComparer.OrdinalIgnoreCase);
    static int Rank(string name) {
        if (name.Equals("autorun.inf", StringComparison.OrdinalIgnoreCase)) return 0;
        string extension = Path.GetExtension(name);
        for (int rank = 1; rank < Ranks.Length; rank++) if (extension.Length > 0 && Ranks[rank].Split(' ').Contains(extension, StringComparer.OrdinalIgnoreCase)) return rank;
        return Ranks.Length;
    }
    /// <summary>
    /// The files of the root and of its first two folder levels: autostart, scripts, shortcuts and
    /// executables first, in that order, then the rest. Archives and files over 16 MiB are left
    /// to the deep scan. Unusable entries and folders that cannot be listed count as errors.
    /// </summary>
    internal static List<T> Select<T>(T root, Func<T, IEnumerable<T>> children, Func<T, bool> isDirectory, Func<T, string> name, Func<T, long> length, Func<T, bool> unusable, Func<bool> cancel, out int errors) {
        errors = 0; var picked = new List<KeyValuePair<int, T>>(); var level = new List<T> { root };
        for (int depth = 0; depth <= 2; depth++) {
            var next = new List<T>();
            foreach (T folder in level) {
                List<T> entries;
                try { entries = children(folder).ToList(); } catch (Exception ex) when (!(ex is OperationCanceledException)) { errors++; continue; }
                foreach (T entry in entries) {
                    if (cancel()) throw new OperationCanceledException();
                    try {
                        if (unusable(entry)) errors++;
                        else if (isDirectory(entry)) next.Add(entry);
                        else if (!Archives.Contains(Path.GetExtension(name(entry))) && length(entry) <= 16L * 1024 * 1024) picked.Add(new KeyValuePair<int, T>(Rank(name(entry)), entry));
                    } catch (Exception ex) when (!(ex is OperationCanceledException)) { errors++; }
                }
            }
            level = next;
        }
        return picked.OrderBy(delegate (KeyValuePair<int, T> p) { return p.Key; }).Select(delegate (KeyValuePair<int, T> p) { return p.Value; }).ToList();
    }
}
/// <summary>
/// The mounted volumes. A volume's identity is its volume name on Windows (\\?\Volume{…}\);
/// elsewhere a fingerprint of its mount point, format, label and size. The monitor watches the
/// internal volumes of the last observation and maps queued paths back through it.
/// </summary>
static class StorageVolumes {
    static readonly object gate = new object(); static List<DataDevice> observed;
    internal static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, System.Text.StringBuilder name, int length);

    static string Identity(DriveInfo drive) {
        if (!drive.IsReady) return "";
        string root = drive.RootDirectory.FullName;
        if (!IsWindows) return App.HashText(root + "|" + drive.DriveFormat + "|" + drive.VolumeLabel + "|" + drive.TotalSize);
        var name = new System.Text.StringBuilder(64);
        return GetVolumeNameForVolumeMountPointW(root.TrimEnd('\\') + "\\", name, name.Capacity) ? name.ToString() : "";
    }
    internal static List<DataDevice> Snapshot() {
        var result = new List<DataDevice>();
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            try {
                string id = Identity(drive), root = drive.RootDirectory.FullName, label = drive.VolumeLabel;
                if (id.Length > 0) result.Add(new DataDevice { Id = id, Path = root, Label = label.Length == 0 || label == root ? root : label + " (" + root.TrimEnd('\\') + ")", Internal = drive.DriveType == DriveType.Fixed });
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return result;
    }
    internal static string Identity(string root) {
        try {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                if (string.Equals(drive.RootDirectory.FullName, root, StringComparison.OrdinalIgnoreCase)) return Identity(drive);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return "";
    }
    /// <summary>An identity is trusted when the last observation saw it only on internal volumes.</summary>
    internal static bool Trusted(string id) {
        lock (gate) return id.Length > 0 && observed != null && observed.Any(delegate (DataDevice d) { return d.Id == id; }) && observed.All(delegate (DataDevice d) { return d.Id != id || d.Internal; });
    }
    internal static void ObserveForMonitor(List<DataDevice> devices) { lock (gate) observed = new List<DataDevice>(devices); }
    /// <summary>
    /// The path again when the watched volume holding it (the longest matching root) still has
    /// the identity it was observed with, else null. Without an observation one is taken now.
    /// </summary>
    internal static string MonitorPath(string path) {
        DataDevice volume;
        lock (gate) {
            if (observed == null) observed = Snapshot();
            volume = observed.Where(delegate (DataDevice d) { return d.Internal && (path + Path.DirectorySeparatorChar).StartsWith(d.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); })
                .OrderByDescending(delegate (DataDevice d) { return d.Path.Length; }).FirstOrDefault();
        }
        return volume != null && Trusted(volume.Id) && Identity(volume.Path) == volume.Id ? path : null;
    }
    internal static bool CanMonitor(string path) {
        try { return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && MonitorPath(Path.GetFullPath(path)) != null; }
        catch (ArgumentException) { return false; } catch (NotSupportedException) { return false; } catch (IOException) { return false; }
    }
}
