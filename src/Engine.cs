using System;
using System.Collections.Generic;
using System.Threading;

static class Engine {
    internal static bool Ready { get { throw new NotImplementedException("issue 4"); } }
    internal static string State { get { throw new NotImplementedException("issue 4"); } }
    internal static int Scan(string path, bool pathIsFileList, Func<bool> cancel, out string found, bool unused1, ScanProgress progress, bool unused2) { throw new NotImplementedException("issue 4"); }
    internal static int ScanQuick(List<string> files, Func<bool> cancel, out string detail, ScanProgress progress) { throw new NotImplementedException("issue 4"); }
    internal static string Update(bool force) { throw new NotImplementedException("issue 4"); }
}
static class RootkitCatalog {
    internal static HashSet<string> Load() { throw new NotImplementedException("issue 4"); }
    internal static bool Candidate(string extension) { throw new NotImplementedException("issue 4"); }
    internal static string Update(bool force) { throw new NotImplementedException("issue 4"); }
    internal static string Scan(CancellationToken token, ScanProgress progress) { throw new NotImplementedException("issue 4"); }
}
static class QuickMedia {
    internal static List<T> Select<T>(T root, Func<T, IEnumerable<T>> children, Func<T, bool> isDirectory, Func<T, string> name, Func<T, long> length, Func<T, bool> unusable, Func<bool> cancel, out int errors) { throw new NotImplementedException("issue 4"); }
}
static class StorageVolumes {
    internal static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
    internal static List<DataDevice> Snapshot() { throw new NotImplementedException("issue 4"); }
    internal static string Identity(string root) { throw new NotImplementedException("issue 4"); }
    internal static bool Trusted(string id) { throw new NotImplementedException("issue 4"); }
    internal static void ObserveForMonitor(List<DataDevice> devices) { throw new NotImplementedException("issue 4"); }
    internal static string MonitorPath(string path) { throw new NotImplementedException("issue 4"); }
    internal static bool CanMonitor(string path) { throw new NotImplementedException("issue 4"); }
}
