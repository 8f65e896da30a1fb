using System;
using System.Threading;

static class MailScan {
    internal static string Files(string[] files, CancellationToken token, ScanProgress progress, string source) { throw new NotImplementedException("issue 6"); }
    internal static string Folder(string dir, CancellationToken token, ScanProgress progress) { throw new NotImplementedException("issue 6"); }
    internal static string Outlook(CancellationToken token, ScanProgress progress) { throw new NotImplementedException("issue 6"); }
}
sealed class MailGuard : IDisposable {
    internal static readonly string ResultPath = "", LogPath = "";
    internal MailGuard(Action<string, string> alert) { }
    internal string Status { get { return ""; } }
    internal void Start() { throw new NotImplementedException("issue 6"); }
    internal bool Drain(bool updateGate) { throw new NotImplementedException("issue 6"); }
    public void Dispose() { }
}
