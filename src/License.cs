using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>
/// The user's licence settings live in App.Profile/licenza.json. A licence counts as active only
/// while an answer of the licence server received in this run confirms it: the saved code and
/// expiry open nothing by themselves.
/// </summary>
sealed class License {
    internal static readonly string Settings = Path.Combine(App.Profile, "licenza.json");
    /// <summary>Machine-wide record written after a confirmed answer: the server and the code to ask about.</summary>
    internal static readonly string Record = Path.Combine(App.Data, "licenza-computer.json");
    readonly Dictionary<string, object> values = App.Load(Settings);
    DateTimeOffset until = DateTimeOffset.MinValue;

    internal Dictionary<string, object> Values { get { return values; } }
    internal bool Active { get { return until > DateTimeOffset.UtcNow; } }

    internal void Addresses(string server, string extra) {
        values["license_server"] = (server ?? "").Trim(); values["update_server"] = (extra ?? "").Trim(); Save();
    }
    void Save() { App.Save(Settings, App.Json().Serialize(values)); }

    /// <summary>
    /// Activates (or verifies) the code with the licence server. Verification with an empty field
    /// uses the saved code. A refusal clears the confirmation and throws with the server's text.
    /// </summary>
    internal string Call(bool activate, string code) {
        code = Regex.Replace(code ?? "", @"[\s-]", "");
        if (!activate && code == "") code = App.Str(values, "code");
        if (!Regex.IsMatch(code, "^[0-9]{16}$")) throw new ArgumentException("Il codice di attivazione deve avere 16 cifre.");
        var answer = Ask(App.Str(values, "license_server"), activate ? "activate" : "verify", code);
        if (activate) values.Remove("license_confirmation");
        try { until = Expiry(answer); }
        catch (IOException) { until = DateTimeOffset.MinValue; values.Remove("license_confirmation"); values.Remove("expires"); Save(); throw; }
        values["code"] = code; values["expires"] = until.ToString("o");
        if (App.Str(answer, "confirmation") != "") values["license_confirmation"] = App.Str(answer, "confirmation");
        Save();
        try { App.Save(Record, App.Json().Serialize(new Dictionary<string, object> { { "license_server", App.Str(values, "license_server") }, { "code", code } })); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return (activate ? "Licenza attivata" : "Licenza verificata") + " · attiva fino al " + App.Date(until.ToString("o")) + ".";
    }

    internal string Receipt(bool write) {
        string confirmation = App.Str(values, "license_confirmation");
        string text = Active && confirmation != ""
            ? App.Name + "\r\nConferma di attivazione\r\n" + confirmation + "\r\nLicenza attiva fino al " + App.Date(App.Str(values, "expires"))
            : "Nessuna licenza confermata su questo computer. La conferma compare qui dopo l’attivazione verificata dal server licenze.";
        if (write) App.Save(Path.Combine(App.Profile, "conferma-attivazione.html"), "<!DOCTYPE html>\n<html lang=\"it\"><head><meta charset=\"utf-8\"><title>Conferma licenza RenveRio</title></head><body>\n"
            + string.Concat(text.Split(new[] { "\r\n" }, StringSplitOptions.None).Select(line => "<p>" + WebUtility.HtmlEncode(line) + "</p>\n")) + "</body></html>\n");
        return text;
    }

    /// <summary>
    /// Downloads {"hashes": [...]} from the extra-signature server into App.Profile/definitions.json.
    /// Only SHA-256 values (64 hex digits) are kept, in lower case and once each.
    /// </summary>
    internal string Extra() {
        int status; string text = Exchange(Address(App.Str(values, "update_server"), "Server firme aggiuntive"), null, "Server firme aggiuntive", out status);
        if (status != 200) throw new IOException("Server firme aggiuntive · risposta HTTP " + status + ".");
        Dictionary<string, object> document; object list;
        try { document = App.Json().DeserializeObject(text) as Dictionary<string, object>; } catch (Exception) { document = null; }
        if (document == null || !document.TryGetValue("hashes", out list) || !(list is object[])) throw new IOException("Il server firme aggiuntive non ha fornito un elenco \"hashes\" valido.");
        var all = App.Items(list).Select(item => Convert.ToString(item, CultureInfo.InvariantCulture) ?? "").ToList();
        var valid = all.Where(h => Regex.IsMatch(h, "^[0-9a-fA-F]{64}$")).ToList();
        var hashes = valid.Select(h => h.ToLowerInvariant()).Distinct().ToList();
        App.Save(Path.Combine(App.Profile, "definitions.json"), App.Json().Serialize(new Dictionary<string, object> { { "hashes", hashes } }));
        int skipped = all.Count - valid.Count;
        return "Firme aggiuntive aggiornate · impronte SHA-256: " + hashes.Count + (skipped > 0 ? " · voci non valide scartate: " + skipped : "");
    }

    /// <summary>
    /// An empty address gives its own message. Plain http is accepted only for this computer
    /// (loopback), where the traffic never leaves it; any other address must be HTTPS.
    /// </summary>
    internal static Uri Address(string text, string what) {
        Uri u; text = (text ?? "").Trim();
        if (text == "") throw new ArgumentException(what + " non configurato: inserisci l’indirizzo nella pagina Licenza e scegli Salva indirizzi.");
        if (!Uri.TryCreate(text, UriKind.Absolute, out u) || !(u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)) || u.UserInfo != "")
            throw new ArgumentException(what + " · indirizzo non valido: serve un indirizzo HTTPS.");
        return u;
    }

