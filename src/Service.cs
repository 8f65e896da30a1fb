using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

static partial class App {
    /// <summary>
    /// Sends one command line to the service's pipe and returns its one-line reply. timeoutMs
    /// covers connecting and the reply together.
    /// </summary>
    internal static string Command(string command, int timeoutMs) {
        var clock = Stopwatch.StartNew();
        using (var pipe = new NamedPipeClientStream(".", SecurityService.Pipe, PipeDirection.InOut)) {
            pipe.Connect(timeoutMs);
            var talk = Task.Run(delegate {
                var writer = new StreamWriter(pipe, Utf); writer.WriteLine(command); writer.Flush();
                return new StreamReader(pipe, Utf).ReadLine();
            });
            if (!talk.Wait(Math.Max(0, timeoutMs - (int)clock.ElapsedMilliseconds))) throw new System.TimeoutException("Il servizio non ha risposto in tempo.");
            return talk.Result ?? throw new IOException("Il servizio ha chiuso la connessione senza risposta.");
        }
    }
}

/// <summary>
/// The Windows service: answers App.Command, keeps the monitor running, updates signatures at start
/// and every 6 hours, starts the daily jobs and watches the protected folder.
/// </summary>
sealed class SecurityService : ServiceBase {
    internal const string Pipe = Provision.Name;
    static readonly string log = Path.Combine(App.Data, "servizio.log"), pause = Path.Combine(App.Data, "pausa.txt"), updateState = Path.Combine(App.Data, "aggiornamento.txt"), maintenanceMarker = Path.Combine(App.Data, "giorno-punto-ripristino.txt");
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    readonly Dictionary<string, string> failures = new Dictionary<string, string>();
    int updating; bool? signatures;
    Process monitor, scan; FolderWatch watch; string watchFailed;

    public SecurityService() {
        ServiceName = Provision.Name; CanStop = true; CanShutdown = true;
        // A pending wait for a connection cannot be cancelled, so stopping wakes it with one.
        stop.Token.Register(delegate { try { using (var wake = new NamedPipeClientStream(".", Pipe)) wake.Connect(500); } catch (Exception) { } });
    }

    protected override void OnStart(string[] args) {
        FolderProtection.Record("Servizio avviato.", 2110, EventLogEntryType.Information);
        new Thread(Listen) { IsBackground = true }.Start();
        new Thread(Work) { IsBackground = true }.Start();
    }
    protected override void OnStop() {
        stop.Cancel();
        try { if (monitor != null && !monitor.HasExited) monitor.Kill(); } catch (Exception ex) { App.Log(log, "Arresto monitor · " + ex.Message); }
        FolderProtection.Record("Servizio arrestato.", 2110, EventLogEntryType.Warning);
    }
    protected override void OnShutdown() { OnStop(); }
    protected override void Dispose(bool disposing) { if (disposing) { stop.Cancel(); watch?.Dispose(); } base.Dispose(disposing); }

