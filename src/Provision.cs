using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Installation steps and program updates. The setup is a ZIP of the program's folder; its
/// signature (RSA, SHA-256, PKCS#1 v1.5, raw bytes) sits beside it at the setup's address plus
/// ".sig". The release manifest is JSON {"version", "url"} with url relative to the manifest.
/// </summary>
static class Provision {
    internal const string Name = "RenveRioSecurityServer";
    internal static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenveRio", "SERVER"); } }
    internal static readonly RSAParameters Publisher = new RSAParameters { Modulus = Convert.FromBase64String(UpdateKey.Modulus), Exponent = Convert.FromBase64String(UpdateKey.Exponent) };
    static string Channel { get { return Path.Combine(App.Folder, "canale-programma.json"); } }
    static string Gate { get { return Path.Combine(InstallDir, "aggiornamento-in-corso.tmp"); } }
    const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// prepare: stops the installed service (open windows close on the gate file), copies this
    /// copy's files into InstallDir and registers the service. start: starts it and adds the
    /// start-up entry. remove: stops and deletes both.
    /// </summary>
    internal static void Setup(string mode) {
        Manager(mode);
        string exe = Path.Combine(InstallDir, Path.GetFileName(App.Exe));
        if (mode == "prepare") {
            Stop();
            // Open dashboards hold the program's files until they close on the gate, so the copy is
            // tried again for two minutes and the gate is kept fresh meanwhile.
            if (!App.Folder.Equals(InstallDir, StringComparison.OrdinalIgnoreCase))
                for (int tries = 0; ; tries++) try { Copy(App.Folder, InstallDir); break; }
                    catch (IOException) when (tries < 60) { App.Save(Gate, DateTime.UtcNow.ToString("o")); Thread.Sleep(2000); }
            string settings = " binPath= " + App.Quote(App.Quote(exe) + " --service") + " start= auto DisplayName= " + App.Quote(App.Name);
            if (Sc("create " + Name + settings, 1073) == 1073) Sc("config " + Name + settings);
        } else if (mode == "start") {
            Sc("start " + Name, 1056);
            using (RegistryKey run = Registry.LocalMachine.CreateSubKey(RunKey)) run.SetValue(App.Name, App.Quote(exe) + " --tray");
            File.Delete(Gate);
        } else if (mode == "remove") {
            Stop();
            Sc("delete " + Name, 1060);
            using (RegistryKey run = Registry.LocalMachine.CreateSubKey(RunKey)) run.DeleteValue(App.Name, false);
            File.Delete(Gate);
        } else throw new ArgumentException("Passaggio di installazione sconosciuto: " + mode);
    }

    /// <summary>
    /// The service control manager is reached through sc.exe; where there is none (Mono on Linux)
    /// the step ends here.
    /// </summary>
    internal static void Manager(string step) {
        string sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
        if (!Path.IsPathRooted(sc) || !File.Exists(sc))
            throw new PlatformNotSupportedException("Passaggio «" + step + "» interrotto: il gestore dei servizi di Windows (sc.exe) non è disponibile su questo sistema, il servizio " + Name + " non può essere registrato, avviato né rimosso.");
    }

