/*
 * Finds files and checks them in two phases: ClamAV signatures first, then local heuristic rules
 * on names, script contents and SHA-256 hashes. Manual walks a path. MountedVolume first waits for
 * a volume to show its expected identity, then uses either quick selection or Manual. Both end in
 * ScanContents, which drives ScanProgress through the phases and builds the text report. The
 * cancel delegates built here poll App.Paused at most every 250 ms, and a cancel throws
 * OperationCanceledException instead of returning a partial report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class Scanning {
    /// <summary>
    /// Extensions whose changes the monitor queues and which can be hashed against the extra
    /// definitions.
    /// </summary>
    internal static readonly HashSet<string> Watched = new HashSet<string>(
        (".exe .dll .com .msi .scr .ps1 .bat .cmd .js .jse .vbs .vbe .hta .lnk .pif " +
        ".pdf .doc .docx .docm .xls .xlsx .xlsm .ppt .pptx .pptm .rtf .zip .7z .rar .iso .eml .jar " +
        ".sys .drv .efi .dat .bin").Split(' '), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Extensions whose text Inspect reads for content rules.
    /// </summary>
    static readonly HashSet<string> Scripts = new HashSet<string>(".ps1 .bat .cmd .js .vbs .hta".Split(' '), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks depth-first with an explicit stack, lazily, so cancel is checked between items. Paths
    /// whose attributes or listing fail go to unread. Reparse points are not followed, except the
    /// root itself when allowMountRoot is set.
    /// </summary>
    internal static IEnumerable<string> Walk(string root, Action<string> unread, Func<bool> cancel, string skip = null, bool allowMountRoot = false) {
        var stack = new Stack<string>(); stack.Push(root);
        while (stack.Count > 0) {
            if (cancel()) throw new OperationCanceledException();
            string item = stack.Pop();
            if (skip != null && string.Equals(item, skip, StringComparison.OrdinalIgnoreCase)) continue;
            FileAttributes attributes;
            try { attributes = File.GetAttributes(item); } catch (IOException) { unread(item); continue; } catch (UnauthorizedAccessException) { unread(item); continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0 && !(allowMountRoot && item == root)) continue;
            if ((attributes & FileAttributes.Directory) == 0) yield return item; else try { foreach (string child in Directory.GetFileSystemEntries(item)) stack.Push(child); } catch (IOException) { unread(item); } catch (UnauthorizedAccessException) { unread(item); }
        }
    }
    /// <summary>
    /// Case-insensitive, culture-invariant regex test.
    /// </summary>
    static bool Match(string s, string pattern) { return Regex.IsMatch(s, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
    /// <summary>
    /// Returns the matching reasons joined by " · ", or "" when none match. IO errors propagate to
    /// the caller.
    /// </summary>
    internal static string Inspect(string path, HashSet<string> hashes, HashSet<string> driverHashes = null) {
        string extension = Path.GetExtension(path); var reasons = new List<string>();
        // "report.pdf.exe" matches; "report.exe" does not.
        if (Match(Path.GetFileName(path), @"\.(pdf|jpg|jpeg|png|docx|xlsx|txt)\.(exe|scr|js|vbs|cmd|bat)$")) reasons.Add("Doppia estensione sospetta");
        if (Match(path, "startup|esecuzione automatica") && (Scripts.Contains(extension) || Match(extension, "^\\.(exe|scr)$"))) reasons.Add("Esecuzione automatica");
        // Script files under 2 MiB are read whole. Each content rule needs both of its keyword
        // groups in the text.
        if (Scripts.Contains(extension) && new FileInfo(path).Length < 2 * 1024 * 1024) {
            string content = File.ReadAllText(path);
            if (Match(content, "frombase64string|encodedcommand") && Match(content, "powershell|iex|invoke-expression")) reasons.Add("Possibile offuscamento di script");
            if (Match(content, "downloadstring|invoke-webrequest") && Match(content, "iex|invoke-expression")) reasons.Add("Download ed esecuzione dinamica");
            if (Match(content, "vssadmin\\s+delete\\s+shadows|wbadmin\\s+delete\\s+catalog|bcdedit\\s+/set\\s+.*recoveryenabled\\s+no")) reasons.Add("Possibile modifica distruttiva dei backup");
        }
        // A file is hashed only if it is a driver candidate with a catalog, or a watched file when
        // the extra hash set is non-empty, so most files are never hashed.
        bool knownDriver = driverHashes != null && RootkitCatalog.Candidate(extension);
        if (knownDriver || (hashes != null && hashes.Count > 0 && Watched.Contains(extension))) {
            string hash = App.Hash(path);
            if (knownDriver && driverHashes.Contains(hash)) reasons.Add("Driver malevolo noto · LOLDrivers · SHA-256 " + hash);
            if (hashes != null && hashes.Contains(hash)) reasons.Add("Hash presente nelle definizioni aggiuntive");
        }
        return string.Join(" · ", reasons);
    }
    /// <summary>
    /// Reads the "hashes" entries from definitions.json under root. A missing key yields an empty
    /// set.
    /// </summary>
    internal static HashSet<string> Hashes(string root) {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase); object value;
        if (App.Load(Path.Combine(root, "definitions.json")).TryGetValue("hashes", out value)) foreach (object item in App.Items(value)) result.Add(Convert.ToString(item));
        return result;
    }
    /// <summary>
    /// Polls every 150 ms for up to 5 s until the volume shows the expected identity and its root
    /// exists. A different, non-empty identity throws at once.
    /// </summary>
    internal static string MountedVolume(DataDevice target, System.Threading.CancellationToken token, ScanProgress progress, bool quick = false) {
        string root = target.Path; var clock = System.Diagnostics.Stopwatch.StartNew();
        progress.Preparing("Attesa disponibilità di " + root);
        while (true) {
            token.ThrowIfCancellationRequested();
            if (target.Removed || App.Paused()) throw new OperationCanceledException();
            string id = StorageVolumes.Identity(root);
            if (id.Length > 0 && !string.Equals(id, target.Id, StringComparison.OrdinalIgnoreCase))
                throw new IOException("L’unità " + root + " ora appartiene a un’altra periferica.");
            if (id.Length > 0 && Directory.Exists(root)) break;
            if (clock.ElapsedMilliseconds >= 5000) throw new IOException("Impossibile accedere all’unità " + root + ". Verifica che sia collegata e sbloccata.");
            token.WaitHandle.WaitOne(150);
        }
        clock.Restart(); bool stopped = false;
        // Re-reads the volume identity at most every 200 ms. Once a mismatch is seen, stopped
        // stays true.
        Func<bool> stop = delegate { if (token.IsCancellationRequested || target.Removed || stopped) return true; if (clock.ElapsedMilliseconds >= 200) { stopped = !string.Equals(StorageVolumes.Identity(root), target.Id, StringComparison.OrdinalIgnoreCase); clock.Restart(); } return stopped; };
        string source = "Periferica · " + target.Label; string output;
        if (quick) {
            progress.Preparing("Selezione dei file per la scansione rapida");
            var pauseClock = System.Diagnostics.Stopwatch.StartNew();
            Func<bool> cancelQuick = delegate { if (stop()) return true; if (pauseClock.ElapsedMilliseconds < 250) return false; pauseClock.Restart(); return App.Paused(); };
            int errors;
            List<string> files = QuickMedia.Select<FileSystemInfo>(new DirectoryInfo(root), dir => ((DirectoryInfo)dir).EnumerateFileSystemInfos(), item => item is DirectoryInfo,
                item => item.Name, item => ((FileInfo)item).Length,
                item => (item.Attributes & FileAttributes.ReparsePoint) != 0, cancelQuick, out errors)
                    .Select(f => f.FullName).ToList();
            output = QuickFiles(files, errors, cancelQuick, progress, source);
        } else output = Manual(root, stop, progress, source, true);
        // If the volume was removed or changed during the scan, the report is discarded as
        // cancelled.
        if (target.Removed || !string.Equals(StorageVolumes.Identity(root), target.Id, StringComparison.OrdinalIgnoreCase)) throw new OperationCanceledException();
        return output;
    }
    /// <summary>
    /// Keeps at most 100000 paths for the heuristic phase. Past that limit, the walk goes on only
    /// when signatures are ready, because ClamAV scans the path itself and progress still needs the
    /// full count.
    /// </summary>
    internal static string Manual(string path, Func<bool> stop, ScanProgress progress, string source = null, bool allowMountRoot = false) {
        var signatures = Engine.Ready; var files = new List<string>(); long total = 0; int errors = 0; bool partial = false;
        var pauseClock = System.Diagnostics.Stopwatch.StartNew(); bool paused = App.Paused();
        // The pause state is cached and refreshed every 250 ms; stop is checked on every call.
        Func<bool> cancel = delegate { if (pauseClock.ElapsedMilliseconds >= 250) { paused = App.Paused(); pauseClock.Restart(); } return stop() || paused; };
        if (cancel()) throw new OperationCanceledException();
        if (!Directory.Exists(path) && !File.Exists(path)) throw new IOException("Percorso inesistente.");
        foreach (string item in Walk(path, delegate(string x) {errors++;}, cancel, null, allowMountRoot)) {
            total++; progress.Found(); if (files.Count < 100000) files.Add(item); else { partial = true; if (!signatures) break; }
        }
        return ScanContents(path, files, total, errors, partial, signatures, cancel, progress, source, false);
    }
    internal static string QuickFiles(List<string> files, int errors, Func<bool> cancel, ScanProgress progress, string source) {
        if (cancel()) throw new OperationCanceledException();
        // Counts each selected file as found, so the progress view shows the inventory.
        foreach (string ignored in files) progress.Found();
        string scope = "Controllo mirato della radice e dei primi due livelli di cartelle. Priorità ad avvio automatico, script, collegamenti ed eseguibili. "
            + "Archivi e file oltre 16 MiB sono riservati all’approfondita.\r\n"
            + "File selezionati: " + files.Count + ".\r\n";
        if (files.Count == 0) {
            // A zero-file phase lets Read show a percentage even though nothing runs.
            progress.Begin("Nessun file selezionato", 0);
            if (errors > 0) progress.Warn();
            return scope + "Nessun file selezionato per il controllo rapido. Accessi non riusciti: " + errors;
        }
        return scope + ScanContents(null, files, files.Count, errors, false, Engine.Ready, cancel, progress, source, true);
    }
    /// <summary>
    /// Phase 1 runs ClamAV over path, or over the explicit list when quick. Phase 2 applies Inspect
    /// to localFiles. fileCount can exceed localFiles.Count when limited. Passing localFiles.Count
    /// as the following phase lets one percentage cover both phases.
    /// </summary>
    static string ScanContents(string path, List<string> localFiles, long fileCount, int errors, bool limited, bool signatures, Func<bool> cancel, ScanProgress progress, string source, bool quick) {
        bool malware = false;
        var result = new StringBuilder(); result.AppendLine("FIRME UFFICIALI CLAMAV");
        if (cancel()) throw new OperationCanceledException();
        if (signatures) {
            progress.Begin("Firme ClamAV · fase 1 di 2", fileCount, localFiles.Count);
            try {
                string detail;
                int exit = quick ? Engine.ScanQuick(localFiles, cancel, out detail, progress) : Engine.Scan(path, false, cancel, out detail, false, progress, false);
                // Exit codes other than 0 (nothing found) and 1 (threats found) count as warnings.
                if (exit != 0 && exit != 1) progress.Warn();
                malware = exit == 1; result.AppendLine(exit == 1 ? "Minacce rilevate" : exit == 0 ? "Nessun rilevamento nei file analizzati" : "Scansione ClamAV incompleta"); result.AppendLine(detail);
            } catch (IOException exception) { progress.Warn(); result.AppendLine("Scansione ClamAV incompleta · " + exception.Message); }
            // Flags a mismatch between the files inventoried and the individual results ClamAV
            // reported.
            string coverage = progress.Coverage(fileCount); if (coverage.Length > 0) result.AppendLine(coverage);
        } else result.AppendLine("Firme ufficiali ClamAV da scaricare. Avvia Aggiorna firme.");
        result.AppendLine("\r\nANALISI EURISTICA RENVERIO");
        var hashes = Hashes(App.Profile); var driverHashes = RootkitCatalog.Load(); int analysed = 0, heuristics = 0;
        progress.Begin(signatures ? "Analisi euristica · fase 2 di 2" : "Analisi euristica", localFiles.Count);
        foreach (string file in localFiles) {
            if (cancel()) throw new OperationCanceledException();
            analysed++;
            // The report lists at most 300 hits, but heuristics counts all of them.
            try { string reason = Inspect(file, hashes, driverHashes); if (reason.Length > 0) { heuristics++; if (heuristics <= 300) result.AppendLine(file + " · " + reason); } }
            catch (IOException) { errors++; } catch (UnauthorizedAccessException) { errors++; }
            progress.Advance();
        }
        if (cancel()) throw new OperationCanceledException();
        if (limited) result.AppendLine("Limite raggiunto: analisi euristica parziale.");
        // Errors, a path limit or missing signatures all turn the final outcome into a warning.
        if (errors > 0 || limited || !signatures) progress.Warn(); result.AppendLine("File analizzati: " + analysed + " · Indicatori: " + heuristics + " · Accessi non riusciti: " + errors);
        // Any finding adds one summary line, with the source, to the profile's detection log.
        if (malware || heuristics > 0) App.Log(Path.Combine(App.Profile, "rilevamenti-locali.log"), (source ?? "Scansione manuale · " + path) + " · riscontri da verificare");
        return result.ToString();
    }
}
