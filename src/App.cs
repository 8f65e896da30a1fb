using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Paths and small helpers shared by the window, the service, the monitor and the command-line
/// runs. Data is machine-wide (service, monitor and every user's window read it); Profile belongs to
/// the user who runs the window.
/// </summary>
static partial class App
{
    internal const string Name = "RenveRio Security SERVER";
    internal static readonly string Exe = typeof(App).Assembly.Location;
    internal static readonly string Folder = Path.GetDirectoryName(Exe);
    internal static readonly string Shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenveRio");
    internal static readonly string Data = Path.Combine(Shared, "SERVER");
    /// <summary>Optional service addresses (JSON object) that point the program at other servers.</summary>
    internal static readonly string Services = Path.Combine(Data, "servizi.json");
    internal static readonly string Profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenveRio", "SERVER");
    internal static readonly Encoding Utf = new UTF8Encoding(false);

    internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

    /// <summary>
    /// A missing, unreadable or non-object file gives an empty dictionary, so callers test Count.
    /// </summary>
    internal static Dictionary<string, object> Load(string path)
    {
        try { return Json().DeserializeObject(File.ReadAllText(path, Utf)) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        catch (Exception) { return new Dictionary<string, object>(); }
    }

    internal static IEnumerable<object> Items(object value) { return value as object[] ?? (value as System.Collections.IEnumerable ?? new object[0]).Cast<object>(); }

    internal static string Str(Dictionary<string, object> values, string key)
    {
        object value;
        return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    internal static string Read(string path, string fallback)
    {
        try { return File.ReadAllText(path, Utf); }
        catch (FileNotFoundException) { return fallback; }
        catch (DirectoryNotFoundException) { return fallback; }
    }

    internal static void Save(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text, Utf);
    }

    /// <summary>
    /// Each line starts with "[yyyy-MM-dd HH:mm:ss]", so sorting lines by text sorts them by time.
    /// </summary>
    internal static void Log(string path, string line)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        lock (typeof(App)) File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, Utf);
    }

    internal static string[] Tail(string path, int count)
    {
        try
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Utf))
            {
                var lines = new Queue<string>(); string line;
                while ((line = reader.ReadLine()) != null) { if (line.Length == 0) continue; lines.Enqueue(line); if (lines.Count > count) lines.Dequeue(); }
                return lines.ToArray();
            }
        }
        catch (FileNotFoundException) { return new string[0]; }
        catch (DirectoryNotFoundException) { return new string[0]; }
    }

    /// <summary>
    /// The start of the current boot, to the minute. "boot:" pauses carry it and end when it changes.
    /// </summary>
    internal static string Boot()
    {
        var up = TimeSpan.FromSeconds(System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency);
        var start = DateTime.UtcNow - up;
        return new DateTime(start.Ticks - start.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).ToString("o");
    }

    /// <summary>
    /// pausa.txt holds "manual", "boot:" with the boot it was set in, or the date the pause ends.
    /// A missing file or any other text means no pause.
    /// </summary>
    internal static bool Paused()
    {
        string pause = Read(Path.Combine(Data, "pausa.txt"), "").Trim(); DateTimeOffset until, boot;
        if (pause == "manual") return true;
        // The boot start is measured again on every call, so a minute of drift is allowed.
        if (pause.StartsWith("boot:")) return DateTimeOffset.TryParse(pause.Substring(5), out boot) && Math.Abs((DateTimeOffset.Parse(Boot()) - boot).TotalMinutes) <= 1;
        return DateTimeOffset.TryParse(pause, out until) && DateTimeOffset.Now < until;
    }

    internal static string Hash(string file)
    {
        using (var sha = SHA256.Create())
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            return Hex(sha.ComputeHash(stream));
    }

    internal static string HashText(string text) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Utf.GetBytes(text))); }

    internal static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }

    /// <summary>
    /// One argument for a Windows command line: backslashes before a quote are doubled, quotes are
    /// escaped, and the whole is quoted when it is empty or holds spaces or quotes.
    /// </summary>
    internal static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return argument;
        var result = new StringBuilder("\""); int slashes = 0;
        foreach (char c in argument)
        {
            if (c == '\\') { slashes++; continue; }
            result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c); slashes = 0;
        }
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    internal static string Date(string text)
    {
        DateTimeOffset value;
        return DateTimeOffset.TryParse(text, out value) ? value.ToLocalTime().ToString("dd/MM/yyyy") : text;
    }
}

/// <summary>
/// A volume or portable device as the window offers it and the scans follow it. Removed,
/// PromptHandled and DeepRequested change while it is offered, so they are plain fields.
/// </summary>
sealed class DataDevice
{
    internal string Id = "", Path = "", Label = "";
    internal bool Portable, Internal;
    internal volatile bool Removed, PromptHandled, DeepRequested;
}
