using System;
using System.Collections.Generic;

sealed class License {
    internal Dictionary<string, object> Values { get { throw new NotImplementedException("issue 7"); } }
    internal bool Active { get { throw new NotImplementedException("issue 7"); } }
    internal void Addresses(string server, string extra) { throw new NotImplementedException("issue 7"); }
    internal string Call(bool activate, string code) { throw new NotImplementedException("issue 7"); }
    internal string Receipt(bool write) { throw new NotImplementedException("issue 7"); }
    internal string Extra() { throw new NotImplementedException("issue 7"); }
}
static class LicenseAccess {
    internal static bool PaidAllowed { get { throw new NotImplementedException("issue 7"); } }
}
static class TrialAccess {
    internal static bool Allowed { get { throw new NotImplementedException("issue 7"); } }
    internal static string Message { get { throw new NotImplementedException("issue 7"); } }
    internal static string Refresh(bool start) { throw new NotImplementedException("issue 7"); }
}
