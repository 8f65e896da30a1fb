using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// ClamAV reads EML and MBOX files and their attachments itself, so mail goes through the same
/// scan as any other file. A report that did not cover everything ends with "Analisi incompleta"
/// or carries "Copertura da verificare": the inbox readers remember what they checked only when
/// neither appears.
/// </summary>
static class MailScan {
    internal static string Files(string[] files, CancellationToken token, ScanProgress progress, string source) {
        var present = new List<string>(); int missing = 0;
        foreach (string file in files) if (File.Exists(file)) present.Add(file); else missing++;
        if (present.Count == 0) {
            progress.Begin("Nessun file accessibile", 0); progress.Warn();
            return "Nessun file accessibile. Accessi non riusciti: " + missing + "\r\nAnalisi incompleta.";
        }
        string report = Scanning.QuickFiles(present, missing, delegate { return token.IsCancellationRequested; }, progress, source);
        // The quick scan's opening lines describe a volume selection, which does not apply here:
        // the report starts at its ClamAV section.
        return Incomplete(report.Substring(report.IndexOf("FIRME UFFICIALI CLAMAV", StringComparison.Ordinal)));
    }
    internal static string Folder(string dir, CancellationToken token, ScanProgress progress) {
        return Incomplete(Scanning.Manual(dir, delegate { return token.IsCancellationRequested; }, progress, "Cartella di posta", false));
    }
    internal static string Outlook(CancellationToken token, ScanProgress progress) { return OutlookInbox.Scan(token, progress, null); }
    /// <summary>
    /// Signatures not run or not finished, a truncated list and unread files all leave messages
    /// unchecked.
    /// </summary>
    static string Incomplete(string report) {
        bool shortfall = report.Contains("Scansione ClamAV incompleta") || report.Contains("da scaricare") || report.Contains("Limite raggiunto") || Regex.IsMatch(report, @"Accessi non riusciti: [1-9]");
        return shortfall ? report.TrimEnd() + "\r\nAnalisi incompleta." : report;
    }
}

/// <summary>
/// Automatic checks while the window runs, shown or hidden: new files saved in Downloads every few
/// seconds, the Outlook classic and Thunderbird inboxes every few minutes, on one background
/// thread. A file is checked once its size and date stayed the same for one round, so a download
/// still being written waits.
/// </summary>
sealed class MailGuard : IDisposable {
    internal static readonly string ResultPath = Path.Combine(App.Profile, "ultimo-controllo-email.txt"), LogPath = Path.Combine(App.Profile, "registro-email.log");
    static readonly string AlertPath = Path.Combine(App.Profile, "ultimo-avviso-email.txt");
    static readonly TimeSpan DownloadRound = TimeSpan.FromSeconds(3), InboxRound = TimeSpan.FromMinutes(2);
    readonly Action<string, string> alert;
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    readonly object gate = new object();
    readonly OutlookInbox.Cache outlook = new OutlookInbox.Cache();
    readonly ThunderbirdInbox thunderbird = new ThunderbirdInbox();
    readonly Dictionary<string, string> notices = new Dictionary<string, string>();
    Dictionary<string, ThunderbirdInbox.Stamp> known, waiting = new Dictionary<string, ThunderbirdInbox.Stamp>(StringComparer.OrdinalIgnoreCase);
    Thread worker; bool draining, busy; string state = "Protezione email non avviata.", checking; ScanProgress current;

    internal MailGuard(Action<string, string> alert) { this.alert = alert; }

    internal string Status {
        get {
            lock (gate) return current != null ? "Controllo in corso · " + checking + " · " + current.Read().Head : draining ? "Aggiornamento in attesa · controlli della posta sospesi." : state;
        }
    }

    internal void Start() {
        lock (gate) {
            if (worker != null) return;
            state = "Protezione email attiva · avvio dei controlli.";
            worker = new Thread(Run) { IsBackground = true, Name = "Protezione email" }; worker.Start();
        }
    }

    /// <summary>
    /// While the update gate is up no inbox check starts; downloads already seen still finish.
    /// True when nothing is being checked and no new download is waiting.
    /// </summary>
    internal bool Drain(bool updateGate) { lock (gate) { draining = updateGate; return !busy && waiting.Count == 0; } }

    public void Dispose() { stop.Cancel(); Thread running; lock (gate) running = worker; if (running != null) running.Join(3000); }

