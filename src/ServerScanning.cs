/*
 * Runs the daily scan of the protected server folder, at most once per marked day and only from
 * 02:00 local time. A global named mutex, tried without waiting, keeps a second process from
 * scanning at the same time. Due is checked again after the mutex is taken. The day is marked only
 * after a full report is saved, and an event log entry records the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class ServerScanning {
    static readonly string Marker = Path.Combine(App.Data, "giorno-scansione-cartella.txt");
    internal static bool Due() { return DateTime.Now.Hour >= 2 && !App.Paused() && FolderProtection.Folder != "" && FolderProtection.Due(Marker, DateTime.Now); }
    internal static void Run() {
        using (var mutex = new Mutex(false, "Global\\RenveRio-Security-Server-ScansioneCartella")) {
            bool owned;
            // An abandoned mutex is still acquired, so a crashed holder does not block later runs.
            try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) return;
            try {
                string folder = FolderProtection.Folder;
                if (!Due() || folder == "") return;
                var progress = new ScanProgress();
                try {
                    string report = Scanning.Manual(folder, App.Paused, progress, "Scansione pianificata cartella server");
                    progress.End();
                    App.Save(FolderProtection.Report, DateTime.Now.ToString("g") + " · " + folder + Environment.NewLine + progress.Read().Head + Environment.NewLine + report);
                    FolderProtection.Mark(Marker, DateTime.Now);
                    // The head comes from End; a run with warnings says "Terminata con avvisi",
                    // which contains the word tested here.
                    bool warnings = progress.Read().Head.Contains("avvisi");
                    FolderProtection.Record(warnings ? "Copertura parziale · consulta il rapporto." : "Scansione pianificata completata.", warnings ? 2111 : 2112, warnings ? EventLogEntryType.Warning : EventLogEntryType.Information);
                } catch (Exception exception) { App.Save(FolderProtection.Report, DateTime.Now.ToString("g") + " · Scansione incompleta · " + exception.Message); throw; }
            } finally { mutex.ReleaseMutex(); }
        }
    }
}
