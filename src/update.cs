/*
 * Three jobs live here: retiring the earlier PowerShell-based monitor once per profile, copying
 * recent classic Outlook mail into a temporary folder for scanning through late-bound COM calls,
 * and loading MediaDevices from an embedded resource. OutlookInbox.Scan runs Read on its own STA
 * thread. Read connects through Connect, walks each store's inbox newest first, saves bodies and
 * attachments, hands them to MailScan.Files and then deletes the folder. A Cache kept between
 * scans holds seen message ids and per-store checkpoints, and Read merges new entries into it only
 * when the scan result shows full coverage. COM and access errors leave Read as IOExceptions built
 * by Explain.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

internal static class Migration
{
    // Rimuove i collegamenti e il ciclo PowerShell del vecchio monitor.
    internal static void RetireOldStartup()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        var root = Path.GetDirectoryName(App.Profile);
        var signature = Path.Combine(root, "installation-SERVER.json");
        var marker = Path.Combine(App.Profile, "migrazione-monitor-08.txt");
        // Runs only if the old installation's signature file sits beside the profile folder and
        // the marker is absent. Because the marker is written only after success, a failed attempt
        // is retried on the next dashboard start.
        if (!File.Exists(signature) || File.Exists(marker)) return;
        var script = Path.Combine(root, "RenveRioSecurity.ps1");
        // The shortcut check and the process filter both compare against this exact string, so it
        // must match what the old monitor was started with.
        var loopArgs = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + App.Quote(script) +
            " -Edition SERVER -Monitor";
        var executable = Path.Combine(root, Path.GetFileName(App.Exe));
        var powershell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        try
        {
            // Each shortcut is moved aside only when both its target and its arguments match, so a
            // user's own link with the same name is left alone.
            RetireLink(Environment.SpecialFolder.Startup, App.Name + " Monitor", powershell, loopArgs);
            RetireLink(Environment.SpecialFolder.Programs, App.Name, executable, "");
            var currentSession = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            using (var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId,SessionId,ExecutablePath,CommandLine FROM Win32_Process WHERE Name='powershell.exe'"))
            {
                using (var processes = searcher.Get())
                foreach (System.Management.ManagementObject process in processes)
                using (process)
                {
                    var line = Convert.ToString(process["CommandLine"]);
                    var executablePath = Convert.ToString(process["ExecutablePath"]);
                    // A PowerShell process is stopped only if it is in this session, runs the
                    // system powershell.exe, and its command line ends with a space followed by
                    // loopArgs, compared case-insensitively.
                    if (Convert.ToInt32(process["SessionId"]) != currentSession ||
                        !string.Equals(powershell, executablePath, StringComparison.OrdinalIgnoreCase) ||
                        !line.EndsWith(" " + loopArgs, StringComparison.OrdinalIgnoreCase)) continue;
                    // InvalidOperationException is swallowed because the loop may exit between the
                    // HasExited check and Kill.
                    using (var loop = System.Diagnostics.Process.GetProcessById(Convert.ToInt32(process["ProcessId"])))
                    try
                    { if (!loop.HasExited) loop.Kill(); }
                    catch (InvalidOperationException) { }
                }
            }
            // Any exception above skips the marker and is only logged to events.log, so the whole
            // retirement runs again next time.
            App.Save(marker, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex) { App.Log(Path.Combine(App.Profile, "events.log"), "Passaggio dal vecchio monitor · " + ex.Message); }
    }

    /// <summary>
    /// Reads the shortcut through WScript.Shell late binding. The target is compared
    /// case-insensitively, but the arguments must match exactly. The file gets a ".precedente-"
    /// plus GUID suffix, so it is kept on disk but no longer ends in .lnk. The finally block
    /// releases the COM objects; link is still null if CreateShortcut throws.
    /// </summary>
    private static void RetireLink(Environment.SpecialFolder folder, string name, string expected, string args)
    {
        var path = Path.Combine(Environment.GetFolderPath(folder), name + ".lnk");
        if (!File.Exists(path)) return;
        var type = Type.GetTypeFromProgID("WScript.Shell", true);
        var shell = Activator.CreateInstance(type);
        object link = null;
        try
        {
            link = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            var target = Convert.ToString(link.GetType().InvokeMember(
                "TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null));
            var parameters = Convert.ToString(link.GetType().InvokeMember(
                "Arguments", System.Reflection.BindingFlags.GetProperty, null, link, null));
            if (!string.Equals(target, expected, StringComparison.OrdinalIgnoreCase) || parameters != args) return;
            File.Move(path, path + ".precedente-" + Guid.NewGuid().ToString("N"));
        }
        finally
        {
            if (link != null) Marshal.ReleaseComObject(link);
            Marshal.ReleaseComObject(shell);
        }
    }
}

/// <summary>
/// A separate subclass of IOException lets the "Outlook not usable here" cases be caught apart from
/// other I/O failures while still being an IOException.
/// </summary>
internal sealed class OutlookInboxUnavailableException : IOException
{
    internal OutlookInboxUnavailableException(string message, Exception cause) : base(message, cause) { }
}

internal static class OutlookInbox
{
    // Invocazioni dinamiche: nessun assembly di interoperabilità da distribuire.
    private static object Get(object obj, string name, params object[] args)
    {
        // Allowing both property-get and method-invoke flags lets one helper read plain properties
        // and indexed members such as Item(i).
        return obj.GetType().InvokeMember(name,
            System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod,
            null, obj, args);
    }

    private static object Call(object obj, string name, params object[] args)
    {
        return obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, obj, args);
    }

    private static void Release(object obj)
    {
        // null and non-COM values are ignored, so the finally blocks can release objects that were
        // never obtained.
        if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
    }

    // Risale dall'eccezione di InvokeMember all'errore originale.
    private static Exception Cause(Exception ex)
    {
        while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
        return ex;
    }

    private static IOException Explain(string stage, Exception ex)
    {
        var cause = Cause(ex);
        // The cast to uint lets the case labels be written as hex HRESULTs. Unlisted codes keep
        // the stage name, the inner message and the code as eight hex digits.
        switch ((uint)cause.HResult)
        {
            case 0x80040154: // classe non registrata
            case 0x800401F3: // ProgID non valido
                return new OutlookInboxUnavailableException(
                    "Outlook classico non è disponibile su questo PC. Per un controllo manuale, salva il messaggio o l’allegato e scegli il file in RenveRio.",
                    cause);
            case 0x80070005:
                return new IOException("Accesso a Outlook negato. Apri Outlook e RenveRio con lo stesso utente e con i normali permessi di Windows.", cause);
            case 0x80040111:
            case 0x8004011C:
                return new IOException("Outlook classico non ha aperto il profilo di posta. Apri la Posta in arrivo e riprova.", cause);
            case 0x80010001:
            case 0x8001010A:
                return new IOException("Outlook è occupato. Completa eventuali finestre aperte e riprova.", cause);
            default:
                return new IOException(stage + " · " + cause.Message + " (0x" + cause.HResult.ToString("X8") + ")", cause);
        }
    }

    // Considera solo i processi della sessione corrente.
    private static bool RunningInSession(string name)
    {
        // Processes whose SessionId cannot be read, because they exited or access is refused, are
        // skipped. Every Process object from the lookup is disposed in the finally block.
        int sessionId;
        using (var current = System.Diagnostics.Process.GetCurrentProcess()) sessionId = current.SessionId;
        var processes = System.Diagnostics.Process.GetProcessesByName(name);
        try
        {
            foreach (var candidate in processes)
            {
                try { if (candidate.SessionId == sessionId) return true; }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
            return false;
        }
        finally { foreach (var candidate in processes) candidate.Dispose(); }
    }

    internal static object Connect(Func<object> active, Func<object> attachClassic,
        Func<string, bool> running, bool manual)
    {
        // Only these three HRESULTs are handled; any other failure of active() propagates
        // unchanged.
        try { return active(); }
        catch (COMException ex)
            when (ex.HResult == -2147221021 || ex.HResult == -2147221164 || ex.HResult == -2147221005)
        {
            if (running("OUTLOOK"))
            {
                // When OUTLOOK runs in this session, only a manual scan with -2147221021 attaches
                // through attachClassic. The other two codes rethrow the original exception, and
                // -2147221021 during a cached scan reports Outlook as still connecting.
                if (manual && ex.HResult == -2147221021) return attachClassic();
                if (ex.HResult != -2147221021) throw;
                throw new OutlookInboxUnavailableException(
                    "Outlook classico è aperto e si sta collegando alla posta. Attendi che la Posta in arrivo sia visibile.",
                    ex);
            }
            // With no OUTLOOK process, an olk process in the session gets its own message;
            // otherwise the user is told to open classic Outlook.
            if (running("olk")) throw new OutlookInboxUnavailableException(
                "Nuovo Outlook rilevato. Puoi analizzare un messaggio o un allegato salvato con Scegli messaggi. Il controllo automatico riguarda i file salvati in Download.",
                ex);
            throw new OutlookInboxUnavailableException(
                "Per analizzare la casella, apri Outlook (classico) e attendi la Posta in arrivo. Se usi la webmail, salva il messaggio o l’allegato e usa Scegli messaggi.",
                ex);
        }
    }

    // La lettura avviene su un thread STA dedicato.
    internal static string Scan(System.Threading.CancellationToken token, ScanProgress progress, Cache cache)
    {
        // The worker stores its outcome in these locals. Join blocks the caller until it finishes,
        // and ExceptionDispatchInfo rethrows the worker's exception with its original stack trace.
        string result = null; Exception error = null;
        var reader = new System.Threading.Thread(() => {
            try
            {
                result = Read(() => Connect(
                    () => Marshal.GetActiveObject("Outlook.Application"),
                    () => Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application", true)),
                    RunningInSession, cache == null), token, progress, cache);
            }
            catch (Exception ex) { error = ex; }
        });
        // A background thread will not keep the process alive if the application exits during a
        // scan.
        reader.IsBackground = true;
        reader.SetApartmentState(System.Threading.ApartmentState.STA);
        reader.Start(); reader.Join();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    internal static string Read(Func<object> connect, System.Threading.CancellationToken token, ScanProgress progress, Cache cache)
    {
        object session = null;
        object ns = null;
        object stores = null;
        // Each scan gets a fresh folder, and the finally block deletes it with all its contents
        // even when the scan fails.
        var dir = Path.Combine(App.Profile, "posta-" + Guid.NewGuid().ToString("N"));
        var summary = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.Dictionary<string, DateTime>();
        var since = new System.Collections.Generic.Dictionary<string, DateTime>();
        int messages = 0, omitted = 0, inboxes = 0; long total = 0;
        // stage names the current step so Explain can say where a COM error happened.
        var stage = "Collegamento a Outlook classico";
        Directory.CreateDirectory(dir);
        try
        {
            token.ThrowIfCancellationRequested();
            progress.Preparing(stage);
            session = connect();
            ns = Call(session, "GetNamespace", "MAPI");
            stage = "Lettura delle caselle di Outlook";
            stores = Get(ns, "Stores");
            int storeCount = Convert.ToInt32(Get(stores, "Count"));
            // Outlook collections are 1-based, so loops run from 1 through Count.
            for (int s = 1; s <= storeCount; s++)
            {
                token.ThrowIfCancellationRequested();
                object store = null, inbox = null, items = null;
                try
                {
                    store = Get(stores, "Item", s);
                    var storeId = Convert.ToString(Get(store, "StoreID"));
                    // A store that fails here with this specific HRESULT, or returns no inbox, is
                    // skipped without counting toward inboxes.
                    try { inbox = Call(store, "GetDefaultFolder", 6); }
                    catch (Exception ex) when (Cause(ex).HResult == -2147221233)
                    { continue; }
                    if (inbox == null) continue;
                    inboxes++;
                    // Sorting descending on ReceivedTime puts the newest mail first, and the
                    // checkpoint break below relies on that order.
                    items = Get(inbox, "Items"); Call(items, "Sort", "[ReceivedTime]", true);
                    int n = Convert.ToInt32(Get(items, "Count"));
                    // cycleEnd is taken before the messages are read. The stored checkpoint is
                    // five minutes earlier, so the next scan overlaps slightly, and Seen filters
                    // out the repeats.
                    var cycleEnd = DateTime.Now; var newest = DateTime.MinValue;
                    bool checkpoint = cache != null && cache.Since.TryGetValue(storeId, out newest);
                    int kept = 0; bool complete = true;
                    for (int i = 1; i <= n; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        object mail = null, atts = null;
                        try
                        {
                            mail = Get(items, "Item", i);
                            if (Convert.ToInt32(Get(mail, "Class")) != 43) continue;
                            var received = Convert.ToDateTime(Get(mail, "ReceivedTime"));
                            // With a checkpoint, reading stops at the first older message, but the
                            // first 25 positions are always examined. With a checkpoint of 10:00,
                            // a 9:59 message at position 30 ends the loop, while one at position
                            // 10 does not.
                            if (checkpoint && received < newest && i > 25) break; // ordine: nulla di precedente
                            var id = storeId + "/" + Convert.ToString(Get(mail, "EntryID"));
                            // Messages already in Seen are skipped and do not count toward the
                            // 25-message limit.
                            if (cache != null && cache.Seen.ContainsKey(id)) continue;
                            // At most 25 new messages per inbox are copied. When a 26th appears
                            // and a checkpoint exists, complete becomes false, so the checkpoint
                            // is not moved and the remainder is picked up later. Without a
                            // checkpoint, a first one is still recorded.
                            if (kept == 25) { complete = !checkpoint; break; }
                            kept++; messages++;
                            // For example, the 7th kept message of store 2 gets the prefix
                            // "msg-02-07", which names its files and its summary lines.
                            var prefix = "msg-" + s.ToString("D2") + "-" + kept.ToString("D2");
                            var subject = Convert.ToString(Get(mail, "Subject")).Replace("\r", " ").Replace("\n", " ");
                            summary.Add(prefix + " · " + subject);
                            progress.Preparing("Outlook · " + messages + " messaggi");
                            var html = Convert.ToString(Get(mail, "HTMLBody"));
                            // A plain-text body is HTML-encoded so it can be written out as .html
                            // like the HTML bodies.
                            if (string.IsNullOrEmpty(html)) html = System.Net.WebUtility.HtmlEncode(Convert.ToString(Get(mail, "Body")));
                            // The limit counts characters, not bytes. A longer body is not saved
                            // and counts as omitted.
                            if (html.Length <= 4 * 1024 * 1024) File.WriteAllText(Path.Combine(dir, prefix + ".html"), html, App.Utf);
                            else omitted++;
                            atts = Get(mail, "Attachments");
                            int attachments = Convert.ToInt32(Get(atts, "Count"));
                            for (int a = 1; a <= attachments; a++)
                            {
                                token.ThrowIfCancellationRequested();
                                // With 53 attachments, the loop reaches a = 51 and adds 3 to
                                // omitted.
                                if (a > 50) { omitted += attachments - a + 1; break; } // limite per messaggio
                                object attachment = null;
                                try
                                {
                                    attachment = Get(atts, "Item", a);
                                    long size = Convert.ToInt64(Get(attachment, "Size"));
                                    // Each attachment may be at most 32 MiB by its reported Size,
                                    // and all saved attachments together at most 160 MiB. With 150
                                    // MiB saved, a 20 MiB file is skipped, but a later 5 MiB one
                                    // is still saved.
                                    if (size < 0 || size > 32L * 1024 * 1024 || total + size > 160L * 1024 * 1024)
                                    { omitted++; continue; }
                                    // Files are saved under generated names with a .scan
                                    // extension; the original file name appears only in the
                                    // summary.
                                    var name = prefix + "-all-" + a.ToString("D2") + ".scan";
                                    Call(attachment, "SaveAsFile", Path.Combine(dir, name));
                                    total += size;
                                    summary.Add(name + " · " + Convert.ToString(Get(attachment, "FileName"))
                                        .Replace("\r", " ").Replace("\n", " "));
                                }
                                catch (Exception ex) when (Cause(ex) is COMException)
                                { omitted++; }
                                finally { Release(attachment); }
                            }
                            // Only messages that finished without a COM error are marked as seen,
                            // so a failed message is tried again on the next scan.
                            seen[id] = received;
                        }
                        catch (Exception ex) when (Cause(ex) is COMException)
                        { omitted++; }
                        finally { Release(atts); Release(mail); }
                    }
                    // The checkpoint moves only for inboxes that were not cut off by the message
                    // limit.
                    if (complete) since[storeId] = cycleEnd.AddMinutes(-5);
                }
                catch (Exception ex) when (Cause(ex) is COMException) { omitted++; }
                finally { Release(items); Release(inbox); Release(store); }
            }
            // Finding no accessible inbox is treated as an error rather than an empty result.
            if (inboxes == 0)
                throw new IOException("Nessuna cartella Posta in arrivo accessibile nella sessione di Outlook classico.");
            var files = Directory.GetFiles(dir);
            var header = inboxes + " cartelle Posta in arrivo · " + messages +
                " messaggi · elementi omessi o non accessibili: " + omitted + ".";
            string result;
            if (files.Length == 0)
            {
                progress.Begin("Posta in arrivo", 0, 0);
                result = header + (omitted == 0 ? "\r\nNessun nuovo contenuto locale da analizzare." : "\r\nAnalisi incompleta.");
            }
            else result = header + "\r\n" + MailScan.Files(files, token, progress, "Posta Outlook")
                    .Replace(dir + Path.DirectorySeparatorChar, "") + "\r\n" + string.Join("\r\n", summary);
            if (omitted > 0) progress.Warn();
            // The cache is updated only when the result lacks both coverage markers, so an
            // incomplete scan leaves the old state and the same mail is read again.
            if (cache != null && !result.Contains("Analisi incompleta") && !result.Contains("Copertura da verificare"))
            {
                foreach (var kv in seen) cache.Seen[kv.Key] = kv.Value;
                foreach (var kv in since) cache.Since[kv.Key] = kv.Value;
                // Above 8192 entries, the oldest ones by received time are removed until 4096
                // remain; 8200 entries lose 4104.
                if (cache.Seen.Count > 8192)
                    foreach (var old in cache.Seen.OrderBy(kv => kv.Value).Take(cache.Seen.Count - 4096).Select(kv => kv.Key).ToArray())
                        cache.Seen.Remove(old);
            }
            return result;
        }
        catch (Exception ex) when (Cause(ex) is COMException ||
            Cause(ex) is UnauthorizedAccessException)
        {
            // Only COM and access errors are translated; cancellation and other exceptions
            // propagate unchanged.
            throw Explain(stage, ex);
        }
        finally { Release(stores); Release(ns); Release(session); Directory.Delete(dir, true); }
    }

    // Stato conservato tra le analisi: i messaggi già visti non vengono ricopiati.
    internal sealed class Cache
    {
        /// <summary>
        /// Since maps a StoreID to its checkpoint time, and Seen maps "StoreID/EntryID" to the
        /// message's received time, which is also used to trim Seen.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<string, DateTime> Since =
            new System.Collections.Generic.Dictionary<string, DateTime>();
        internal readonly System.Collections.Generic.Dictionary<string, DateTime> Seen =
            new System.Collections.Generic.Dictionary<string, DateTime>();
    }
}

internal static class PortableAssembly
{
    internal static System.Reflection.Assembly Resolve(object sender, ResolveEventArgs args)
    {
        var request = new System.Reflection.AssemblyName(args.Name);
        // Returning null for any other assembly leaves the runtime's normal resolution in place.
        // MediaDevices is loaded from the bytes of the embedded resource.
        if (request.Name != "MediaDevices") return null;
        using (var stream = typeof(PortableAssembly).Assembly.GetManifestResourceStream("MediaDevices.dll"))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            return System.Reflection.Assembly.Load(memory.ToArray());
        }
    }
}