    /// <summary>
    /// Sends the request (POST when body is given) and returns the body of any HTTP answer, error
    /// statuses included; a server that cannot be reached throws an IOException.
    /// </summary>
    static string Exchange(Uri address, byte[] body, string what, out int status) {
        var request = (HttpWebRequest)WebRequest.Create(address);
        request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
        WebResponse response;
        try {
            if (body != null) {
                request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = body.Length;
                using (var outbound = request.GetRequestStream()) outbound.Write(body, 0, body.Length);
            }
            response = request.GetResponse();
        } catch (WebException ex) {
            if (ex.Response == null) throw new IOException(what + " non raggiungibile (" + address.GetLeftPart(UriPartial.Authority) + "). Controlla l’indirizzo e la connessione.", ex);
            response = ex.Response;
        }
        using (response) using (var reader = new StreamReader(response.GetResponseStream(), App.Utf)) { status = (int)((HttpWebResponse)response).StatusCode; return reader.ReadToEnd(); }
    }

    /// <summary>
    /// Posts {action, code, machine, product} to the licence server and returns its JSON answer,
    /// which carries "ok" and either the confirmed data or the refusal "message"; an answer with
    /// an HTTP error status is never a confirmation.
    /// </summary>
    internal static Dictionary<string, object> Ask(string server, string action, string code) {
        var request = new Dictionary<string, object> { { "action", action }, { "code", code }, { "machine", App.HashText(Environment.MachineName.ToUpperInvariant()) }, { "product", App.Name } };
        int status; string text = Exchange(Address(server, "Server licenze"), App.Utf.GetBytes(App.Json().Serialize(request)), "Server licenze", out status);
        Dictionary<string, object> answer;
        try { answer = App.Json().DeserializeObject(text) as Dictionary<string, object>; } catch (Exception) { answer = null; }
        if (answer == null) throw new IOException("Risposta non valida dal server licenze (HTTP " + status + ").");
        if (status != 200) answer["ok"] = false;
        return answer;
    }

    /// <summary>A refusal throws with the server's own text.</summary>
    internal static Dictionary<string, object> Confirmed(Dictionary<string, object> answer) {
        if (answer.ContainsKey("ok") && true.Equals(answer["ok"])) return answer;
        string reason = App.Str(answer, "message");
        throw new IOException("Rifiutato dal server licenze · " + (reason == "" ? "nessun motivo indicato." : reason));
    }

    /// <summary>The expiry the server confirmed; a refusal, a missing or a past expiry is no licence.</summary>
    internal static DateTimeOffset Expiry(Dictionary<string, object> answer) {
        DateTimeOffset expires; Confirmed(answer);
        if (!DateTimeOffset.TryParse(App.Str(answer, "expires"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expires)) throw new IOException("Il server licenze non ha indicato la scadenza.");
        if (expires <= DateTimeOffset.UtcNow) throw new IOException("Licenza scaduta il " + App.Date(expires.ToString("o")) + ".");
        return expires;
    }
}

static class LicenseAccess {
    static readonly object gate = new object(); static bool asked; static DateTimeOffset until = DateTimeOffset.MinValue;
    /// <summary>
    /// The machine-wide record only names a code and a server: the licence counts as paid once
    /// that server confirms the code again, asked once per run.
    /// </summary>
    internal static bool PaidAllowed {
        get {
            lock (gate) {
                if (!asked) {
                    asked = true; var record = App.Load(License.Record);
                    if (App.Str(record, "code") != "") try { until = License.Expiry(License.Ask(App.Str(record, "license_server"), "verify", App.Str(record, "code"))); } catch (Exception) { }
                }
                return until > DateTimeOffset.UtcNow;
            }
        }
    }
}

static class TrialAccess {
    static DateTimeOffset until = DateTimeOffset.MinValue;
    static string message = "Prova gratuita da avviare o da verificare con il server licenze.";
    internal static bool Allowed { get { return until > DateTimeOffset.UtcNow; } }
    internal static string Message { get { return Allowed ? "Prova gratuita attiva fino al " + App.Date(until.ToString("o")) : message; } }

    /// <summary>
    /// Starts or checks the trial of this computer with the licence server, which answers the date
    /// of the first start ("started"); the trial lasts 15 days from it. Failures throw with the
    /// message that Message shows afterwards.
    /// </summary>
    internal static string Refresh(bool start) {
        until = DateTimeOffset.MinValue;
        try {
            var answer = License.Confirmed(License.Ask(App.Str(App.Load(License.Settings), "license_server"), start ? "trial_start" : "trial_check", ""));
            DateTimeOffset first;
            if (!DateTimeOffset.TryParse(App.Str(answer, "started"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out first)) throw new IOException("Il server licenze non ha indicato l’inizio della prova.");
            if (first.AddDays(15) <= DateTimeOffset.UtcNow) throw new IOException("Prova gratuita scaduta il " + App.Date(first.AddDays(15).ToString("o")) + ". Inserisci il codice della licenza annuale.");
            until = first.AddDays(15);
            return Message + ".";
        } catch (Exception ex) { message = ex.Message; throw; }
    }
}
