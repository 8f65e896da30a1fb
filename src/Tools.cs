using System;

static class ExposureCheck {
    internal static string Hash(string password) { throw new NotImplementedException("issue 9"); }
    internal static long Lookup(string hash) { throw new NotImplementedException("issue 9"); }
}
static class BrowserSearch {
    internal static string Query(string text) { throw new NotImplementedException("issue 9"); }
    internal static void Open(string address) { throw new NotImplementedException("issue 9"); }
    internal static void StartPage() { throw new NotImplementedException("issue 9"); }
}
