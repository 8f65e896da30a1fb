/*
 * Watches internal, trusted volumes for changes to files with watched extensions and checks them
 * in batches. Watcher callbacks add paths to the pending set under gate. Run loops every 700 ms:
 * every 5 s it refreshes the watchers and writes a heartbeat, and at most every 15 s, when not
 * paused, it hands up to 256 queued paths to Check on a background task. Check applies the
 * heuristic rules to each file, then runs one ClamAV pass over a list file, and writes findings to
 * the alerts log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

sealed class MonitorLoop {
    static readonly string log = Path.Combine(App.Data, "servizio.log"), alerts = Path.Combine(App.Data, "realtime-alerts.log");
    /// <summary>
    /// pending ignores case, so repeated events for the same file collapse into one entry.
    /// </summary>
    readonly object gate = new object(); readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase); readonly Dictionary<string, FileSystemWatcher> watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last queue-full log entry, which limits that message to one every 5 minutes.
    /// </summary>
    DateTime overflow;

    /// <summary>
    /// Runs on watcher threads, so it takes gate. Files under the application's own folders, and
    /// any event while paused, are ignored.
    /// </summary>
    void Changed(object sender, FileSystemEventArgs e) {
        string fullPath = e.FullPath;
        if (Scanning.Watched.Contains(Path.GetExtension(fullPath)) && !fullPath.StartsWith(App.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !fullPath.StartsWith(App.Shared + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !App.Paused()) lock (gate) {
            // Above 2500 queued paths, new events are dropped, not queued.
            if (pending.Count < 2500) pending.Add(fullPath);
            else if (DateTime.UtcNow - overflow > TimeSpan.FromMinutes(5)) { overflow = DateTime.UtcNow; App.Log(log, "Coda monitor piena. Verificare con scansione manuale."); }
        }
    }
    void Drives() {
        // Only internal volumes whose identity is trusted get a watcher. Watchers for roots that
        // are no longer listed are disposed before new ones are added.
        var volumes = StorageVolumes.Snapshot(); StorageVolumes.ObserveForMonitor(volumes);
        var roots = new HashSet<string>(volumes.Where(d => d.Internal && StorageVolumes.Trusted(d.Id)).Select(d => d.Path), StringComparer.OrdinalIgnoreCase);
        foreach (string old in watchers.Keys.Where(k => !roots.Contains(k)).ToArray()) { watchers[old].Dispose(); watchers.Remove(old); }
        foreach (string root in roots) {
            try {
                if (!watchers.ContainsKey(root)) { var watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true, InternalBufferSize = 65536, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                    // If enabling events fails, the watcher is disposed before rethrowing, and the
                    // per-root catch lets the other roots still get watchers. Watcher errors are
                    // only logged.
                    watcher.Created += Changed; watcher.Changed += Changed; watcher.Renamed += Changed; watcher.Error += delegate (object s, ErrorEventArgs e) { App.Log(log, "Monitor volume · " + e.GetException().Message); }; try { watcher.EnableRaisingEvents = true; } catch { watcher.Dispose(); throw; } watchers.Add(root, watcher); }
            } catch (Exception ex) { App.Log(log, "Monitor volume · " + ex.Message); }
        }
    }
    void Check(string[] paths) {
        try {
            var driverHashes = RootkitCatalog.Load(); var valid = new List<string>();
            foreach (string path in paths) {
                if (App.Paused()) return;
                try {
                    string current = StorageVolumes.MonitorPath(path);
                    // Paths that no longer map, no longer exist or are reparse points are skipped.
                    if (current == null || !File.Exists(current) || (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) continue;
                    valid.Add(current);
                    // With null hashes, only the name and content rules and the driver hash list
                    // apply here.
                    string reason = Scanning.Inspect(current, null, driverHashes);
                    if (reason != "") App.Log(alerts, "Da verificare · " + current + " · " + reason);
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            if (valid.Count == 0 || !Engine.Ready || App.Paused()) return;
            // The valid paths are written one per line to a list file, which Engine.Scan receives
            // in place of a single path.
            string temporary = Path.Combine(App.Data, "verifica-in-corso.txt"); App.Save(temporary, string.Join(Environment.NewLine, valid));
            string found; int code;
            try { code = Engine.Scan(temporary, true, App.Paused, out found, false, null, false); }
            catch (IOException) {
                // An IOException puts the batch back in the queue, still within the 2500 cap, so a
                // later batch retries it.
                lock (gate) foreach (string path in valid) if (pending.Count < 2500) pending.Add(path);
                return;
            }
            // Only output lines ending in " FOUND" become alerts.
            foreach (string line in found.Split('\n')) if (line.TrimEnd().EndsWith(" FOUND", StringComparison.Ordinal)) App.Log(alerts, "ClamAV · " + line.TrimEnd());
            // 0 and 1 are the normal results; any higher exit code is logged as an incomplete
            // check.
            if (code > 1) App.Log(log, "Analisi firme incompleta · " + code);
        } catch (OperationCanceledException) { } catch (Exception ex) { App.Log(log, ex.Message); }
    }

    internal void Run() {
        string heartbeat = Path.Combine(App.Data, "monitor-heartbeat-SERVER.json");
        try {
            // Every schedule starts at now, so the first pass refreshes the volumes, beats and may
            // batch at once.
            DateTime nextDrives = DateTime.UtcNow, nextBeat = DateTime.UtcNow, nextBatch = DateTime.UtcNow; Task batch = null;
            while (true) {
                DateTime now = DateTime.UtcNow; if (now >= nextDrives) { try { Drives(); } catch (Exception ex) { App.Log(log, "Inventario volumi · " + ex.Message); } nextDrives = now.AddSeconds(5); }
                bool paused = App.Paused();
                if (now >= nextBeat) { App.Save(heartbeat, App.Json().Serialize(new { utc = now.ToString("o"), ruolo = "SERVER", version = "0.10.5", pid = Process.GetCurrentProcess().Id, pausa = paused, watchers = watchers.Count })); nextBeat = now.AddSeconds(5); }
                // A new batch starts only after the previous task has completed, so at most one
                // Check runs at a time. Pausing empties the queue, so changes seen while paused
                // are never checked.
                lock (gate) {
                    if (paused) pending.Clear();
                    else if (pending.Count > 0 && now >= nextBatch && (batch == null || batch.IsCompleted)) { var group = pending.Take(256).ToArray(); pending.ExceptWith(group); nextBatch = now.AddSeconds(15); batch = Task.Run(delegate { Check(group); }); }
                }
                // The 700 ms tick bounds how quickly pause, schedules and new paths are noticed.
                Thread.Sleep(700);
            }
        } finally { foreach (FileSystemWatcher watcher in watchers.Values) watcher.Dispose(); }
    }
}
