using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Timer=System.Windows.Forms.Timer;
internal sealed class Dashboard : Form {
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr handle,int msg,IntPtr wp,IntPtr lp);
    private readonly CanvasView canvas=new CanvasView();
    private readonly Panel detail=new Panel();
    private readonly FlowLayoutPanel pages=new FlowLayoutPanel();
    private readonly NotifyIcon tray;
    private readonly License license=new License();
    private readonly Font h1=Ink.Font(23,FontStyle.Bold);
    private readonly Font heading=Ink.Font(13,FontStyle.Bold);
    private readonly Font normal=Ink.Font(10.5f,FontStyle.Regular);
    private readonly Font small=Ink.Font(9,FontStyle.Regular);
    private readonly Timer timer;
    private readonly EventWaitHandle bring;
    private readonly string lastScan=Path.Combine(App.Profile,"ultima-scansione.json");
    private readonly string history=Path.Combine(App.Profile,"events.log");
    private readonly string alerts=Path.Combine(App.Data,"realtime-alerts.log");
    private volatile string status="";
    private string page="Panoramica",report="",note="",jobTitle="",receipt="",scanTitle="",scanFailure="";
    private int ticks;
    private bool exiting,updating;
    private CancellationTokenSource cancel;
    private Panel titleRule;
    private readonly List<Card> cards=new List<Card>();
    private readonly List<FlowLayoutPanel> buttonRows=new List<FlowLayoutPanel>();
    private Label feedback,scanPhase,scanDetail;
    private ScanBar scanBar;
    private ScanProgress scanProgress;
    private readonly MailGuard mailGuard;
    private MailPopup mailPopup;
    private Label mailStatus;
    private TextBox output,server,code,extra;
    private readonly AttachmentList volumes=new AttachmentList();
    private readonly AttachmentList portable=new AttachmentList();
    private bool listingVolumes,listingPortable;
    private DateTime nextDevices=DateTime.MinValue;
    private bool checkingRelease;
    private DateTime nextRelease=DateTime.MinValue;
    private int deviceChange;
    private string announcedVersion="";
    private ChoiceNotice deviceNotice,updateNotice;
    private DataDevice offered,activeMedia;
    private bool startNotices,updateFromWindow;
    private DateTime lastForegroundCheck=DateTime.MinValue;
    private readonly Queue<KeyValuePair<DataDevice,bool>> accepted=new Queue<KeyValuePair<DataDevice,bool>>();
    private readonly Queue<KeyValuePair<DataDevice,string>> quickResults=new Queue<KeyValuePair<DataDevice,string>>();
    internal Dashboard(bool startHidden,EventWaitHandle signal){
        bring=signal;Text=App.Name;Name="RenveRioSecurity";Font=normal;DoubleBuffered=true;
        FormBorderStyle=FormBorderStyle.None;
        AutoScaleMode=AutoScaleMode.None;
        Icon=new Icon(Path.Combine(App.Folder,"RenveRio.ico"));
        StartPosition=FormStartPosition.CenterScreen;
        Rectangle area=Screen.PrimaryScreen.WorkingArea;
        int width=Math.Min(1180,(int)(area.Width*0.94));
        // Height follows the aspect ratio of the layout's "size" entry, capped at 94% of the work
        // area. Example: width 1180 with a 1180×720 layout gives 720, unless 94% of the screen
        // height is smaller.
        ClientSize=new Size(width, Math.Min((int)((double)width*canvas.LayoutMap["size"][1]/canvas.LayoutMap["size"][0]), (int)(area.Height*0.94)));
        // Each minimum is clamped to the work area so the window can still fit on screens smaller
        // than 800×490.
        MinimumSize=new Size(Math.Min(800,area.Width),Math.Min(490,area.Height));
        MaximizedBounds=area;
        Controls.Add(canvas);
        canvas.SelectItem=Navigate;
        // WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2), sent after ReleaseCapture, makes Windows
        // treat the press as a caption drag. That lets the borderless form be moved from the
        // canvas title area.
        canvas.DragTitle=delegate(){
            if(Environment.OSVersion.Platform==PlatformID.Win32NT){ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);}
        };
        detail.BackColor=Ink.Pale;Controls.Add(detail);detail.BringToFront();detail.Visible=false;
        detail.Padding=new Padding(20,12,16,8);
        pages.Dock=DockStyle.Fill;pages.FlowDirection=FlowDirection.TopDown;pages.AutoScroll=true;
        pages.WrapContents=false;pages.BackColor=Ink.Pale;
        detail.Controls.Add(pages);
        // Minimizing hides the form, so the app then lives only in the tray. ShowApp restores
        // WindowState when it is brought back.
        Resize+=delegate{Place();if(WindowState==FormWindowState.Minimized)Hide();};
        ContextMenuStrip menu=new ContextMenuStrip();
        menu.Items.Add("Apri "+App.Name,null,delegate{ShowApp();});
        menu.Items.Add("Protezione e pausa",null,delegate{ShowApp();Open("Protezione");});
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Esci dall’interfaccia",null,delegate{
            // Exit is refused while an operation holds cancel. The window is shown so the note is
            // visible.
            if(cancel!=null){ShowApp();SetNote("Annulla o completa l’operazione prima di uscire.");return;}
            exiting=true;Close();
        });
        tray=new NotifyIcon{Icon=Icon,Text=App.Name,ContextMenuStrip=menu,Visible=true};
        mailGuard=new MailGuard(delegate(string title,string message){
            if(!IsHandleCreated||IsDisposed)return;
            try{BeginInvoke(new Action(delegate{
                if(IsDisposed)return;
                if(mailPopup!=null&&!mailPopup.IsDisposed)mailPopup.Close();
                mailPopup=new MailPopup(title,message);
                mailPopup.Show();
            }));}catch(InvalidOperationException){}
        });
        tray.DoubleClick+=delegate{ShowApp();};
        // A user close only hides the window. Real closing needs exiting=true, which is set by the
        // tray "Esci" item or by the update gate in TickUi.
        FormClosing+=delegate(object o,FormClosingEventArgs e){if(!exiting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};
        KeyPreview=true;
        KeyDown+=delegate(object o,KeyEventArgs e){if(e.KeyCode==Keys.Escape&&page!="Panoramica"){Open("Panoramica");e.Handled=true;}};
        timer=new Timer{Interval=500};
        timer.Tick+=delegate{TickUi();};
        timer.Start();
        // A hidden start uses Opacity 0 so Shown still fires (and starts notices, mail guard and
        // layout) without a visible flash. The Shown handler then hides the form and restores
        // opacity.
        if(startHidden)Opacity=0;
        // startNotices is set here, so device and release notices never run before the form has
        // been shown once. The licence page opens automatically only for a visible start with no
        // active or paid licence.
        Shown+=delegate{startNotices=true;NoticeTick();mailGuard.Start();Place();RefreshHome();if(!startHidden&&!license.Active&&!LicenseAccess.PaidAllowed)Open("Licenza");if(startHidden){Hide();Opacity=1;}};
    }
    private void ShowApp(){Show();Opacity=1;if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();BringToFront();}
    private void Place(){
        if(ClientSize.Width<20||ClientSize.Height<20)return;
        detail.Bounds=canvas.Scaled("details");
        WidthCards();
    }
    private void WidthCards(){
        int width=Math.Max(220,pages.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-10);
        if(titleRule!=null&&!titleRule.IsDisposed)titleRule.Width=Math.Min(54,width);
        foreach(Card card in cards){card.MinimumSize=new Size(width,0);card.MaximumSize=new Size(width,0);foreach(Control child in card.Controls){if(child is Label)child.MaximumSize=new Size(width-36,0);else if(child is InputFrame||child is ScanBar)child.Width=width-card.Padding.Horizontal-4;}}
        foreach(FlowLayoutPanel row in buttonRows){row.MaximumSize=new Size(width-36,0);row.MinimumSize=new Size(0,0);}
    }
    private void TickUi(){
        try{
            // bring is checked with a zero timeout, so the UI timer never blocks. It is signalled
            // from outside to bring this instance forward. A foreground request forces a release
            // check, but at most once every 5 minutes and never while one is running.
            if(bring.WaitOne(0)){ShowApp();if(!checkingRelease&&DateTime.UtcNow-lastForegroundCheck>TimeSpan.FromMinutes(5)){lastForegroundCheck=DateTime.UtcNow;nextRelease=DateTime.MinValue;}}NoticeTick();
            // With the 500 ms interval, ticks%4 means the update gate and the home refresh run
            // about every 2 seconds.
            if(++ticks%4==0){
                string gateFile=Path.Combine(App.Folder,"aggiornamento-in-corso.tmp");
                // The gate file counts only if it was written within the last 2 minutes, so an old
                // leftover file never triggers a close.
                bool updateGate=File.Exists(gateFile)&&DateTime.UtcNow-File.GetLastWriteTimeUtc(gateFile)<TimeSpan.FromMinutes(2);
                bool mailContent=mailGuard.Drain(updateGate);
                // During an update the dashboard closes itself only when no job runs, Drain
                // reported mail content, and the window is hidden or on one of the listed pages.
                // Other pages, such as Licenza or Aggiornamenti, keep it open.
                if(updateGate&&cancel==null&&mailContent&&(!Visible||page=="Panoramica"||page=="Scansioni"||page=="Attività"||page=="Protezione email"||page=="Anti-rootkit")){
                    // Remember stores whether the window should come back visible. That is true if
                    // it is visible now, or if the update was started from the window even though
                    // CheckProgramNow then hid it.
                    RestartSessions.Remember(Visible||updateFromWindow);exiting=true;Close();return;
                }
                RefreshHome();
            }
            // status is volatile because it can be written off the UI thread. It is copied to the
            // feedback label only while a job runs.
            if(cancel!=null&&status!=""&&feedback!=null)feedback.Text=status;
            RefreshScanProgress();
            if(mailStatus!=null&&!mailStatus.IsDisposed)mailStatus.Text=mailGuard.Status;
            if(updating){
                string result=App.Read(Path.Combine(App.Data,"aggiornamento.txt"),"").Trim();
                // Polling stops only on the exact texts OK or ERRORE. Any other content, including
                // a missing file, keeps updating true.
                if(result=="OK"||result=="ERRORE"){
                    updating=false;SetNote(result=="OK"?"Controllo aggiornamenti completato.":"Aggiornamento da verificare.");
                    SetReport(App.Read(Path.Combine(App.Data,"ultimo-aggiornamento.txt"),""));
                }
            }
        }catch(Exception ex){SetNote(ex.Message);}
    }
    private void RefreshHome(){
        Dictionary<string,object> status=App.Load(Path.Combine(App.Data,"monitor-heartbeat-SERVER.json"));
        DateTimeOffset seen;int watchers;
        bool paused=App.Paused(),serviceOk=false;
        // The monitor counts as active only when not paused, the heartbeat carries version 0.10.5,
        // its utc is under 30 seconds old, and watchers is above zero. Only then is the service
        // status queried.
        if(!paused&&App.Str(status,"version")=="0.10.5"&&DateTimeOffset.TryParse(App.Str(status,"utc"),out seen)&&DateTimeOffset.UtcNow-seen<TimeSpan.FromSeconds(30)&&Int32.TryParse(App.Str(status,"watchers"),out watchers)&&watchers>0){
            try{
                // Any failure to query the service leaves serviceOk false, and the home shows the
                // monitor as inactive.
                using(ServiceController service=new ServiceController(Provision.Name))serviceOk=service.Status==ServiceControllerStatus.Running;
            }catch{}
        }
        canvas.Active=serviceOk;canvas.State=paused?"Monitor in pausa":"Monitor inattivo";
        canvas.Definitions=Engine.Ready?"●  Firme ufficiali ClamAV":"○  Firme da scaricare";
        canvas.Licensed=license.Active||LicenseAccess.PaidAllowed||TrialAccess.Allowed;
        canvas.LicenseText=license.Active?("Licenza attiva fino al "+App.Date(App.Str(license.Values,"expires"))):(LicenseAccess.PaidAllowed?"Licenza annuale attiva su questo computer":TrialAccess.Message);
        if(!canvas.Licensed)canvas.State="Attiva la prova o la licenza";
        // The last 3 lines of each log are merged and sorted descending by text with leading '['
        // trimmed. This orders by date only if the lines start with a sortable timestamp. The top
        // 3 are kept.
        string[] events=App.Tail(history,3).Concat(App.Tail(Path.Combine(App.Data,"servizio.log"),3)).OrderByDescending(l=>l.TrimStart('[')).Take(3).ToArray();
        canvas.Report=events.Length==0?"Nessuna attività registrata":String.Join("\n",events);
        // While a scan with progress runs, the home report shows its title and current phase
        // instead of the log lines.
        if(scanProgress!=null&&cancel!=null){ScanProgress.View progress=scanProgress.Read();canvas.Report=scanTitle+"\n"+progress.Head+"\nApri avanzamento";}
        tray.Text=App.Name+" · "+(paused?"in pausa":serviceOk?"monitor attivo":"monitor inattivo");
        canvas.Invalidate();
    }
    private void Navigate(string key){
        switch(key){
            case "minimize":case "close":Hide();break;
            case "maximize":WindowState=WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;break;
            case "home":Open("Panoramica");break;
            case "scans":Open("Scansioni");break;
            case "reportHit":if(scanProgress!=null&&cancel!=null)Open("Scansioni");else Open("Attività");break;
            case "activity":Open("Attività");break;
            case "licenseHit":case "license":Open("Licenza");break;
            case "check":case "status":Open("Protezione");break;
            // The page is read before Open changes it. An update check starts only when the button
            // is pressed from the home page.
            case "update":bool atHome=page=="Panoramica";Open("Aggiornamenti");if(atHome)CheckUpdate();break;
            // Open sends a user without a licence to Licenza; the scan starts only where Scansioni opened.
            case "scan":Open("Scansioni");if(page=="Scansioni")Scan(Path.GetPathRoot(Environment.SystemDirectory),"Scansione disco");break;
        }
    }
    /// <summary>
    /// Cached control references are cleared before the controls are disposed, so later timer ticks
    /// never write to disposed labels. Controls are removed one at a time and disposed, because
    /// Clear alone would not release them.
    /// </summary>
    private void ClearPage(){cards.Clear();buttonRows.Clear();scanPhase=scanDetail=null;scanBar=null;mailStatus=null;feedback=null;output=null;while(pages.Controls.Count>0){Control c=pages.Controls[0];pages.Controls.RemoveAt(0);c.Dispose();}}
    private void Open(string name){
        // Without an active, paid or trial licence, every page except the listed ones is
        // redirected to Licenza.
        if(name!="Panoramica"&&name!="Licenza"&&name!="Conferma licenza"&&name!="Attività"&&name!="Aggiornamenti"&&!license.Active&&!LicenseAccess.PaidAllowed&&!TrialAccess.Allowed)name="Licenza";
        page=name;canvas.Page=name;canvas.Invalidate();
        // The home page is drawn by the canvas, so the detail panel is hidden and nothing is
        // rebuilt.
        detail.Visible=name!="Panoramica";if(!detail.Visible){canvas.Focus();return;}
        // Layout is suspended while the page is rebuilt and resumed in finally, even if a page
        // builder throws.
        pages.SuspendLayout();
        try{
            ClearPage();
            Label title=new Label{AutoSize=true,Text=name,Font=h1,ForeColor=Ink.Navy,Margin=new Padding(0,0,0,4)};
            pages.Controls.Add(title);
            Panel rule=new Panel{Height=3,Width=54,BackColor=Ink.Gold,Margin=new Padding(2,0,0,12)};pages.Controls.Add(rule);titleRule=rule;
            // The progress card is shown above the page while a job runs, and also after one
            // finishes when on Scansioni or Controllo posta, so the last result stays visible
            // there.
            if(scanProgress!=null&&(cancel!=null||name=="Scansioni"||name=="Controllo posta"))ScanProgressCard();
            switch(name){
                case "Strumenti PRO":SuitePage();break;
                case "RenveRio Search":case "Controllo posta":case "Anti-rootkit":ToolPage(name);break;
                case "Protezione email":MailGuardPage();break;
                case "Scansioni":Scans();break;
                case "Protezione":Protection();break;
                case "Attività":ActivityPage();break;
                case "Licenza":LicensePage();break;
                case "Aggiornamenti":Updates();break;
                case "Conferma licenza":ReceiptPage();break;
            }
            Card card=PanelCard("Stato operazione");
            feedback=LabelIn(card,note==""?"Pronto.":note);
            // The report box is hidden while the report is empty. SetReport toggles it later
            // through output.Parent.
            if(name!="Licenza"&&name!="Conferma licenza"){InputFrame frame=new InputFrame("Rapporto operazione",normal,true);output=frame.Editor;output.Text=report;frame.Visible=report!="";card.Controls.Add(frame);}
            // Jobs without progress get their cancel button in the status card. Scans get one in
            // the progress card instead.
            if(cancel!=null&&scanProgress==null){FlowLayoutPanel row=Row(card);Btn(row,"Annulla operazione",delegate{if(cancel!=null)cancel.Cancel();});}
            WidthCards();pages.AutoScrollPosition=Point.Empty;
        }finally{pages.ResumeLayout(true);}
    }
    private Card PanelCard(string title){
        Card card=new Card();
        cards.Add(card);pages.Controls.Add(card);
        card.Controls.Add(new Label{AutoSize=true,Text=title,Font=heading,ForeColor=Ink.Navy,Margin=new Padding(0,0,0,4)});
        return card;
    }
    private Label LabelIn(Card c,string t){Label l=new Label{AutoSize=true,Text=t,Font=normal,ForeColor=Ink.Text,Margin=new Padding(0,2,0,4)};c.Controls.Add(l);return l;}
    private FlowLayoutPanel Row(Card c){FlowLayoutPanel p=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,BackColor=Ink.Paper,Margin=Padding.Empty};buttonRows.Add(p);c.Controls.Add(p);return p;}
    private void Btn(FlowLayoutPanel row,string text,Action act,bool main=false){row.Controls.Add(new ActionButton(text,delegate(){try{act();}catch(Exception ex){SetNote(ex.Message);}},main));}
    private TextBox Field(Card c,string label,string value){
        Label lb=LabelIn(c,label);lb.Font=small;lb.ForeColor=Ink.Navy;lb.Margin=new Padding(1,4,0,3);
        InputFrame frame=new InputFrame(label,normal,false);
        frame.Editor.Text=value;
        c.Controls.Add(frame);
        return frame.Editor;
    }
    private void SetNote(string s){note=s;if(feedback!=null&&!feedback.IsDisposed)feedback.Text=s;}
    /// <summary>
    /// A null report becomes an empty string, which hides the report box.
    /// </summary>
    private void SetReport(string s){report=s??"";if(output!=null&&!output.IsDisposed){output.Parent.Visible=report!="";output.Text=report;}}
    /// <summary>
    /// Only one job runs at a time; a second call is refused with a note while cancel is set. Being
    /// async void, the job's exceptions are caught here and never reach the caller.
    /// </summary>
    private async void Work(string title,Func<CancellationToken,string> action,Action<string> done=null,ScanProgress progress=null){
        if(cancel!=null){SetNote("È già in corso "+jobTitle+".");return;}
        // scanProgress is replaced even with null, so a plain job clears the previous scan card.
        // scanFailure is reset for each new job.
        CancellationTokenSource src=new CancellationTokenSource();cancel=src;jobTitle=title;scanTitle=title;scanFailure="";scanProgress=progress;
        if(progress!=null)SetReport("");
        // Open(page) rebuilds the current page so it shows the cancel button and progress card for
        // the new job.
        status=title+"…";SetNote(status);Open(page);
        try{
            string r=await Task.Run(delegate{return action(src.Token);});
            // A cancel requested while the action was finishing is still treated as a
            // cancellation, so a result returned after cancel is neither shown nor logged as
            // complete.
            if(src.IsCancellationRequested)throw new OperationCanceledException();
            SetReport(r);SetNote(title+" · completata");
            if(done!=null)done(r);
            // End(null) marks a normal finish, and the Head read next gives the final wording for
            // the note and log.
            if(progress!=null)progress.End(null);
            string head=progress==null?"completata":progress.Read().Head;
            if(progress!=null)SetNote(title+" · "+head);
            App.Log(history,title+" · "+head);
        }catch(OperationCanceledException){
            if(progress!=null)progress.End("Annullata");
            SetNote(title+" · annullata");
        }catch(OutlookInboxUnavailableException ex){
            scanFailure=ex.Message;
            if(progress!=null)progress.End("Casella non collegata");
            SetNote(ex.Message);SetReport(ex.Message);App.Log(history,title+" · casella non collegata");
        }catch(Exception ex){
            scanFailure=ex.Message;
            if(progress!=null)progress.End("Interrotta per errore");
            SetNote(ex.Message);SetReport(ex.Message);App.Log(history,title+" · "+ex.Message);
        }finally{
            // State is reset in finally on every outcome, so the next job can start. The page is
            // rebuilt to remove the cancel buttons unless the user is on the home page.
            cancel=null;jobTitle="";status="";src.Dispose();activeMedia=null;
            if(!IsDisposed&&page!="Panoramica")Open(page);
        }
    }
    private void ScanProgressCard(){
        Card card=PanelCard(scanTitle);
        scanPhase=LabelIn(card,"");scanPhase.ForeColor=Ink.Navy;scanPhase.Font=heading;
        // UseMnemonic=false keeps '&' characters in error messages, such as in paths, shown
        // literally.
        if(scanFailure.Length>0)LabelIn(card,scanFailure).UseMnemonic=false;
        scanBar=new ScanBar();card.Controls.Add(scanBar);
        scanDetail=LabelIn(card,"");
        if(cancel!=null)Btn(Row(card),"Annulla scansione",delegate{if(cancel!=null)cancel.Cancel();},false);
        RefreshScanProgress();
    }
    private void RefreshScanProgress(){
        // The scan bar is updated only when its card exists on the current page.
        if(scanBar==null||scanProgress==null||page=="Panoramica")return;
        ScanProgress.View progress=scanProgress.Read();scanPhase.Text=progress.Head;scanDetail.Text=progress.Info;scanBar.ShowProgress(progress);
    }
    private void ScanWork(string title,Func<CancellationToken,ScanProgress,string> action,Action<string> done=null){
        ScanProgress progress=new ScanProgress();
        Work(title,delegate(CancellationToken token){return action(token,progress);},done,progress);
    }
    private void Pick(Action<string> run){
        using(FolderBrowserDialog d=new FolderBrowserDialog()){
            d.ShowNewFolderButton=false;d.Description="Scegli la cartella da analizzare";
            if(d.ShowDialog(this)==DialogResult.OK)run(d.SelectedPath);
        }
    }
    private void Scan(string p,string label){
        // A scan is refused while paused, and the note points to where protection can be resumed.
        if(App.Paused()){SetNote("Monitor in pausa. Scegli Protezione e premi Riattiva adesso.");return;}
        Scan(label,delegate(CancellationToken t,ScanProgress progress){return Scanning.Manual(p,delegate{return t.IsCancellationRequested;},progress,null,false);});
    }
    private void Scan(string label,Func<CancellationToken,ScanProgress,string> action,Action<string> completed=null,bool targeted=false){
        ScanWork(label,action,delegate(string r){
            // Ranking order: any " FOUND" or a non-zero indicator count wins. Next comes "Nessun
            // file selezionato". Then signs of partial coverage or failed accesses. Otherwise
            // targeted (device) scans and general scans each get their own clean wording. "Accessi
            // non riusciti: 0" does not match [1-9].
            string verdict=r.Contains(" FOUND")||Regex.IsMatch(r,@"Indicatori: [1-9]")?"Riscontri da verificare":r.Contains("Nessun file selezionato")?"Nessun file selezionato":
                r.Contains("incompleta")||r.Contains("da scaricare")||r.Contains("parziale")||r.Contains("Copertura da verificare")||Regex.IsMatch(r,@"Accessi non riusciti: [1-9]")?"Verificare il rapporto":targeted?"Nessun rilevamento nei file controllati":"Scansione completata";
            // The last scan is saved with local time in dd/MM/yyyy HH:mm together with the verdict
            // and the full report. The Ultima scansione button reads it back.
            App.Save(lastScan,App.Json().Serialize(new{data=DateTime.Now.ToString("dd/MM/yyyy HH:mm"),tipo=label,esito=verdict,report=r}));
            if(completed!=null)completed(verdict);
        });
    }
    private void MailGuardPage(){
        Card card=PanelCard("Email e download");
        mailStatus=LabelIn(card,mailGuard.Status);
        LabelIn(card,"Con l’estensione attiva, RenveRio controlla i link aperti nella webmail. Controlla i file salvati in Download e la posta disponibile localmente in Outlook classico e Thunderbird.");
        FlowLayoutPanel row=Row(card);
        Btn(row,"Ultimo controllo",delegate{SetReport(App.Read(MailGuard.ResultPath,"Nessun controllo registrato."));},false);
        Btn(row,"Ultimo avviso",delegate{SetReport(App.Read(Path.Combine(App.Profile,"ultimo-avviso-email.txt"),"Nessun avviso registrato."));},false);
        Btn(row,"Registro email e download",delegate{SetReport(String.Join(Environment.NewLine,App.Tail(MailGuard.LogPath,60)));},false);
    }
    private void RootkitPage(){
        Card card=PanelCard("Anti-rootkit RenveRio");
        LabelIn(card,"Controlla i driver registrati e i file in System32\\drivers e DriverStore con le impronte SHA-256 dei driver malevoli censiti da LOLDrivers.");
        LabelIn(card,"Catalogo attivo: "+RootkitCatalog.Load().Count.ToString()+" firme. Ricerca degli aggiornamenti ogni 6 ore.");
        FlowLayoutPanel row=Row(card);
        Btn(row,"Analizza driver",delegate{ScanWork("Anti-rootkit RenveRio",delegate(CancellationToken t,ScanProgress p){return RootkitCatalog.Scan(t,p);});},true);
        Btn(row,"Aggiorna firme",delegate{Open("Aggiornamenti");CheckUpdate();},false);
    }
    private void Scans(){
        FullMediaCard();
        Card general=PanelCard("Scansione del computer");
        FlowLayoutPanel generalRow=Row(general);
        Btn(generalRow,"Scansione rapida",delegate{Scan(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Scansione rapida");},true);
        Btn(generalRow,"Scegli cartella",delegate{Pick(delegate(string p){Scan(p,"Scansione cartella");});},false);
        Btn(generalRow,"Disco di sistema",delegate{Scan(Path.GetPathRoot(Environment.SystemDirectory),"Scansione disco");},false);
        Card advanced=PanelCard("Protezione avanzata");
        SuiteActions(advanced);
        Card diagnostic=PanelCard("Diagnostica SERVER");
        FlowLayoutPanel diagnosticRow=Row(diagnostic);
        Btn(diagnosticRow,"Rete e firewall",delegate{Work("Rete e firewall",delegate{return Premium.Network();},null);},false);
        Btn(diagnosticRow,"Salute dischi",delegate{Work("Salute dischi",delegate{return Premium.Disks();},null);},false);
        Btn(diagnosticRow,"Crea riferimento SHA-256",delegate{Pick(delegate(string p){
            Card confirmation=PanelCard("Salvare il riferimento per "+p+"?");LabelIn(confirmation,"Un riferimento esistente verrà sostituito dopo la lettura completa.");
            // The reference is replaced only after the confirm button. Annulla just rebuilds the
            // page, which removes this card.
            FlowLayoutPanel confirm=Row(confirmation);Btn(confirm,"Salva riferimento",delegate{ScanWork("Creazione riferimento",delegate(CancellationToken t,ScanProgress progress){return Premium.Integrity(p,true,delegate{return t.IsCancellationRequested;},progress);});},true);Btn(confirm,"Annulla",delegate{Open(page);},false);
            WidthCards();pages.ScrollControlIntoView(confirmation);
        });},false);
        Btn(diagnosticRow,"Confronta integrità",delegate{Pick(delegate(string p){ScanWork("Verifica integrità",delegate(CancellationToken t,ScanProgress progress){return Premium.Integrity(p,false,delegate{return t.IsCancellationRequested;},progress);});});},false);
        FlowLayoutPanel automaticRow=Row(PanelCard("Controlli automatici"));
        Btn(automaticRow,"Email e download",delegate{Open("Protezione email");},false);
        Card safety=PanelCard("Protezione");
        Btn(Row(safety),"Sospendi o riattiva",delegate{Open("Protezione");},false);
    }
    private void Protection(){
        WebControls();FolderControls();ExposureControls();Card card=PanelCard("Monitor e scansioni");
        string pause=App.Read(Path.Combine(App.Data,"pausa.txt"),"").Trim();DateTimeOffset until;
        LabelIn(card,App.Paused()?(pause=="manual"?"In pausa fino a riattivazione manuale.":pause.StartsWith("boot:")?"In pausa fino al riavvio di Windows.":DateTimeOffset.TryParse(pause,out until)?"In pausa fino al "+until.ToLocalTime().ToString("dd/MM/yyyy HH:mm"):"In pausa."):"Pausa disattivata.");
        FlowLayoutPanel row=Row(card);
        ComboBox combo=new ComboBox{AccessibleName="Durata della pausa",DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Ink.Navy,Width=200,Margin=new Padding(0,9,8,2)};
        combo.Items.AddRange(new object[]{"15 minuti","30 minuti","1 ora","4 ore","24 ore","Fino al riavvio","Fino a revoca manuale","Minuti personalizzati"});combo.SelectedIndex=0;row.Controls.Add(combo);
        // Custom pause spans 1 to 10080 minutes (one week), default 120. It is visible only for
        // the last combo entry, index 7.
        NumericUpDown minutes=new NumericUpDown{Minimum=1,Maximum=10080,Value=120,Width=74,Visible=false,Margin=new Padding(0,9,8,2)};row.Controls.Add(minutes);
        combo.SelectedIndexChanged+=delegate{minutes.Visible=combo.SelectedIndex==7;};
        Action<string> command=async delegate(string cmd){
            try{
                // The service call runs off the UI thread with a 5000 ms limit, so a busy service
                // does not freeze the window.
                string reply=await Task.Run(delegate{return App.Command(cmd,5000);});
                // Pausing also cancels a running scan, so scans do not keep going while protection
                // is paused.
                if(cmd.StartsWith("pause:")&&jobTitle.StartsWith("Scansione"))cancel?.Cancel();
                SetNote(reply);if(page=="Protezione")Open(page);RefreshHome();
            }catch(Exception ex){SetNote("Il servizio non ha confermato il comando. "+ex.Message);}
        };
        // Indexes 0–6 map in order to the fixed values in this array, and index 7 sends the custom
        // minute count. Example: "4 ore" is index 3 and sends "pause:240".
        Btn(row,"Sospendi",delegate{command("pause:"+(combo.SelectedIndex==7?((int)minutes.Value).ToString():new[]{"15","30","60","240","1440","boot","manual"}[combo.SelectedIndex]));},false);
        Btn(row,"Riattiva adesso",delegate{command("resume");},true);
    }
    private void ActivityPage(){
        Card actions=PanelCard("Registri del computer");
        FlowLayoutPanel row=Row(actions);
        Btn(row,"Ultima scansione",delegate{Dictionary<string,object> j=App.Load(lastScan);SetReport(j.Count==0?"Nessuna scansione eseguita.":App.Str(j,"report"));},true);
        // Both alert logs are merged and sorted by full line text, newest first only if lines
        // begin with a sortable timestamp.
        Btn(row,"Rilevamenti",delegate{IOrderedEnumerable<string> rows=App.Tail(alerts,100).Concat(App.Tail(Path.Combine(App.Profile,"rilevamenti-locali.log"),100)).OrderByDescending(x=>x);SetReport(rows.Any()?String.Join("\r\n",rows):"Nessun rilevamento registrato.");},false);
        Btn(row,"Registro servizio",delegate{SetReport(String.Join("\r\n",App.Tail(Path.Combine(App.Data,"servizio.log"),65).Concat(App.Tail(history,35))));},false);
    }
    private async void CheckUpdate(){
        try{
            string r=await Task.Run(delegate{return App.Command("update",5000);});SetNote(r);updating=true;
        }catch(Exception ex){SetNote("Aggiornamento non avviato · "+ex.Message);}
    }
    private async void CheckProgramNow(){
        if(cancel!=null){SetNote("Attendi la fine dell’operazione in corso.");return;}
        try{
            SetNote("Verifica della versione pubblicata…");
            // Versions are compared to this assembly's version. An equal or lower published
            // version stops here.
            if(await Task.Run(delegate{return Provision.PublishedVersion();})<=typeof(Dashboard).Assembly.GetName().Version){SetNote("Il programma è già aggiornato.");return;}
            // A job may have started during the await, so cancel is checked again before launching
            // the updater.
            if(cancel!=null){SetNote("Aggiornamento rinviato fino al termine dell’operazione.");return;}
            // runas asks for elevation. A refused UAC prompt throws and ends up in the error note.
            using(Process.Start(new ProcessStartInfo(App.Exe,"--program-update"){UseShellExecute=true,Verb="runas"})){}
            // updateFromWindow records whether the window was visible, so the restart after the
            // update can reopen it.
            updateFromWindow=Visible;SetNote("Aggiornamento avviato. La dashboard si riduce nell’area di notifica.");Hide();
        }catch(Exception ex){SetNote("Aggiornamento programma · "+ex.Message);}
    }
    private void Updates(){
        Card signatures=PanelCard("Motore e firme ClamAV");
        LabelIn(signatures,Engine.State);
        LabelIn(signatures,"Il servizio controlla le firme all’avvio e ogni 6 ore.");FlowLayoutPanel signatureRow=Row(signatures);
        Btn(signatureRow,"Controlla adesso",CheckUpdate,true);
        if(App.Str(license.Values,"update_server")!="")Btn(signatureRow,"Firme aggiuntive",delegate{Work("Firme aggiuntive",delegate{return license.Extra();},null);},false);
        LabelIn(signatures,"Firme euristiche dei driver: "+RootkitCatalog.Load().Count.ToString()+" impronte LOLDrivers.");
        Card program=PanelCard("Aggiornamenti del programma");
        Dictionary<string,object> channel=App.Load(Path.Combine(App.Folder,"canale-programma.json"));
        LabelIn(program,"Versione installata 0.10.5 · "+(channel.Count==0?"canale pubblico RenveRio":"canale personalizzato"));
        LabelIn(program,App.Read(ReleaseChannel.StatusFile,"Controllo automatico all’avvio del PC e ogni 6 ore."));
        if(channel.Count==0){FlowLayoutPanel programRow=Row(program);Btn(programRow,"Verifica versione",delegate{Work("Versione del programma",delegate{ReleaseChannel r=ReleaseChannel.Latest();return r.IsNewer?"Disponibile "+r.Version+". Scegli Aggiorna ora.":"È installata la versione più recente.";},null);},true);Btn(programRow,"Aggiorna ora",CheckProgramNow,false);}
        else{
            TextBox url=Field(program,"URL HTTPS del setup firmato",App.Str(channel,"url"));
            TextBox hash=Field(program,"Impronta SHA-256 del certificato RenveRio",App.Str(channel,"cert_sha256"));
            Btn(Row(program),"Salva canale",async delegate{
                try{
                    // URL and hash are passed Base64-encoded, so spaces and quotes cannot split
                    // the elevated command line.
                    string encodedUrl=Convert.ToBase64String(App.Utf.GetBytes(url.Text.Trim()));
                    string encodedHash=Convert.ToBase64String(App.Utf.GetBytes(hash.Text.Trim()));
                    using(Process p=Process.Start(new ProcessStartInfo(App.Exe,"--channel "+App.Quote(encodedUrl)+" "+App.Quote(encodedHash)){UseShellExecute=true,Verb="runas"})){
                        // The exit code is read only after WaitForExit, which runs off the UI
                        // thread.
                        await Task.Run(delegate(){p.WaitForExit();});
                        SetNote(p.ExitCode==0?"Canale aggiornato.":App.Read(Path.Combine(App.Folder,"aggiornamento-programma.txt"),"Configurazione non completata."));
                    }
                }catch(Exception ex){SetNote(ex.Message);}
            },false);
        }
    }
    private void LicensePage(){
        // While activation or licence verification runs, the page shows only a waiting note, so
        // the code field cannot be edited or resubmitted.
        if(cancel!=null&&(jobTitle=="Attivazione"||jobTitle=="Verifica licenza")){LabelIn(PanelCard(App.Name+" · licenza annuale"),"Verifica con il server licenze in corso…");return;}
        Card activation=PanelCard(App.Name+" · attivazione licenza");
        LabelIn(activation,license.Active?("Attiva fino al "+App.Date(App.Str(license.Values,"expires"))):"Inserisci il codice ricevuto da RenveRio. Il server è già configurato.");
        server=Field(activation,"Server di attivazione HTTPS · già configurato",App.Str(license.Values,"license_server"));
        code=Field(activation,"Codice di attivazione · 16 cifre","");
        extra=Field(activation,"Server firme aggiuntive · facoltativo",App.Str(license.Values,"update_server"));
        FlowLayoutPanel row=Row(activation);
        Btn(row,"Salva indirizzi",delegate{license.Addresses(server.Text,extra.Text);SetNote("Indirizzi salvati.");},false);
        Btn(row,"Attiva licenza",delegate{LicenseAction(true);},true);Btn(row,"Verifica licenza",delegate{LicenseAction(false);},false);
        Btn(row,"Apri conferma",delegate{receipt=license.Receipt(true);Open("Conferma licenza");},false);
        if(!license.Active&&!LicenseAccess.PaidAllowed){
            Card trial=PanelCard("Prova gratuita di 15 giorni");
            LabelIn(trial,TrialAccess.Message);
            LabelIn(trial,"I 15 giorni decorrono dal primo avvio della prova su questo PC. La verifica della prova richiede Internet.");
            FlowLayoutPanel trialRow=Row(trial);
            Btn(trialRow,"Avvia prova gratuita",delegate{Work("Prova gratuita",delegate{return TrialAccess.Refresh(true);},delegate(string result){SetNote(result);Open("Licenza");},null);},true);
            Btn(trialRow,"Verifica prova",delegate{Work("Verifica della prova",delegate{return TrialAccess.Refresh(false);},delegate(string result){SetNote(result);Open("Licenza");},null);},false);
            LabelIn(trial,"Puoi passare alla licenza annuale in qualsiasi momento inserendo il codice qui sopra. Non occorre reinstallare il programma.");
        }
    }
    private void LicenseAction(bool activate){
        if(cancel!=null){SetNote("Attendi il completamento dell’operazione.");return;}
        // The code text is read on the UI thread before Work, because the action runs on a worker
        // thread and must not touch controls.
        string input=code.Text;license.Addresses(server.Text,extra.Text);
        Work(activate?"Attivazione":"Verifica licenza",delegate{return license.Call(activate,input);},delegate(string r){
            SetNote(r);
            // The confirmation page opens only after an activation that returned a
            // license_confirmation value.
            if(activate&&license.Values.ContainsKey("license_confirmation")){receipt=license.Receipt(true);Open("Conferma licenza");}
        },null);
    }
    private void ReceiptPage(){
        Card card=PanelCard("Conferma del cliente");
        LabelIn(card,receipt);
        FlowLayoutPanel row=Row(card);
        Btn(row,"Stampa conferma",delegate{
            using(PrintDocument doc=new PrintDocument())using(PrintDialog dialog=new PrintDialog{Document=doc,UseEXDialog=true}){
                doc.DocumentName="Conferma licenza RenveRio";
                doc.PrintPage+=delegate(object s,PrintPageEventArgs e){e.Graphics.DrawString(receipt,heading,Brushes.MidnightBlue,e.MarginBounds);};
                if(dialog.ShowDialog(this)==DialogResult.OK)doc.Print();
            }
        },true);
        Btn(row,"Salva pagina HTML",delegate{
            using(SaveFileDialog d=new SaveFileDialog{FileName="Conferma-RenveRio-SERVER.html",Filter="Pagina HTML|*.html"}){
                // Receipt(true) rewrites the HTML file in the profile before it is copied. Copying
                // is skipped when the chosen target is that same file, compared
                // case-insensitively.
                if(d.ShowDialog(this)==DialogResult.OK){license.Receipt(true);string source=Path.Combine(App.Profile,"conferma-attivazione.html");if(!String.Equals(source,d.FileName,StringComparison.OrdinalIgnoreCase))File.Copy(source,d.FileName,true);SetNote("Pagina salvata.");}
            }
        },false);
    }
    protected override void Dispose(bool disposing){
        if(disposing){
            if(deviceNotice!=null)deviceNotice.Dispose();
            if(updateNotice!=null)updateNotice.Dispose();
            if(mailGuard!=null)mailGuard.Dispose();
            if(mailPopup!=null&&!mailPopup.IsDisposed)mailPopup.Dispose();
            if(timer!=null)timer.Dispose();
            // The tray icon is hidden before disposal so it does not linger in the notification
            // area.
            if(tray!=null){tray.Visible=false;if(tray.ContextMenuStrip!=null)tray.ContextMenuStrip.Dispose();tray.Dispose();}
            h1.Dispose();heading.Dispose();normal.Dispose();small.Dispose();
        }
        base.Dispose(disposing);
    }
    private static List<DataDevice> ListPortable(){return PortableStorage.Snapshot();}
    protected override void WndProc(ref Message message){
        // 0x219 is WM_DEVICECHANGE. It is handled only on Windows, and base.WndProc still runs
        // afterwards so default processing is kept.
        if(message.Msg==0x219&&StorageVolumes.IsWindows){int cause=message.WParam.ToInt32();
            // Arrival (0x8000), removal (0x8004) and node changes (0x0007) reset nextDevices to
            // MinValue so the next NoticeTick lists devices again at once instead of waiting up to
            // 5 seconds.
            if(cause==0x8000||cause==0x8004||cause==0x0007)nextDevices=DateTime.MinValue;
            // Each removal bumps deviceChange. RefreshDeviceList compares it against the value it
            // captured before its background listing, so a snapshot taken while a device was being
            // pulled out is discarded.
            if(cause==0x8004)deviceChange++;
            // On DBT_DEVICEREMOVECOMPLETE the lParam points at a DEV_BROADCAST_HDR. A size of at
            // least 18 bytes and a device type of 2 mark a volume broadcast, so offset 12 holds
            // the drive-letter bit mask handed to Unplug. The size check comes before the
            // offset-12 read so that read never runs past a shorter header.
            if(cause==0x8004&&message.LParam!=IntPtr.Zero&&Marshal.ReadInt32(message.LParam)>=18&&Marshal.ReadInt32(message.LParam,4)==2&&volumes!=null)volumes.Unplug(Marshal.ReadInt32(message.LParam,12));
        }
        base.WndProc(ref message);
    }
    private async void RefreshDeviceList(bool phones){
        // At most one listing runs per kind (volumes or portable). The flag is cleared in finally,
        // so an exception or a stale result never leaves that kind blocked.
        if(phones?listingPortable:listingVolumes)return;
        if(phones)listingPortable=true;else listingVolumes=true;
        // A copy of the removal counter is taken before the snapshot. If a removal arrives while
        // Task.Run is listing, the result may still contain the removed device.
        int observed=deviceChange;
        try{
            List<DataDevice> devices=await Task.Run(delegate(){return phones?ListPortable():StorageVolumes.Snapshot();});
            // A stale snapshot is dropped and nextDevices is reset, so the next tick lists devices
            // again instead of publishing a list that includes a removed device.
            if(observed!=deviceChange){nextDevices=DateTime.MinValue;return;}
            // The form may close while the listing awaits, so nothing is updated once it is
            // disposed or exiting. Only volumes are passed to the monitor, never portable devices.
            if(!IsDisposed&&!exiting){if(!phones)StorageVolumes.ObserveForMonitor(devices);(phones?portable:volumes).Update(devices);}
        }catch(Exception){}
        finally{if(phones)listingPortable=false;else listingVolumes=false;}
    }
    private void NoticeTick(){
        if(!startNotices||exiting||!StorageVolumes.IsWindows)return;
        DateTime utc=DateTime.UtcNow;
        if(utc>=nextRelease&&!checkingRelease)CheckReleaseOnStartup();
        // Device listing runs at most every 5 seconds unless a device message resets nextDevices.
        if(utc>=nextDevices){nextDevices=utc.AddSeconds(5);RefreshDeviceList(false);RefreshDeviceList(true);}
        HandleDeviceNotices();
    }
    private void HandleDeviceNotices(){
        // An offer for a device that has been removed is closed, and its FormClosed handler clears
        // offered and deviceNotice.
        if(offered!=null&&offered.Removed&&deviceNotice!=null)deviceNotice.Close();
        // Removing the device being scanned cancels the scan.
        if(activeMedia!=null&&activeMedia.Removed&&cancel!=null)cancel.Cancel();
        // Nothing new is offered while a job runs, a notice is open, or protection is paused.
        // Queued items wait for a later tick.
        if(cancel!=null||deviceNotice!=null||App.Paused())return;
        while(quickResults.Count>0){
            KeyValuePair<DataDevice,string> finished=quickResults.Dequeue();DataDevice removable=finished.Key;
            // A quick result is offered again only while the device is still present and no deep
            // scan was requested. Stale entries are dequeued and dropped.
            if(!removable.Removed&&!removable.DeepRequested){
                OfferMedia(removable,"Esito della scansione rapida",finished.Value+". Vuoi eseguire la scansione approfondita?","Avvia approfondita","Chiudi",false);return;
            }
        }
        // Accepted scans queued while busy or paused start one at a time, skipping removed
        // devices.
        while(accepted.Count>0){KeyValuePair<DataDevice,bool> waiting=accepted.Dequeue();if(!waiting.Key.Removed){ScanDevice(waiting.Key,waiting.Value);return;}}
        // Volumes are offered before portable devices, one notice at a time.
        DataDevice next=volumes.Next()??portable.Next();
        if(next!=null)OfferMedia(next,"Periferica dati collegata","Vuoi eseguire la scansione rapida dei file prioritari?","Sì, scansione rapida","No",true);
    }
    private void OfferMedia(DataDevice target,string caption,string prompt,string accept,string decline,bool quick){
        offered=target;deviceNotice=new ChoiceNotice(caption,target.Label+"\r\n"+prompt,accept,decline,false,delegate{ScanDevice(target,quick);});
        deviceNotice.FormClosed+=delegate{offered=null;deviceNotice=null;};deviceNotice.Show();
    }

    private void FullMediaCard(){
        Card card=PanelCard("Periferiche collegate");
        FlowLayoutPanel row=Row(card);ContextMenuStrip menu=new ContextMenuStrip();
        row.Disposed+=delegate{menu.Dispose();};
        menu.Opening+=delegate(object s,System.ComponentModel.CancelEventArgs e){
            // Old items are disposed on each opening because the list is rebuilt from the current
            // devices every time.
            ToolStripItem[] old=menu.Items.Cast<ToolStripItem>().ToArray();menu.Items.Clear();foreach(ToolStripItem item in old)item.Dispose();
            foreach(DataDevice device in volumes.Available.Concat(portable.Available).OrderBy(d=>d.Label))
                menu.Items.Add(device.Label,null,delegate(object sender,EventArgs args){BeginInvoke(new Action(delegate{ScanDevice(device,false);}));});
            if(menu.Items.Count==0)menu.Items.Add("Nessuna periferica collegata").Enabled=false;
            e.Cancel=false;
        };
        row.ContextMenuStrip=menu;
        Btn(row,"Scansione approfondita…",delegate{menu.Show(row,new Point(0,row.Height));},false);
    }
    private void ScanDevice(DataDevice target,bool quick){
        if(target.Removed){SetNote("La periferica è stata scollegata.");return;}
        // Marking the prompt handled happens before any early return, so a queued request is not
        // offered again. DeepRequested stops a later quick-scan follow-up offer.
        target.PromptHandled=true;if(!quick)target.DeepRequested=true;
        if(offered==target&&deviceNotice!=null)deviceNotice.Close();
        if(cancel!=null||App.Paused()){
            // While busy or paused the request is queued once per device and mode. A duplicate
            // press adds nothing.
            if(!accepted.Any(r=>r.Key==target&&r.Value==quick))accepted.Enqueue(new KeyValuePair<DataDevice,bool>(target,quick));
            SetNote("Scansione in attesa che la protezione sia disponibile.");return;
        }
        ShowApp();Open("Scansioni");if(page!="Scansioni")return;activeMedia=target;
        string mode=quick?"rapida":"approfondita";
        Scan("Scansione "+mode+" periferica · "+target.Label,delegate(CancellationToken token,ScanProgress progress){
            Func<bool> stop=delegate{return token.IsCancellationRequested||target.Removed;};
            if(!target.Portable)return Scanning.MountedVolume(target,token,progress,quick);
            return PortableStorage.Scan(target,stop,progress,quick);
        },delegate(string summary){
            // After a quick scan, the result is queued and handled on the next message loop pass,
            // after Work has cleared cancel, so the follow-up offer is not blocked by the finished
            // job.
            if(quick&&!target.Removed&&!target.DeepRequested){quickResults.Enqueue(new KeyValuePair<DataDevice,string>(target,summary));BeginInvoke(new Action(HandleDeviceNotices));}
        },quick);
    }
    private async void CheckReleaseOnStartup(){
        // The next check is set before awaiting, so ticks during the request do not start another.
        // A failure retries after 15 minutes instead of 6 hours.
        checkingRelease=true;nextRelease=DateTime.UtcNow.AddHours(6);
        try{
            Version available=await Task.Run(delegate{return Provision.PublishedVersion();});
            // Each published version is announced only once per session.
            if(IsDisposed||exiting||available<=typeof(Dashboard).Assembly.GetName().Version||announcedVersion==available.ToString())return;
            announcedVersion=available.ToString();if(updateNotice!=null)updateNotice.Close();
            updateNotice=new ChoiceNotice("È disponibile la versione "+available.ToString(3),App.Name+" "+typeof(Dashboard).Assembly.GetName().Version.ToString(3)+" è installato. Puoi aggiornare ora o attendere l’aggiornamento automatico.","Aggiorna ora","Più tardi",true,delegate{ShowApp();Open("Aggiornamenti");CheckProgramNow();});
            updateNotice.FormClosed+=delegate{updateNotice=null;};updateNotice.Show();
        }catch(Exception){nextRelease=DateTime.UtcNow.AddMinutes(15);}
        finally{checkingRelease=false;}
    }
    private void ExposureControls(){
        Card card=PanelCard("Verifica password esposta");
        LabelIn(card,"Su tua richiesta, il PC invia a Have I Been Pwned solo i primi cinque caratteri dell’impronta. Il confronto avviene localmente.");
        TextBox input=Field(card,"Password da verificare","");input.UseSystemPasswordChar=true;input.MaxLength=1024;
        Label result=LabelIn(card,"");
        Btn(Row(card),"Verifica esposizione",async delegate{
            if(input.TextLength==0)return;
            // Only the hash is kept. The field is cleared at once and disabled until the lookup
            // ends.
            string hash=ExposureCheck.Hash(input.Text);input.Clear();input.Enabled=false;result.Text="Verifica in corso…";
            // The page may be rebuilt during the await, so the result label is checked for
            // disposal before writing.
            try{long found=await Task.Run(delegate{return ExposureCheck.Lookup(hash);});if(!result.IsDisposed)result.Text=found>0?"Password presente nelle esposizioni note. Sostituiscila ovunque la utilizzi.":"Nessuna corrispondenza nel catalogo consultato.";}
            catch(Exception){if(!result.IsDisposed)result.Text="Servizio irraggiungibile o risposta non valida. Esito sconosciuto.";}
            finally{if(!input.IsDisposed)input.Enabled=true;}
        },false);
    }
    private void FolderControls(){
        Card card=PanelCard("Protezione documenti");string folder=FolderProtection.Folder;
        LabelIn(card,folder==""?"Scegli la cartella da monitorare per rinomine o modifiche massive.":"Cartella configurata: "+folder);
        LabelIn(card,"I punti di ripristino facoltativi comprendono l’intero volume. Windows ne gestisce spazio e disponibilità. Puoi usare Proprietà → Versioni precedenti per recuperare una copia.");
        LabelIn(card,"La cartella locale della condivisione viene analizzata dopo le 02:00, anche senza accesso utente. Avvisi nel registro Applicazione di Windows.");
        FlowLayoutPanel row=Row(card);
        Btn(row,"Scegli cartella",delegate{Pick(delegate(string path){
            DialogResult choice=MessageBox.Show(this,"Creare anche una copia shadow giornaliera dell’intero volume?",App.Name,MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
            if(choice!=DialogResult.Cancel)ConfigureFolder(path,choice==DialogResult.Yes);
        });},true);
        if(folder!="")Btn(row,"Disattiva monitor cartella",delegate{ConfigureFolder("",false);},false);
        Btn(row,"Ultimi eventi",delegate{SetReport(String.Join(Environment.NewLine,App.Tail(Path.Combine(App.Data,"protezione-cartella.log"),30)));},false);
        Btn(row,"Ultimo punto",delegate{SetReport(App.Read(FolderProtection.SnapshotReport,"Nessun punto creato da RenveRio."));},false);
        Btn(Row(card),"Configura avvisi al tecnico",delegate{using(Process.Start(new ProcessStartInfo(App.Exe,"--configure-alerts"){UseShellExecute=true,Verb="runas"})){}},false);
        Btn(Row(card),"Rapporto pianificato",delegate{SetReport(App.Read(FolderProtection.Report,"Nessuna scansione pianificata completata."));},false);
    }
    private async void ConfigureFolder(string folder,bool snapshots){
        // The folder path is Base64-encoded for the elevated command line. An empty folder turns
        // the monitor off.
        try{string encoded=Convert.ToBase64String(App.Utf.GetBytes(folder));
            // A non-zero exit code from the elevated process is reported as a refused
            // configuration.
            using(Process p=Process.Start(new ProcessStartInfo(App.Exe,"--configure-folder "+App.Quote(encoded)+(snapshots?" yes":" no")){UseShellExecute=true,Verb="runas"})){await Task.Run(new Action(p.WaitForExit));if(p.ExitCode!=0)throw new IOException("Configurazione rifiutata. Verifica cartella e privilegi.");}
            Open("Protezione");
        }catch(Exception ex){SetNote(ex.Message);}
    }

    private void SuiteActions(Card card){
        FlowLayoutPanel row=Row(card);
        Btn(row,"RenveRio Search",delegate{Open("RenveRio Search");},true);
        Btn(row,"Controllo posta",delegate{Open("Controllo posta");},false);
        Btn(row,"Anti-rootkit",delegate{Open("Anti-rootkit");},false);
    }
    private void SuitePage(){
        Card card=PanelCard("Strumenti di protezione");
        SuiteActions(card);
        Btn(Row(card),"Tutte le scansioni",delegate{Open("Scansioni");},false);
    }
    private bool CanUseSuite(){
        if(license.Active||LicenseAccess.PaidAllowed||TrialAccess.Allowed)return true;
        // Suite tools need an active, paid or trial licence. Otherwise the user is sent to Licenza
        // with a note.
        Open("Licenza");SetNote("Avvia la prova di 15 giorni oppure inserisci il codice della licenza SERVER.");return false;
    }
    private void ToolPage(string name){
        if(name=="RenveRio Search"){
            Card card=PanelCard("Ricerca nel browser");
            TextBox text=Field(card,"Parole da cercare","");text.MaxLength=1000;
            LabelIn(card,"I risultati si aprono con DuckDuckGo e filtro contenuti espliciti attivo.");
            Action search=delegate{if(!CanUseSuite())return;BrowserSearch.Open(BrowserSearch.Query(text.Text));};
            FlowLayoutPanel row=Row(card);
            Btn(row,"Cerca nel web",search,true);
            Btn(row,"Apri pagina iniziale",delegate{if(CanUseSuite())BrowserSearch.StartPage();},false);
            text.KeyDown+=delegate(object sender,KeyEventArgs e){
                if(e.KeyCode!=Keys.Enter)return;
                e.SuppressKeyPress=true;
                try{search();}catch(Exception ex){SetNote(ex.Message);}
            };
        } else if(name=="Controllo posta"){
            MailGuardPage();
            Card card=PanelCard("Messaggi e allegati");
            LabelIn(card,"Analizza file EML, archivi MBOX e allegati con le firme ClamAV sul computer.");
            FlowLayoutPanel row=Row(card);
            Btn(row,"Scegli messaggi",delegate{
                if(!CanUseSuite())return;
                using(OpenFileDialog dialog=new OpenFileDialog{Filter="Messaggi e archivi|*.eml;*.mbox|Allegati o altri file|*.*",Multiselect=true})
                if(dialog.ShowDialog(this)==DialogResult.OK){string[] files=dialog.FileNames;ScanWork("File selezionati",delegate(CancellationToken t,ScanProgress progress){return MailScan.Files(files,t,progress,"File selezionati");});}
            },true);
            Btn(row,"Cartella di posta",delegate{if(CanUseSuite())Pick(delegate(string dir){ScanWork("Controllo posta",delegate(CancellationToken t,ScanProgress progress){return MailScan.Folder(dir,t,progress);});});},false);
            Card outlook=PanelCard("Posta in arrivo di Outlook classico");
            LabelIn(outlook,"Controllo manuale dei 25 messaggi più recenti per casella aperta in Outlook classico. La protezione email automatica lavora anche con la finestra RenveRio ridotta.");
            Btn(Row(outlook),"Analizza Outlook classico",delegate{if(CanUseSuite())ScanWork("Posta in arrivo",delegate(CancellationToken t,ScanProgress progress){return MailScan.Outlook(t,progress);});},false);
        } else {
            RootkitPage();
        }
        FlowLayoutPanel other=Row(PanelCard("Altri strumenti"));Btn(other,"Torna alle scansioni",delegate{Open("Scansioni");},false);
    }
    private static string WebModule(){
        Assembly assembly=typeof(Dashboard).Assembly;
        // Files are extracted per assembly version, so an upgrade writes to a new folder. Existing
        // files are overwritten on each call.
        string dir=Path.Combine(App.Profile,"ProtezioneWeb",assembly.GetName().Version.ToString());
        Directory.CreateDirectory(dir);
        using(Stream stream=assembly.GetManifestResourceStream("RenveRio.Web.zip"))using(System.IO.Compression.ZipArchive package=new System.IO.Compression.ZipArchive(stream,System.IO.Compression.ZipArchiveMode.Read)){
            foreach(var entry in package.Entries){
                // Only flat entries are accepted. An entry whose full name contains a folder, or
                // that has no name, aborts extraction, so nothing is written outside dir.
                if(entry.Name!=entry.FullName||entry.Name.Length==0)throw new InvalidDataException();
                using(StreamReader reader=new StreamReader(entry.Open(),App.Utf))App.Save(Path.Combine(dir,entry.Name),reader.ReadToEnd());
            }
        }
        return dir;
    }
    private void WebControls(){
        Card card=PanelCard("Protezione web");
        LabelIn(card,"Con l’estensione RenveRio attiva, il filtro controlla i link aperti nel browser e nella webmail di qualsiasi provider. Avvisa quando trova indicatori di phishing.");
        FlowLayoutPanel row=Row(card);
        Btn(row,"Verifica indirizzo",delegate{BrowserSearch.Open(Path.Combine(WebModule(),"check.html"));},true);
        Btn(row,"Apri estensione di collaudo",delegate{BrowserSearch.Open(WebModule());},false);
    }
}
