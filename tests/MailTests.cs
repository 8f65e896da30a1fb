using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class MailTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "posta-" + Guid.NewGuid().ToString("N"));
    readonly byte[] payload;
    readonly ClamAvSample clamav;

    // ClamAV with a signature made from an attachment unique to this run.
    public MailTests()
    {
        Directory.CreateDirectory(dir);
        // Eight lines with a Guid make the attachment unique to this run, so the signature matches
        // only it.
        payload = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("allegato di prova " + Guid.NewGuid() + "\n", 8)));
        File.WriteAllBytes(Path.Combine(dir, "allegato.bin"), payload);
        clamav = new ClamAvSample(Path.Combine(dir, "allegato.bin"));
    }

    public void Dispose() { clamav.Dispose(); Directory.Delete(dir, true); }

    static string Message(string from, string subject, byte[] attachment)
    {
        // The leading "From " line separates messages in an mbox, so two joined messages make a
        // two-message mailbox.
        string head = "From " + from + " Mon Jan  1 00:00:00 2024\nFrom: " + from + "\nSubject: " + subject + "\nMIME-Version: 1.0\n";
        if (attachment == null) return head + "Content-Type: text/plain\n\nTesto del messaggio.\n\n";
        // The attachment is base64 with line breaks, so the scanner has to decode it for the
        // signature to match.
        return head + "Content-Type: multipart/mixed; boundary=XX\n\n--XX\nContent-Type: text/plain\n\nIn allegato.\n--XX\nContent-Type: application/octet-stream\n" +
            "Content-Disposition: attachment; filename=\"fattura.bin\"\nContent-Transfer-Encoding: base64\n\n" + Convert.ToBase64String(attachment, Base64FormattingOptions.InsertLineBreaks) + "\n--XX--\n\n";
    }

    [Fact]
    public void FilesReportFindingCleanFileAndShortCoverage()
    {
        string eml = Path.Combine(dir, "fattura.eml"), mbox = Path.Combine(dir, "archivio.mbox");
        File.WriteAllText(eml, Message("a@example.com", "fattura", payload));
        File.WriteAllText(mbox, Message("a@example.com", "uno", null) + Message("b@example.com", "due", null));
        // The third path does not exist, which makes the report say "Analisi incompleta". The
        // second run, with only the mbox, must not say it.
        string found = MailScan.Files(new[] { eml, mbox, Path.Combine(dir, "assente.eml") }, CancellationToken.None, new ScanProgress(), "File selezionati");
        Assert.Contains("Minacce rilevate", found);
        Assert.Contains(eml + ": allegato.bin.UNOFFICIAL FOUND", found);
        // The mbox holds no attachments, so no finding may be tied to it.
        Assert.DoesNotContain(mbox + ": allegato", found);
        Assert.Contains("Analisi incompleta", found);
        string clean = MailScan.Files(new[] { mbox }, CancellationToken.None, new ScanProgress(), "File selezionati");
        Assert.Contains("Nessun rilevamento nei file analizzati", clean);
        Assert.DoesNotContain("Analisi incompleta", clean);
    }

    [Fact]
    public void ThunderbirdChecksOnlyTheAppendedTail()
    {
        // The profile path in profiles.ini is relative, and the inbox is looked for under ImapMail
        // inside it.
        File.WriteAllText(Path.Combine(dir, "profiles.ini"), "[General]\nVersion=2\n\n[Profile0]\nPath=Profiles/abc.default\n");
        string inbox = Path.Combine(dir, "Profiles", "abc.default", "ImapMail", "imap.example.com", "INBOX");
        Directory.CreateDirectory(Path.GetDirectoryName(inbox));
        File.WriteAllText(inbox, Message("a@example.com", "fattura", payload));
        var reader = new ThunderbirdInbox();
        Assert.Contains("Minacce rilevate", reader.Scan(dir, CancellationToken.None, new ScanProgress()));
        // A second scan with nothing appended returns empty, because the reader remembers where it
        // stopped.
        Assert.Equal("", reader.Scan(dir, CancellationToken.None, new ScanProgress()));
        File.AppendAllText(inbox, Message("b@example.com", "saluti", null));
        // Only the appended clean message is read, so the infected message before it is not
        // reported again.
        string tail = reader.Scan(dir, CancellationToken.None, new ScanProgress());
        Assert.Contains("Nessun rilevamento nei file analizzati", tail);
        Assert.DoesNotContain("FOUND", tail);
    }

    // Plain objects answering the members OutlookInbox calls on Outlook's: session, namespace and
    // lists are Items, a store is also its inbox.
    public class Items
    {
        readonly object[] items; public Items(params object[] items) { this.items = items; }
        public int Count { get { return items.Length; } }
        /// <summary>
        /// Outlook collections count from 1, hence index - 1.
        /// </summary>
        public object Item(int index) { return items[index - 1]; }
        /// <summary>
        /// Sort does nothing, so items keep the order given.
        /// </summary>
        public void Sort(string key, bool descending) { }
        public Items GetNamespace(string kind) { return this; }
        public Items Stores { get { return this; } }
    }
    public class Store { public string StoreID { get { return "s"; } } public Items Items { get; set; } public Store GetDefaultFolder(int kind) { return this; } }
    public class Mail { public int Class { get { return 43; } } public DateTime ReceivedTime { get; set; } public string EntryID { get; set; } public string Subject { get; set; } public string HTMLBody { get; set; } public Items Attachments { get; set; } }
    public class Attachment { public byte[] Data; public long Size { get { return Data.Length; } } public string FileName { get { return "fattura.bin"; } } public void SaveAsFile(string path) { File.WriteAllBytes(path, Data); } }

    [Fact]
    public void OutlookReportsAnAttachmentAndRemembersCheckedMessages()
    {
        var outlook = new Items(new Store { Items = new Items(new Mail { ReceivedTime = DateTime.Now, EntryID = "m1", Subject = "Fattura", HTMLBody = "<p>Ciao</p>", Attachments = new Items(new Attachment { Data = payload }) }) });
        var cache = new OutlookInbox.Cache();
        string report = OutlookInbox.Read(() => outlook, CancellationToken.None, new ScanProgress(), cache);
        // The attachment is saved under a generated name, and the report shows no profile path.
        Assert.Contains("\nmsg-01-01-all-01.scan: allegato.bin.UNOFFICIAL FOUND", report);
        Assert.Contains("msg-01-01-all-01.scan · fattura.bin", report);
        Assert.DoesNotContain(App.Profile, report);
        // The same cache remembers EntryID m1, so the second read finds nothing new.
        Assert.Contains("\nNessun nuovo contenuto locale da analizzare.", OutlookInbox.Read(() => outlook, CancellationToken.None, new ScanProgress(), cache));
    }

    [Fact]
    public void GuardAlertsOnANewDownloadThenDrains()
    {
        // This uses the real Downloads folder. It is created when missing and then removed
        // afterwards.
        string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), file = Path.Combine(downloads, "fattura-" + Guid.NewGuid().ToString("N") + ".bin");
        string[] kept = { Path.Combine(App.Profile, "ultimo-avviso-email.txt"), MailGuard.ResultPath, MailGuard.LogPath };
        // The alert, result and log files are saved as bytes and written back or deleted
        // afterwards.
        var before = kept.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
        bool made = !Directory.Exists(downloads); string message = null; var raised = new ManualResetEventSlim();
        try
        {
            using (var guard = new MailGuard((title, text) => { message = text; raised.Set(); }))
            {
                // The pause gives the guard time to start watching before the file appears.
                guard.Start(); Thread.Sleep(1000);
                Directory.CreateDirectory(downloads); File.WriteAllBytes(file, payload);
                Assert.True(raised.Wait(30000));
                Assert.Contains(file + ": allegato.bin.UNOFFICIAL FOUND", message);
                Assert.Contains(file + ": allegato.bin.UNOFFICIAL FOUND", File.ReadAllText(kept[0]));
                Assert.Contains("Download · Riscontri da verificare", App.Tail(MailGuard.LogPath, 1)[0]);
                // Drain is polled for up to 5 seconds until it reports true.
                Assert.True(SpinWait.SpinUntil(() => guard.Drain(true), 5000));
            }
        }
        finally
        {
            File.Delete(file); if (made) Directory.Delete(downloads, true);
            for (int i = 0; i < kept.Length; i++) if (before[i] == null) File.Delete(kept[i]); else File.WriteAllBytes(kept[i], before[i]);
        }
    }
}