    /// <summary>
    /// Serves the pipe until the service stops, each connection on its own task so a silent client
    /// does not hold up the others.
    /// </summary>
    internal void Listen() {
        while (!stop.IsCancellationRequested) {
            NamedPipeServerStream server = null;
            try {
                PipeSecurity security = null;
                // On Windows the window runs as a normal user, while the service pipe would grant
                // others read access only.
                if (StorageVolumes.IsWindows) {
                    security = new PipeSecurity();
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                }
                server = new NamedPipeServerStream(Pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
                server.WaitForConnection();
                if (stop.IsCancellationRequested) break;
                var connection = server; server = null;
                Task.Run(delegate {
                    using (connection) try {
                        string reply = Answer(new StreamReader(connection, App.Utf).ReadLine() ?? "");
                        var writer = new StreamWriter(connection, App.Utf); writer.WriteLine(reply); writer.Flush();
                        if (StorageVolumes.IsWindows) connection.WaitForPipeDrain();
                    } catch (Exception ex) { App.Log(log, "Comando servizio · " + ex.Message); }
                });
            } catch (Exception ex) { App.Log(log, "Canale comandi · " + ex.Message); stop.Token.WaitHandle.WaitOne(1000); } finally { server?.Dispose(); }
        }
    }

    internal string Answer(string command) {
        int minutes = 0;
        bool timed = command.StartsWith("pause:") && int.TryParse(command.Substring(6), out minutes) && minutes >= 1 && minutes <= 10080;
        if (command == "pause:manual" || command == "pause:boot" || timed) {
            string value = command == "pause:manual" ? "manual" : command == "pause:boot" ? "boot:" + App.Boot() : DateTimeOffset.Now.AddMinutes(minutes).ToString("o");
            App.Save(pause, value);
            string reply = value == "manual" ? "Protezione in pausa fino a riattivazione manuale." : value.StartsWith("boot:") ? "Protezione in pausa fino al riavvio." : "Protezione in pausa fino al " + DateTimeOffset.Parse(value).ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ".";
            FolderProtection.Record(reply, 2110, EventLogEntryType.Warning);
            return reply;
        }
        if (command.StartsWith("pause:")) return "Durata della pausa non valida.";
        if (command == "resume") {
            if (File.Exists(pause)) File.Delete(pause);
            FolderProtection.Record("Protezione riattivata.", 2110, EventLogEntryType.Information);
            return "Protezione riattivata.";
        }
        if (command == "update") return StartUpdate() ? "Controllo aggiornamenti avviato." : "Aggiornamento già in corso.";
        return "Comando non riconosciuto.";
    }

    /// <summary>
    /// Runs --update as a child unless one runs. aggiornamento.txt is emptied before the reply, so
    /// the window never reads an earlier outcome, and then holds OK or ERRORE.
    /// </summary>
    bool StartUpdate() {
        if (Interlocked.Exchange(ref updating, 1) == 1) return false;
        try { App.Save(updateState, ""); } catch (Exception) { Volatile.Write(ref updating, 0); throw; }
        Task.Run(new Action(Update));
        return true;
    }
    void Update() {
        bool ok = false;
        try {
            using (var child = Child("--update")) {
                // A hung download is ended after an hour so later updates are not blocked.
                if (!child.WaitForExit(3600000)) child.Kill();
                ok = child.HasExited && child.ExitCode == 0;
            }
        } catch (Exception ex) { App.Log(log, "Aggiornamento firme · " + ex.Message); }
        try {
            App.Save(updateState, ok ? "OK" : "ERRORE");
            if (signatures != ok) { signatures = ok; FolderProtection.Record(ok ? "Firme aggiornate." : "Aggiornamento delle firme non riuscito · vedi ultimo-aggiornamento.txt.", 2110, ok ? EventLogEntryType.Information : EventLogEntryType.Warning); }
        } catch (Exception ex) { App.Log(log, "Aggiornamento firme · " + ex.Message); }
        finally { Volatile.Write(ref updating, 0); }
    }

    /// <summary>
    /// Mono starts a managed .exe with the running runtime by itself, so the exe is started
    /// directly on every platform.
    /// </summary>
    static Process Child(string argument) { return Process.Start(new ProcessStartInfo(App.Exe, argument) { UseShellExecute = false, CreateNoWindow = true }); }

    void Work() {
        DateTime nextUpdate = DateTime.UtcNow, nextMinute = DateTime.UtcNow, nextScan = DateTime.UtcNow, monitorStart = DateTime.MinValue;
        while (!stop.IsCancellationRequested) {
            DateTime now = DateTime.UtcNow;
            // A monitor that keeps failing is started again at most once a minute.
            Step("Avvio monitor", delegate {
                if (monitor != null && monitor.HasExited) { App.Log(log, "Monitor terminato · codice " + monitor.ExitCode); monitor.Dispose(); monitor = null; }
                if (monitor == null && now - monitorStart >= TimeSpan.FromMinutes(1)) { monitorStart = now; monitor = Child("--monitor"); }
            });
            Step("Sorveglianza cartella", Watch);
            if (now >= nextUpdate) { nextUpdate = now.AddHours(6); Step("Aggiornamento firme", delegate { StartUpdate(); }); }
            if (now >= nextMinute) {
                nextMinute = now.AddMinutes(1);
                // A failed scheduled scan is retried after an hour.
                Step("Scansione pianificata", delegate {
                    if (scan != null && scan.HasExited) { if (scan.ExitCode != 0) nextScan = now.AddHours(1); scan.Dispose(); scan = null; }
                    if (scan == null && now >= nextScan && ServerScanning.Due()) scan = Child("--scheduled-scan");
                });
                // The maintenance run decides itself whether a restore point was asked for.
                Step("Manutenzione cartella", delegate {
                    if (FolderProtection.Folder != "" && FolderProtection.Due(maintenanceMarker, DateTime.Now)) { FolderProtection.Mark(maintenanceMarker, DateTime.Now); Child("--folder-maintenance").Dispose(); }
                });
                Step("Avvisi al tecnico", TechnicianAlerts.Deliver);
            }
            stop.Token.WaitHandle.WaitOne(5000);
        }
        watch?.Dispose();
    }

    /// <summary>
    /// A step that fails the same way again is not logged again, so a lasting fault leaves one line.
    /// </summary>
    void Step(string name, Action action) {
        string last;
        try { action(); failures.Remove(name); }
        catch (Exception ex) { if (!failures.TryGetValue(name, out last) || last != ex.Message) App.Log(log, name + " · " + ex.Message); failures[name] = ex.Message; }
    }

    /// <summary>
    /// Follows the configured folder. A watch that breaks, loses its folder or cannot start is
    /// recorded as 2103 once and tried again on the next round.
    /// </summary>
    void Watch() {
        string folder = FolderProtection.Folder;
        if (watch != null && (watch.Broken || watch.Folder != folder || !Directory.Exists(folder))) { if (watch.Broken) watchFailed = folder; watch.Dispose(); watch = null; }
        if (watch != null || folder == "") { if (folder == "") watchFailed = null; return; }
        try {
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("cartella non raggiungibile.");
            watch = new FolderWatch(folder); watchFailed = null;
        }
        catch (Exception ex) {
            if (watchFailed != folder) FolderProtection.Record("Sorveglianza cartella interrotta · " + folder + " · " + ex.Message, 2103, EventLogEntryType.Warning);
            watchFailed = folder;
        }
    }
}

/// <summary>
/// Watches one folder and records 30 renames (2101) or 100 changed files (2105) within a minute,
/// then at most one record of each kind per minute while it goes on.
/// </summary>
sealed class FolderWatch : IDisposable {
    internal const int Renames = 30, Changes = 100;
    static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    internal readonly string Folder; internal volatile bool Broken;
    readonly FileSystemWatcher watcher;
    readonly Queue<DateTime> renamed = new Queue<DateTime>();
    readonly Dictionary<string, DateTime> changed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    DateTime renameAlert = DateTime.MinValue, changeAlert = DateTime.MinValue;

