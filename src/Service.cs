using System;
using System.Diagnostics;
using System.ServiceProcess;

static partial class App {
    internal static string Command(string command, int timeoutMs) { throw new NotImplementedException("issue 5"); }
}
sealed class SecurityService : ServiceBase {
}
static class FolderProtection {
    internal static string Folder { get { throw new NotImplementedException("issue 5"); } }
    internal static readonly string Report = "", SnapshotReport = "";
    internal static void Configure(string folder, bool snapshots) { throw new NotImplementedException("issue 5"); }
    internal static void Maintenance() { throw new NotImplementedException("issue 5"); }
    internal static bool Due(string marker, DateTime now) { throw new NotImplementedException("issue 5"); }
    internal static void Mark(string marker, DateTime now) { throw new NotImplementedException("issue 5"); }
    internal static void Record(string message, int id, EventLogEntryType type) { throw new NotImplementedException("issue 5"); }
}
