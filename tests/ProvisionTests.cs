using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

public class ProvisionTests
{
    [Fact]
    public void OnlyTheUpdateKeysSignaturePasses()
    {
        byte[] setup = App.Utf.GetBytes("setup di prova");
        // The throwaway key signs correctly for itself, but its signature must fail against the
        // Publisher key.
        using (var throwAway = new RSACryptoServiceProvider(2048))
        {
            byte[] signature = throwAway.SignData(setup, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.False(Provision.Signed(setup, signature, Provision.Publisher));
            Assert.True(Provision.Signed(setup, signature, throwAway.ExportParameters(false)));
            // Flipping one bit of the data must break the signature.
            setup[0] ^= 1;
            Assert.False(Provision.Signed(setup, signature, throwAway.ExportParameters(false)));
        }
    }

    [Fact]
    public void LatestComparesVersionsByNumber()
    {
        // The real settings and status files are changed, so both are saved and put back in
        // finally.
        string settings = App.Services, kept = File.Exists(settings) ? File.ReadAllText(settings) : null;
        string status = ReleaseChannel.StatusFile, keptStatus = File.Exists(status) ? File.ReadAllText(status) : null;
        string manifest = Path.Combine(Path.GetTempPath(), "manifesto-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var values = App.Load(settings);
            // A file URI makes Latest read the manifest from disk.
            values["release"] = new Uri(manifest).AbsoluteUri;
            App.Save(settings, App.Json().Serialize(values));
            Func<string, ReleaseChannel> published = v => { File.WriteAllText(manifest, "{\"version\":\"" + v + "\",\"url\":\"setup.zip\"}"); return ReleaseChannel.Latest(); };
            // Compared as text, 0.10.10 sorts before 0.10.5. Compared by number, 10 > 5, so
            // 0.10.10 is newer while 0.10.5 is not.
            ReleaseChannel r = published("0.10.10");
            Assert.True(r.IsNewer);
            Assert.Equal("0.10.10", r.Version.ToString());
            Assert.False(published("0.10.5").IsNewer);
            // "0.11" gets its missing build part filled with 0, so ToString(3) gives 0.11.0.
            Assert.Equal("0.11.0", published("0.11").Version.ToString(3));
            Assert.Contains("versione pubblicata 0.11.0", File.ReadAllText(status));
        }
        finally
        {
            File.Delete(manifest);
            if (kept == null) File.Delete(settings); else File.WriteAllText(settings, kept);
            if (keptStatus == null) File.Delete(status); else File.WriteAllText(status, keptStatus);
        }
    }

    [Fact]
    public void ChannelCommandChecksAddressAndHash()
    {
        string channel = Path.Combine(App.Folder, "canale-programma.json"), reason = Path.Combine(App.Folder, "aggiornamento-programma.txt");
        string hash = new string('a', 63) + "F";
        // Main is non-public, so it is called through reflection. Both arguments are passed as
        // base64 of UTF-8.
        Func<string, string, object> run = (url, sha) => typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] {
            new[] { "--channel", Convert.ToBase64String(App.Utf.GetBytes(url)), Convert.ToBase64String(App.Utf.GetBytes(sha)) } });
        try
        {
            // An http address and a 63-digit hash are refused with exit code 1. The reason goes to
            // a file, and the channel is not written.
            Assert.Equal(1, run("http://aggiornamenti.example/setup.zip", hash));
            Assert.Contains("HTTPS", File.ReadAllText(reason));
            Assert.Equal(1, run("https://aggiornamenti.example/setup.zip", hash.Substring(1)));
            Assert.Contains("64 cifre", File.ReadAllText(reason));
            Assert.False(File.Exists(channel));
            Assert.Equal(0, run("https://aggiornamenti.example/setup.zip", hash));
            var saved = App.Load(channel);
            Assert.Equal("https://aggiornamenti.example/setup.zip", App.Str(saved, "url"));
            // The hash is stored in lower case.
            Assert.Equal(hash.ToLowerInvariant(), App.Str(saved, "cert_sha256"));
            // An empty address and hash remove the channel.
            Assert.Equal(0, run("", ""));
            Assert.False(File.Exists(channel));
        }
        finally { File.Delete(channel); File.Delete(reason); }
    }
}