    internal FolderWatch(string folder) {
        Folder = folder;
        watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true, InternalBufferSize = 65536, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
        watcher.Renamed += delegate { Renamed(DateTime.UtcNow); };
        FileSystemEventHandler change = delegate (object s, FileSystemEventArgs e) { Changed(e.FullPath, DateTime.UtcNow); };
        watcher.Created += change; watcher.Changed += change; watcher.Deleted += change;
        watcher.Error += delegate (object s, ErrorEventArgs e) { Broken = true; FolderProtection.Record("Sorveglianza cartella interrotta · " + Folder + " · " + e.GetException().Message, 2103, EventLogEntryType.Warning); };
        try { watcher.EnableRaisingEvents = true; } catch { watcher.Dispose(); throw; }
    }

    internal void Renamed(DateTime now) {
        lock (renamed) {
            renamed.Enqueue(now);
            while (now - renamed.Peek() >= Window) renamed.Dequeue();
            if (renamed.Count < Renames || now - renameAlert < Window) return;
            renameAlert = now;
        }
        FolderProtection.Record("Rinomine anomale · almeno " + Renames + " file rinominati in un minuto in " + Folder, 2101, EventLogEntryType.Warning);
    }

    void Changed(string path, DateTime now) {
        lock (changed) {
            changed[path] = now;
            if (changed.Count < Changes) return;
            foreach (var old in new List<string>(changed.Keys)) if (now - changed[old] >= Window) changed.Remove(old);
            if (changed.Count < Changes || now - changeAlert < Window) return;
            changeAlert = now;
        }
        FolderProtection.Record("Modifiche massive · almeno " + Changes + " file modificati in un minuto in " + Folder, 2105, EventLogEntryType.Warning);
    }

