using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

/// <summary>
/// Password exposure by k-anonymity: the password's SHA-1 stays on the PC, only its first five
/// characters go to the range API, and the returned suffixes are compared here.
/// </summary>
static class ExposureCheck {
    const string Range = "https://api.pwnedpasswords.com";

    internal static string Hash(string password) {
        using (var sha = SHA1.Create()) return App.Hex(sha.ComputeHash(App.Utf.GetBytes(password))).ToUpperInvariant();
    }

    /// <summary>
    /// How often the hash was seen. Lines are "SUFFIX:COUNT"; padding lines carry count 0, so
    /// they count as absent.
    /// </summary>
    internal static long Lookup(string hash) {
        string address = App.Str(App.Load(App.Services), "pwned").Trim();
        if (address == "") address = Range;
        var request = (HttpWebRequest)WebRequest.Create(address.TrimEnd('/') + "/range/" + hash.Substring(0, 5));
        request.UserAgent = "RenveRio"; request.Headers["Add-Padding"] = "true"; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), App.Utf)) {
            string line; long count;
            while ((line = reader.ReadLine()) != null) {
                if (line.Trim().Length == 0) continue;
                string[] parts = line.Trim().Split(':');
                if (parts.Length != 2 || !long.TryParse(parts[1], out count)) throw new InvalidDataException("Risposta del servizio non valida.");
                if (string.Equals(parts[0], hash.Substring(5), StringComparison.OrdinalIgnoreCase)) return count;
            }
        }
        return 0;
    }
}

/// <summary>
/// Web searches in the default browser through DuckDuckGo with strict safe search (kp=1).
/// </summary>
static class BrowserSearch {
    const string Start = "https://duckduckgo.com/?kp=1";

    internal static string Query(string text) {
        if (text.Trim().Length == 0) throw new ArgumentException("Scrivi almeno una parola da cercare.");
        return Start + "&q=" + Uri.EscapeDataString(text.Trim());
    }

    /// <summary>
    /// Opens an address or a file with the user's browser or file manager. Mono on Linux (6.6 and
    /// later) no longer hands such a name to xdg-open under UseShellExecute, so there xdg-open,
    /// which honours BROWSER, is started directly.
    /// </summary>
    internal static void Open(string address) {
        var start = StorageVolumes.IsWindows ? new ProcessStartInfo(address) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + address + "\"") { UseShellExecute = false };
        using (Process.Start(start)) { }
    }

    internal static void StartPage() { Open(Start); }
}
