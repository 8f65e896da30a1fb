using System;

static class Provision {
    internal const string Name = "RenveRioSecurityServer";
    internal static string InstallDir { get { throw new NotImplementedException("issue 8"); } }
    internal static void Setup(string mode) { throw new NotImplementedException("issue 8"); }
    internal static void UpdateProgram() { throw new NotImplementedException("issue 8"); }
    internal static void SetChannel(string url, string certSha256) { throw new NotImplementedException("issue 8"); }
    internal static Version PublishedVersion() { throw new NotImplementedException("issue 8"); }
}
static class InPlace {
    internal static void Apply() { throw new NotImplementedException("issue 8"); }
}
sealed class ReleaseChannel {
    internal static readonly string StatusFile = "";
    internal Version Version; internal bool IsNewer;
    internal static ReleaseChannel Latest() { throw new NotImplementedException("issue 8"); }
}