    public void Dispose() { watcher.Dispose(); }
}

static class FolderProtection {
    static readonly string Settings = Path.Combine(App.Data, "cartella-protetta.json");
    internal static readonly string Report = Path.Combine(App.Data, "rapporto-scansione-cartella.txt"), SnapshotReport = Path.Combine(App.Data, "ultimo-punto-ripristino.txt");

    internal static string Folder { get { return App.Str(App.Load(Settings), "folder"); } }

    /// <summary>
    /// Administrator only. An empty folder turns the protection off; restore points are kept only
    /// with a folder.
    /// </summary>
    internal static void Configure(string folder, bool snapshots) {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Servono i privilegi di amministratore.");
        folder = folder.Trim();
        if (folder != "") {
            if (!Path.IsPathRooted(folder) || !Directory.Exists(folder)) throw new DirectoryNotFoundException("Cartella non trovata: " + folder);
            folder = Path.GetFullPath(folder);
        }
        App.Save(Settings, App.Json().Serialize(new { folder, snapshots = folder != "" && snapshots }));
    }

    /// <summary>
    /// Creates a volume shadow copy of the folder's volume through WMI, when restore points were
    /// asked for.
    /// </summary>
    internal static void Maintenance() {
        var settings = App.Load(Settings); string folder = App.Str(settings, "folder");
        if (folder == "" || App.Str(settings, "snapshots") != "True") return;
        string volume = Path.GetPathRoot(folder);
        try {
            using (var shadow = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null))
            using (var input = shadow.GetMethodParameters("Create")) {
                input["Volume"] = volume; input["Context"] = "ClientAccessible";
                using (var output = shadow.InvokeMethod("Create", input, null)) {
                    uint code = Convert.ToUInt32(output["ReturnValue"]);
                    if (code != 0) throw new IOException("Win32_ShadowCopy.Create ha restituito " + code + ".");
                    App.Save(SnapshotReport, DateTime.Now.ToString("g") + " · copia shadow del volume " + volume + " · " + output["ShadowID"] + Environment.NewLine + "Recupero da Proprietà → Versioni precedenti di " + folder);
                }
            }
        } catch (Exception ex) { throw new IOException("Punto di ripristino non creato per il volume " + volume + " · " + ex.Message, ex); }
    }

    /// <summary>
    /// The marker holds the local day of the last run.
    /// </summary>
    internal static bool Due(string marker, DateTime now) { return App.Read(marker, "").Trim() != now.ToString("yyyy-MM-dd"); }
    internal static void Mark(string marker, DateTime now) { App.Save(marker, now.ToString("yyyy-MM-dd")); }

    /// <summary>
    /// The log line is written first, so it stays even when the event log refuses the entry.
    /// </summary>
    internal static void Record(string message, int id, EventLogEntryType type) {
        App.Log(Path.Combine(App.Data, "protezione-cartella.log"), id + " · " + (type == EventLogEntryType.Error ? "Errore" : type == EventLogEntryType.Warning ? "Avviso" : "Informazione") + " · " + message);
        try {
            if (!EventLog.SourceExists(App.Name)) EventLog.CreateEventSource(App.Name, "Application");
            EventLog.WriteEntry(App.Name, message, type, id);
        } catch (Exception ex) { App.Log(Path.Combine(App.Data, "servizio.log"), "Registro eventi · " + ex.Message); }
    }
}