    void Run() {
        string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        string thunderbirdRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
        DateTime nextInbox = DateTime.UtcNow;
        // Files already there at start are not new.
        known = Listing(downloads);
        while (!stop.IsCancellationRequested) {
            try {
                if (App.Paused()) {
                    // Like the monitor, files saved during a pause are never checked.
                    lock (gate) { waiting.Clear(); state = "Protezione email in pausa con il monitor."; }
                    known = Listing(downloads);
                } else {
                    Downloads(downloads);
                    bool inboxes; lock (gate) inboxes = !draining && DateTime.UtcNow >= nextInbox;
                    if (inboxes) {
                        Check("Outlook classico", delegate (ScanProgress p) { return OutlookInbox.Scan(stop.Token, p, outlook); });
                        // No folder means no Thunderbird on this computer.
                        if (Directory.Exists(thunderbirdRoot)) Check("Thunderbird", delegate (ScanProgress p) { return thunderbird.Scan(thunderbirdRoot, stop.Token, p); });
                        nextInbox = DateTime.UtcNow + InboxRound;
                    }
                    lock (gate) state = "Protezione email attiva · Download, Outlook classico e Thunderbird · ultimo giro alle " + DateTime.Now.ToString("HH:mm:ss") + ".";
                }
            } catch (OperationCanceledException) { return; } catch (Exception ex) { try { App.Log(LogPath, "Protezione email · " + ex.Message); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            stop.Token.WaitHandle.WaitOne(DownloadRound);
        }
    }

    static Dictionary<string, ThunderbirdInbox.Stamp> Listing(string dir) {
        var files = new Dictionary<string, ThunderbirdInbox.Stamp>(StringComparer.OrdinalIgnoreCase);
        try {
            if (Directory.Exists(dir)) foreach (string file in Directory.EnumerateFiles(dir)) {
                try { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) files[file] = new ThunderbirdInbox.Stamp(file); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return files;
    }

    void Downloads(string dir) {
        var now = Listing(dir); var ready = new List<string>();
        lock (gate) {
            foreach (var pair in now) {
                ThunderbirdInbox.Stamp before;
                if (known.TryGetValue(pair.Key, out before) && before.Same(pair.Value)) continue;
                if (waiting.TryGetValue(pair.Key, out before) && before.Same(pair.Value)) ready.Add(pair.Key); else waiting[pair.Key] = pair.Value;
            }
            foreach (string gone in waiting.Keys.Where(k => !now.ContainsKey(k)).ToArray()) waiting.Remove(gone);
        }
        if (ready.Count > 0) Check("Download", delegate (ScanProgress p) { return MailScan.Files(ready.ToArray(), stop.Token, p, "Download"); });
        // Entries of deleted files are dropped, so a file saved again under the same name is new.
        lock (gate) { foreach (string file in ready) { known[file] = waiting[file]; waiting.Remove(file); } foreach (string gone in known.Keys.Where(k => !now.ContainsKey(k)).ToArray()) known.Remove(gone); }
    }

    /// <summary>
    /// A check that scanned content is written to the result and the log. A check that found
    /// nothing to scan (no inbox, nothing new, Outlook not reachable) is logged only when its text
    /// changes, so a missing Outlook does not fill the log every round.
    /// </summary>
    void Check(string source, Func<ScanProgress, string> scan) {
        var progress = new ScanProgress(); string result;
        lock (gate) { busy = true; checking = source; current = progress; }
        try { result = scan(progress).Trim(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { result = ex.Message; }
        finally { lock (gate) { busy = false; current = null; } }
        if (result.Length == 0) return;
        if (!result.Contains("FIRME UFFICIALI CLAMAV")) {
            string previous;
            lock (gate) { if (notices.TryGetValue(source, out previous) && previous == result) return; notices[source] = result; }
            App.Log(LogPath, source + " · " + result);
            return;
        }
        lock (gate) notices.Remove(source);
        bool finding = result.Contains(" FOUND") || Regex.IsMatch(result, @"Indicatori: [1-9]");
        string verdict = finding ? "Riscontri da verificare" : result.Contains("Analisi incompleta") || result.Contains("Copertura da verificare") || result.Contains("Controllo parziale") ? "Verificare il rapporto" : "Nessun rilevamento";
        string text = DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · " + source + " · " + verdict + "\r\n" + result;
        App.Save(ResultPath, text);
        Match files = Regex.Match(result, @"File analizzati: \d+");
        App.Log(LogPath, source + " · " + verdict + (files.Success ? " · " + files.Value : ""));
        if (!finding) return;
        App.Save(AlertPath, text);
        var lines = result.Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(" FOUND", StringComparison.Ordinal)).Take(3).ToArray();
        alert("Protezione email · " + source, "Riscontri da verificare." + (lines.Length > 0 ? "\r\n" + string.Join("\r\n", lines) : "") + "\r\nDettagli in Protezione email · Ultimo avviso.");
    }
}
