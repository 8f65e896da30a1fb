using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class LicenseTests
{
    // Runs the body with the licence files, the extra definitions and the detection log put back
    // afterwards.
    static void Keeping(Action body)
    {
        // Each file is removed before the body, so it starts with no licence, no extra definitions
        // and no log, and the saved text is written back afterwards.
        var files = new[] { License.Settings, License.Record, Path.Combine(App.Profile, "definitions.json"), Path.Combine(App.Profile, "rilevamenti-locali.log"), Path.Combine(App.Profile, "conferma-attivazione.html") };
        var saved = new Dictionary<string, string>();
        foreach (string f in files) { if (File.Exists(f)) saved[f] = File.ReadAllText(f); File.Delete(f); }
        try { body(); }
        finally { foreach (string f in files) { File.Delete(f); if (saved.ContainsKey(f)) File.WriteAllText(f, saved[f]); } }
    }

    [Fact]
    public void RefusalsShowTheServerTextAndKeepTheGateShut() => Keeping(() =>
    {
        var server = new LocalServer { Status = 403, Reply = "{\"ok\":false,\"message\":\"Codice respinto dal collaudo\"}" };
        string url = server.Url; var received = server.Bodies;
        try
        {
            var license = new License();
            // These checks run before any request: no server set, an http address, a code that is
            // not 16 digits, a letter in the code. The empty list proves nothing was sent.
            Assert.Contains("non configurato", Assert.Throws<ArgumentException>(() => license.Call(true, "1234567812345678")).Message);
            license.Addresses("http://renverio.invalid/", "");
            Assert.Contains("HTTPS", Assert.Throws<ArgumentException>(() => license.Call(true, "1234567812345678")).Message);
            license.Addresses(url, "");
            Assert.Contains("16 cifre", Assert.Throws<ArgumentException>(() => license.Call(true, "12345678123456")).Message);
            Assert.Throws<ArgumentException>(() => license.Call(true, "123456781234567a"));
            Assert.Empty(received);
            // The spaces are stripped, so the 16 digits reach the server. The server's message
            // ends the exception text.
            Assert.EndsWith("Codice respinto dal collaudo", Assert.Throws<IOException>(() => license.Call(true, "1234 5678 1234 5678")).Message);
            Assert.Contains("\"code\":\"1234567812345678\"", received[0]);
            Assert.False(license.Active);
            Assert.False(license.Values.ContainsKey("license_confirmation"));
            Assert.StartsWith("Nessuna licenza confermata", license.Receipt(true));
            Assert.Contains("Nessuna licenza confermata", File.ReadAllText(Path.Combine(App.Profile, "conferma-attivazione.html")));
            // The server address is kept even after a refusal; a new License reads it back.
            Assert.Equal(url, new License().Values["license_server"]);

            // The trial goes to the same server. Requests are recorded in order, so this one is at
            // index 1.
            Assert.EndsWith("Codice respinto dal collaudo", Assert.Throws<IOException>(() => TrialAccess.Refresh(true)).Message);
            Assert.Contains("\"action\":\"trial_start\"", received[1]);
            Assert.False(TrialAccess.Allowed);
            Assert.EndsWith("Codice respinto dal collaudo", TrialAccess.Message);

            // A machine-wide record alone opens nothing: the server is asked and refuses.
            App.Save(License.Record, "{\"license_server\":\"" + url + "\",\"code\":\"1234567812345678\"}");
            // Reading PaidAllowed queries the server, which refuses, so the record alone grants
            // nothing.
            Assert.False(LicenseAccess.PaidAllowed);
            Assert.Contains("\"action\":\"verify\"", received[2]);
        }
        finally { server.Dispose(); }
    });

    [Fact]
    public void ExtraHashesAreStoredAndReportedByTheScan() => Keeping(() =>
    {
        string folder = Path.Combine(Path.GetTempPath(), "firme-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string sample = Path.Combine(folder, "campione.exe"); File.WriteAllText(sample, "campione firme aggiuntive");
        string hash = App.Hash(sample);
        // The same hash appears in two cases, plus a non-hash string and a number. It is stored
        // once, and the other two are discarded.
        var server = new LocalServer { Reply = "{\"hashes\":[\"" + hash.ToUpperInvariant() + "\",\"" + hash + "\",\"non-valida\",42]}" };
        string url = server.Url;
        try
        {
            var license = new License();
            // The licence server is left empty; only the definitions address is set.
            license.Addresses("", url + "firme.json");
            Assert.Equal("Firme aggiuntive aggiornate · impronte SHA-256: 1 · voci non valide scartate: 2", license.Extra());
            Assert.Equal(new[] { hash }, Scanning.Hashes(App.Profile));
            Assert.Contains(sample + " · Hash presente nelle definizioni aggiuntive", Scanning.Manual(folder, () => false, new ScanProgress()));
        }
        finally { server.Dispose(); Directory.Delete(folder, true); }
    });
}
