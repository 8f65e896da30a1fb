using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class ToolsTests
{
    [Fact]
    public void LookupSendsOnlyThePrefixAndCountsTheMatchingSuffix()
    {
        string hash = ExposureCheck.Hash("password");
        // The hash has 40 hex digits. Only the first 5 (5BAA6) are sent in the path, and the other
        // 35 are matched against the reply lines.
        Assert.Equal("5BAA61E4C9B93F3F0682250B6CF8331B7EE68FD8", hash);
        var server = new LocalServer();
        string settings = App.Services, saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
        try
        {
            var services = App.Load(settings); services["pwned"] = server.Url;
            App.Save(settings, App.Json().Serialize(services));
            // The lines end in CRLF. The count after the colon can exceed int range, so it is read
            // as long.
            server.Reply = "0018A45C4D1DEF81644B54AB7F969B88D65:1\r\n1E4C9B93F3F0682250B6CF8331B7EE68FD8:3861493\r\n011053FD0102E94D6AE2F8B83D76FAF94F6:0";
            Assert.Equal(3861493L, ExposureCheck.Lookup(hash));
            // A padding line with the hash's own suffix and count 0 is absent, like a missing line.
            server.Reply = "1E4C9B93F3F0682250B6CF8331B7EE68FD8:0";
            Assert.Equal(0L, ExposureCheck.Lookup(hash));
            // A line with a different suffix gives 0.
            server.Reply = "0018A45C4D1DEF81644B54AB7F969B88D65:1";
            Assert.Equal(0L, ExposureCheck.Lookup(hash));
            server.Reply = "<html>errore</html>";
            // A reply that is not in suffix:count form throws.
            Assert.Throws<InvalidDataException>(() => ExposureCheck.Lookup(hash));
            Assert.All(server.Paths, p => Assert.Equal("/range/5BAA6", p));
            // All four lookups, the failing one included, sent only the prefix.
            Assert.Equal(4, server.Paths.Count);
        }
        finally
        {
            if (saved == null) File.Delete(settings); else File.WriteAllText(settings, saved);
            server.Dispose();
        }
    }

    [Fact]
    public void QueryEncodesTheWordsAndKeepsTheFilter()
    {
        // The words are trimmed and then percent-encoded as UTF-8: space becomes %20, & becomes
        // %26, à becomes %C3%A0, and ? becomes %3F.
        Assert.Equal("https://duckduckgo.com/?kp=1&q=gatti%20neri%20%26%20c%C3%A0ni%3F", BrowserSearch.Query(" gatti neri & càni? "));
        // Blank input is refused.
        Assert.Contains("parola", Assert.Throws<ArgumentException>(() => BrowserSearch.Query("  ")).Message);
    }

    [Fact]
    public void WebModuleExtractsTheFlatPageAndExtension()
    {
        var method = typeof(Dashboard).GetMethod("WebModule", BindingFlags.NonPublic | BindingFlags.Static);
        // WebModule is private, so it is called through reflection. It returns a new folder, which
        // is deleted afterwards.
        string dir = (string)method.Invoke(null, null);
        try
        {
            Assert.Equal(new[] { "check.html", "check.js", "content.js", "manifest.json" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            Assert.Contains("check.js", File.ReadAllText(Path.Combine(dir, "check.html")));
            Assert.Contains("\"check.js\", \"content.js\"", File.ReadAllText(Path.Combine(dir, "manifest.json")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
