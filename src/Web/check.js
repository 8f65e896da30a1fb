// Phishing indicators of one web address, shared by check.html and the test extension.
// Returns the list of findings (empty when nothing was found), or null for an invalid address.
var BRANDS = ["paypal", "apple", "icloud", "microsoft", "outlook", "office365", "google", "gmail", "amazon", "facebook",
  "instagram", "whatsapp", "netflix", "ebay", "dhl", "poste", "bancoposta", "intesasanpaolo", "unicredit", "aruba", "inps", "agenziaentrate"];
var LOGIN_WORDS = ["login", "log-in", "signin", "sign-in", "accedi", "accesso", "account", "verify", "verifica", "password",
  "banca", "bank", "secure", "sicurezza", "aggiorna", "update", "conferma", "wallet"];

function phishingSigns(address) {
  var text = String(address).trim(), url;
  if (text === "") return null;
  if (!/^[a-z][a-z0-9+.-]*:/i.test(text)) text = "https://" + text;
  try { url = new URL(text); } catch (e) { return null; }
  var signs = [], host = url.hostname.toLowerCase(), whole = text.toLowerCase();
  if (url.username || url.password)
    signs.push("Contiene «@» prima del dominio: «" + url.username + "» non è il sito, il browser apre " + host + ".");
  if (/^\d+\.\d+\.\d+\.\d+$/.test(host) || host.charAt(0) === "[")
    signs.push("Il sito è un indirizzo IP numerico invece di un nome di dominio.");
  else if (host !== "") {
    var labels = host.split(".");
    if (labels.some(function (l) { return l.indexOf("xn--") === 0; }))
      signs.push("Il dominio usa caratteri internazionali (punycode) che possono imitare un nome noto.");
    // The registered name is the label before the public suffix; two-part suffixes such as co.uk are allowed for.
    var end = labels.length - 1;
    if (end >= 2 && labels[end].length === 2 && ["co", "com", "net", "org", "gov", "ac", "edu"].indexOf(labels[end - 1]) >= 0) end--;
    var name = labels[end - 1] || "";
    BRANDS.forEach(function (brand) {
      if (name !== brand && labels.slice(0, Math.max(end - 1, 0)).some(function (l) { return new RegExp("(^|[^a-z])" + brand + "([^a-z]|$)").test(l); }))
        signs.push("Il nome «" + brand + "» compare in un sottodominio di un altro dominio (" + labels.slice(end - 1).join(".") + ").");
    });
    if (labels.length > 4) signs.push("Troppi sottodomini (" + labels.length + " livelli) nel nome del sito.");
  }
  if (url.protocol === "http:" && LOGIN_WORDS.some(function (w) { return whole.indexOf(w) >= 0; }))
    signs.push("Pagina di accesso o di verifica su connessione non cifrata (http).");
  return signs;
}
