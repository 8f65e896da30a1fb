/*
 * Main picks a mode from the first argument alone. Maintenance, folder and alert configuration,
 * scheduled scan, service, monitor, definition updates and install steps each run without a window
 * and return an exit code. No argument, --tray or --after-update opens the dashboard, and any
 * other argument returns 2. The dashboard path holds a per-user named mutex so only one dashboard
 * runs; a later plain launch signals the paired event so the running window is shown. Exceptions
 * that escape a mode are written to a file chosen by the command, and the process returns 1.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

static class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args)
    {
        // Registered before any other work so a later request for MediaDevices can be satisfied
        // from the embedded resource.
        AppDomain.CurrentDomain.AssemblyResolve += PortableAssembly.Resolve;
        // Clearing both switches lets System.IO on .NET Framework accept paths longer than the
        // classic limit.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them, so the
        // downloads made by the update commands can negotiate it.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        string command = args.Length == 0 ? "" : args[0];
        try
        {
            if (command == "--folder-maintenance")
            {
                // Failures here are recorded through FolderProtection.Record with event id 2104
                // and end with exit code 1, so they never reach the outer handler.
                try { FolderProtection.Maintenance(); return 0; }
                catch (Exception ex) { FolderProtection.Record(ex.Message, 2104, System.Diagnostics.EventLogEntryType.Error); return 1; }
            }
            if (command == "--configure-folder" && args.Length == 3)
            {
                // args[1] is Base64 of UTF-8 text, and the flag is true only for exactly "yes".
                // With any other argument count, this command falls through and exits with 2.
                try { FolderProtection.Configure(App.Utf.GetString(Convert.FromBase64String(args[1])), args[2] == "yes"); return 0; }
                catch (Exception ex) { MessageBox.Show(ex.Message, App.Name); return 1; }
            }
            if (command == "--configure-alerts")
            {
                TechnicianAlerts.Configure();
                return 0;
            }
            if (command == "--scheduled-scan")
            {
                try { ServerScanning.Run(); return 0; }
                catch (Exception ex) { FolderProtection.Record(ex.Message, 2111, System.Diagnostics.EventLogEntryType.Error); return 1; }
            }
            if (command == "--service") { ServiceBase.Run(new SecurityService()); return 0; }
            if (command == "--monitor") { new MonitorLoop().Run(); return 0; }
            if (command == "--update" || command == "--update-force")
            {
                // Both updates run even if the first throws. Each result or error becomes one line
                // of ultimo-aggiornamento.txt, and the exit code is 1 if either step failed.
                var forceUpdate = command.EndsWith("-force");
                var updateSucceeded = true;
                var lines = new StringBuilder();
                try { lines.AppendLine(RootkitCatalog.Update(forceUpdate)); }
                catch (Exception ex) { updateSucceeded = false; lines.AppendLine("LOLDrivers · aggiornamento rinviato: " + ex.Message); }
                try { lines.AppendLine(Engine.Update(forceUpdate)); }
                catch (Exception ex) { updateSucceeded = false; lines.AppendLine("ClamAV · " + ex.Message); }
                App.Save(System.IO.Path.Combine(App.Data, "ultimo-aggiornamento.txt"), lines.ToString());
                return updateSucceeded ? 0 : 1;
            }
            if (command == "--upgrade-installed") { InPlace.Apply(); return 0; }
            // Substring(2) drops the leading dashes, so Setup receives "prepare", "start" or
            // "remove".
            if (command == "--prepare" || command == "--start" || command == "--remove") { Provision.Setup(command.Substring(2)); return 0; }
            if (command == "--program-update") { Provision.UpdateProgram(); return 0; }
            // Both values are Base64-encoded UTF-8. Without exactly three arguments, control
            // reaches the rejection below and the exit code is 2.
            if (command == "--channel" && args.Length == 3)
            {
                Provision.SetChannel(App.Utf.GetString(Convert.FromBase64String(args[1])), App.Utf.GetString(Convert.FromBase64String(args[2])));
                return 0;
            }
            if (command != "" && command != "--tray" && command != "--after-update") return 2;
            // The user32 import is called only on Windows NT platforms.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            System.IO.Directory.CreateDirectory(App.Profile);
            // The user's SID makes the mutex and event names unique per user, and the Local\
            // prefix further limits them to the current session.
            var sid = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? System.Security.Principal.WindowsIdentity.GetCurrent().User.Value
                : Environment.UserName;
            var name = @"Local\RenveRio08-SERVER-" + sid;
            bool created;
            using (var once = new System.Threading.Mutex(true, name, out created))
            using (var open = new System.Threading.EventWaitHandle(
                false, System.Threading.EventResetMode.AutoReset, name + "-mostra"))
            {
                // Another dashboard already owns the mutex. A plain launch sets the event so that
                // instance shows itself; tray and after-update launches exit without disturbing
                // it.
                if (!created)
                {
                    if (command != "--tray" && command != "--after-update") open.Set();
                    return 0;
                }
                // Retiring the old monitor runs on the thread pool so it does not delay the
                // window.
                System.Threading.Tasks.Task.Run(Migration.RetireOldStartup);
                // The form starts hidden for --tray, and for --after-update only when
                // RestartSessions.StartHidden returns true. It receives the event so it can react
                // to later show requests.
                using (var form = new Dashboard(command == "--tray" ||
                    (command == "--after-update" && RestartSessions.StartHidden()), open))
                    Application.Run(form);
                // The mutex was created as owned by this thread, so it is released here on the
                // same thread once the message loop ends.
                once.ReleaseMutex();
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Update commands overwrite their status file with the error message, and
            // program-update or channel errors go to aggiornamento-programma.txt in the program
            // folder.
            if (command == "--update" || command == "--update-force")
                App.Save(System.IO.Path.Combine(App.Data, "ultimo-aggiornamento.txt"), ex.Message);
            else if (command == "--program-update" || command == "--channel")
                App.Save(System.IO.Path.Combine(App.Folder, "aggiornamento-programma.txt"), ex.Message);
            else if (command == "--upgrade-installed" || command == "--prepare" || command == "--start" || command == "--remove")
            {
                // The full exception is kept only when --start runs from the installation
                // directory. The message is also printed to the console for whoever launched the
                // step.
                if (command == "--start" && string.Equals(App.Folder, Provision.InstallDir, StringComparison.OrdinalIgnoreCase))
                    App.Log(System.IO.Path.Combine(App.Folder, "installazione-diagnostica.txt"), ex.ToString());
                Console.WriteLine(ex.Message);
                return 1;
            }
            else if (command == "--monitor" || command == "--service") App.Log(System.IO.Path.Combine(App.Data, "servizio.log"), ex.ToString());
            else
            {
                // Dashboard start-up failures are logged in the user profile and also shown in a
                // message box.
                App.Log(System.IO.Path.Combine(App.Profile, "avvio-ui.log"), ex.ToString());
                MessageBox.Show(ex.Message, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