    /// <summary>
    /// Runs sc.exe; exit codes other than 0 and the accepted ones throw with sc's own output.
    /// </summary>
    static int Sc(string arguments, params int[] accepted) {
        using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
            string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            if (p.ExitCode != 0 && !accepted.Contains(p.ExitCode)) throw new InvalidOperationException("sc " + arguments + " · " + output.Trim());
            return p.ExitCode;
        }
    }

    static void Stop() {
        App.Save(Gate, DateTime.UtcNow.ToString("o"));
        // 1060: not installed, 1062: not running.
        if (Sc("stop " + Name, 1060, 1062) == 1060) return;
        using (ServiceController service = new ServiceController(Name)) service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
    }

    static void Copy(string from, string to) {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Downloads the setup from the custom channel (its server certificate pinned) or from the
    /// release manifest, refuses it unless UpdateKey's signature holds, unpacks it into a fresh
    /// folder and starts the new copy there, which installs itself in place (InPlace.Apply).
    /// </summary>
    internal static void UpdateProgram() {
        Dictionary<string, object> channel = App.Load(Channel);
        string pin = App.Str(channel, "cert_sha256");
        Uri setup;
        if (App.Str(channel, "url") != "") setup = new Uri(App.Str(channel, "url"));
        else { Uri manifest = Release(); setup = new Uri(manifest, App.Str(Manifest(manifest), "url")); }
        byte[] data = Download(setup, pin), signature = Download(new Uri(setup.AbsoluteUri + ".sig"), pin);
        if (!Signed(data, signature, Publisher)) throw new CryptographicException("Setup rifiutato: la firma di " + setup + " non corrisponde alla chiave di aggiornamento di " + App.Name + ". Nulla è stato installato.");
        string folder = Path.Combine(Path.GetTempPath(), "RenveRio-" + Guid.NewGuid().ToString("N"));
        try {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(data)))
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name != "")) {
                    string target = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream from = entry.Open()) using (FileStream to = File.Create(target)) from.CopyTo(to);
                }
            // This updater runs from the installed RenveRio.exe, which Windows does not let the new
            // copy overwrite while it runs: so it starts the new copy and exits without waiting, and
            // the unpacked folder stays for the new copy to run from.
            using (Process.Start(new ProcessStartInfo(Path.Combine(folder, Path.GetFileName(App.Exe)), "--upgrade-installed") { UseShellExecute = false, CreateNoWindow = true })) { }
        } catch { if (Directory.Exists(folder)) Directory.Delete(folder, true); throw; }
    }

    internal static bool Signed(byte[] data, byte[] signature, RSAParameters key) {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.ImportParameters(key);
            try { return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
            catch (CryptographicException) { return false; }
        }
    }

    /// <summary>
    /// Administrator only. An empty address removes the custom channel, so the public one is used.
    /// </summary>
    internal static void SetChannel(string url, string certSha256) {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Solo un amministratore può cambiare il canale degli aggiornamenti.");
        if (url.Trim() == "") { File.Delete(Channel); return; }
        Uri address = TechnicianAlerts.Destination(url);
        string hash = certSha256.Trim().ToLowerInvariant();
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new ArgumentException("L’impronta SHA-256 del certificato deve avere 64 cifre esadecimali.");
        App.Save(Channel, App.Json().Serialize(new { url = address.AbsoluteUri, cert_sha256 = hash }));
    }

    /// <summary>
    /// The version in the release manifest, with at least three parts. Each check leaves its
    /// outcome in ReleaseChannel.StatusFile.
    /// </summary>
    internal static Version PublishedVersion() {
        try {
            Version v;
            if (!Version.TryParse(App.Str(Manifest(Release()), "version"), out v)) throw new InvalidDataException("Il manifesto di rilascio non indica una versione valida.");
            if (v.Build < 0) v = new Version(v.Major, v.Minor, 0);
            App.Save(ReleaseChannel.StatusFile, "Ultima verifica " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · versione pubblicata " + v);
            return v;
        } catch (Exception ex) { App.Save(ReleaseChannel.StatusFile, "Ultima verifica " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " non riuscita · " + ex.Message); throw; }
    }

    /// <summary>
    /// The public channel has no address built in: it comes from "release" in App.Data/servizi.json.
    /// </summary>
    static Uri Release() {
        string settings = App.Services, address = App.Str(App.Load(settings), "release");
        if (address == "") throw new InvalidOperationException("Canale di rilascio non configurato: manca l’indirizzo del manifesto («release» in " + settings + ").");
        return new Uri(address);
    }

    static Dictionary<string, object> Manifest(Uri address) {
        return App.Json().DeserializeObject(App.Utf.GetString(Download(address, ""))) as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    static byte[] Download(Uri address, string pin) {
        WebRequest request = WebRequest.Create(address);
        HttpWebRequest web = request as HttpWebRequest;
        // A pinned server certificate is accepted only by its SHA-256, whatever its chain says.
        if (web != null && pin != "") web.ServerCertificateValidationCallback = (s, cert, chain, errors) => {
            using (SHA256 sha = SHA256.Create()) return cert != null && App.Hex(sha.ComputeHash(cert.GetRawCertData())).Equals(pin, StringComparison.OrdinalIgnoreCase);
        };
        try {
            using (WebResponse response = request.GetResponse()) using (Stream stream = response.GetResponseStream()) using (MemoryStream copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
        } catch (WebException ex) { throw new IOException("Download non riuscito da " + address + " · " + ex.Message, ex); }
    }
}

static class InPlace {
    /// <summary>
    /// Run from a new copy of the program (the unpacked setup): replaces the installed copy and
    /// starts it again, then reopens the window.
    /// </summary>
    internal static void Apply() {
        Provision.Manager("upgrade-installed");
        string installed = Path.Combine(Provision.InstallDir, Path.GetFileName(App.Exe));
        if (App.Folder.Equals(Provision.InstallDir, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("L’aggiornamento va avviato dalla copia nuova, non da " + Provision.InstallDir + ".");
        if (!File.Exists(installed)) throw new FileNotFoundException("Nessuna installazione da aggiornare in " + Provision.InstallDir + ".");
        Provision.Setup("prepare");
        using (Process p = Process.Start(new ProcessStartInfo(installed, "--start") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
            string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("Avvio dopo l’aggiornamento non riuscito · " + output.Trim());
        }
        using (Process.Start(installed, "--after-update")) { }
    }
}

sealed class ReleaseChannel {
    internal static readonly string StatusFile = Path.Combine(App.Profile, "versione-pubblicata.txt");
    internal Version Version; internal bool IsNewer;
    internal static ReleaseChannel Latest() {
        Version published = Provision.PublishedVersion();
        return new ReleaseChannel { Version = published, IsNewer = published > typeof(ReleaseChannel).Assembly.GetName().Version };
    }
}
