using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

sealed class CanvasView : Control {
    internal Dictionary<string, int[]> LayoutMap { get { throw new NotImplementedException("issue 3"); } }
    internal Action<string> SelectItem; internal Action DragTitle;
    internal string Page, State, Definitions, LicenseText, Report; internal bool Active, Licensed;
    internal Rectangle Scaled(string key) { throw new NotImplementedException("issue 3"); }
}
sealed class ChoiceNotice : Form {
    internal ChoiceNotice(string caption, string text, string accept, string decline, bool update, Action onAccept) { throw new NotImplementedException("issue 3"); }
}
sealed class MailPopup : Form {
    internal MailPopup(string title, string message) { throw new NotImplementedException("issue 3"); }
}
sealed class AttachmentList {
    internal IEnumerable<DataDevice> Available { get { throw new NotImplementedException("issue 3"); } }
    internal void Update(List<DataDevice> devices) { throw new NotImplementedException("issue 3"); }
    internal DataDevice Next() { throw new NotImplementedException("issue 3"); }
    internal void Unplug(int mask) { throw new NotImplementedException("issue 3"); }
}
static class RestartSessions {
    internal static void Remember(bool visible) { throw new NotImplementedException("issue 3"); }
    internal static bool StartHidden() { throw new NotImplementedException("issue 3"); }
}
