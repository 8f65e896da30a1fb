/*
 * Sends technician webhook alerts for selected Application-log events, supplies a shared palette
 * and custom-painted WinForms controls, and snapshots Thunderbird inboxes so a mail scan sees only
 * new content. Save writes the destination, encrypted with machine-scope DPAPI, together with a
 * cursor file. Deliver reads both files, queries the log, and moves the cursor forward after each
 * confirmed post. The controls get their fonts, colours and rounded outlines from Ink.
 * ThunderbirdInbox keeps per-instance state between Scan calls and commits it only when the mail
 * scan reports full coverage.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.ComponentModel;
using System.Management;
using System.IO.Compression;
using System.IO.Ports;
using MediaDevices;

/// <summary>
/// Save must run before Deliver sends anything: Deliver returns quietly while the Setting file is
/// absent, and it needs the cursor file that Save writes.
/// </summary>
internal static class TechnicianAlerts {
 /// <summary>
 /// Setting holds the Base64 DPAPI ciphertext of the webhook URL. Cursor holds "UTC round-trip
 /// time", a newline, then the last delivered record id.
 /// </summary>
 static readonly string Dir=Path.Combine(App.Folder,"NotificheTecnico"),Setting=Path.Combine(Dir,"destinatario.bin"),Cursor=Path.Combine(Dir,"ultimo-evento.txt");
 internal static Uri Destination(string text){Uri u;if(!Uri.TryCreate(text.Trim(),UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||u.Fragment!="")throw new ArgumentException("Inserisci un indirizzo HTTPS valido.");return u;}
 /// <summary>
 /// These keys form the event-id filter in Deliver and are the only ids Payload can look up. An id
 /// missing here makes the Messages lookup throw.
 /// </summary>
 static readonly Dictionary<int,string> Messages=new Dictionary<int,string>{{2101,"Rinomine anomale nella cartella sorvegliata"},{2103,"Sorveglianza cartella interrotta"},{2104,"Punto di ripristino non disponibile"},{2105,"Modifiche massive ai documenti"},{2110,"Stato del servizio o delle firme cambiato"},{2111,"Scansione pianificata incompleta"}};
 /// <summary>
 /// The time goes out as the ISO 8601 "o" format after conversion to UTC, and the JSON is encoded
 /// with App.Utf.
 /// </summary>
 internal static byte[] Payload(int id,long record,DateTime utc){return App.Utf.GetBytes(App.Json().Serialize(new{source=App.Name,server=Environment.MachineName,eventId=id,recordId=record,time=utc.ToUniversalTime().ToString("o"),message=Messages[id]}));}
 /// <summary>
 /// Requires an elevated administrator running from the install folder. A blank address deletes
 /// only the setting and leaves the cursor in place. The ACL disables inheritance and grants full
 /// control to Administrators and SYSTEM only. SetAccessControl reapplies it when the folder
 /// already exists. The cursor is reset to now with record 0, so events logged before saving are
 /// never sent. The plaintext URL bytes are cleared even when encryption fails.
 /// </summary>
 internal static void Save(string address){var principal=new WindowsPrincipal(WindowsIdentity.GetCurrent());if(!principal.IsInRole(WindowsBuiltInRole.Administrator)||!App.Folder.Equals(Provision.InstallDir,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException();if(address.Trim()==""){if(File.Exists(Setting))File.Delete(Setting);return;}var chosen=Destination(address);var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);foreach(var sid in new[]{WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.CreateDirectory(Dir,acl);Directory.SetAccessControl(Dir,acl);var bytes=App.Utf.GetBytes(chosen.AbsoluteUri);try{App.Save(Cursor,DateTime.UtcNow.ToString("o")+"\n0");App.Save(Setting,Convert.ToBase64String(ProtectedData.Protect(bytes,null,DataProtectionScope.LocalMachine)));}finally{Array.Clear(bytes,0,bytes.Length);}}
 /// <summary>
 /// A failed Save shows its message and keeps the dialog open. Setting DialogResult on success
 /// closes it.
 /// </summary>
 internal static void Configure(){using(var f=new Form{Text="Avvisi al tecnico · RenveRio SERVER",Width=580,Height=245,StartPosition=FormStartPosition.CenterScreen}){var root=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(12)};f.Controls.Add(root);root.Controls.Add(new Label{Width=525,Height=65,Text="Indica il webhook HTTPS del tecnico che riceverà gli avvisi. Sono inviati il nome del server, la data, il codice evento e il tipo di avviso. Il campo vuoto disattiva l’invio."});var txt=new TextBox{Width=520,UseSystemPasswordChar=true,MaxLength=4096};root.Controls.Add(txt);var save=new Button{Text="Salva impostazione",AutoSize=true};save.Click+=delegate{try{Save(txt.Text);f.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(ex.Message,App.Name);}};root.Controls.Add(save);f.ShowDialog();}}
 /// <summary>
 /// Fetches this application's listed events from the last 24 hours (86,400,000 ms) and sends at
 /// most 8 per call. An event is skipped if it is older than the cursor, or if it has the same time
 /// and a record id no higher than the cursor's. For example, with cursor 10:00Z/41, record 41 at
 /// 10:00Z is skipped and record 42 is sent. A non-2xx status throws before the cursor is saved, so
 /// that event is retried next call. The cursor is saved after every successful post.
 /// </summary>
 internal static void Deliver(){if(!File.Exists(Setting))return;var state=App.Read(Cursor,"").Split('\n');DateTimeOffset cursorTime;long cursorRecord;if(state.Length!=2||!DateTimeOffset.TryParse(state[0],out cursorTime)||!long.TryParse(state[1],out cursorRecord))throw new IOException("Registro invii non valido.");byte[] raw=ProtectedData.Unprotect(Convert.FromBase64String(App.Read(Setting,"")),null,DataProtectionScope.LocalMachine);Uri target;try{target=Destination(App.Utf.GetString(raw));}finally{Array.Clear(raw,0,raw.Length);}string filter=string.Join(" or ",Messages.Keys.Select(id=>"EventID="+id));string query="*[System[Provider[@Name='"+App.Name+"'] and ("+filter+") and TimeCreated[timediff(@SystemTime) <= 86400000]]]";using(var reader=new EventLogReader(new EventLogQuery("Application",PathType.LogName,query))){int sent=0;EventRecord record;while(sent<8&&(record=reader.ReadEvent())!=null)using(record){if(!record.RecordId.HasValue||!record.TimeCreated.HasValue)continue;DateTime utc=record.TimeCreated.Value.ToUniversalTime();long recordId=record.RecordId.Value;if(utc<cursorTime.UtcDateTime||(utc==cursorTime.UtcDateTime&&recordId<=cursorRecord))continue;byte[] body=Payload(record.Id,recordId,utc);var request=(HttpWebRequest)WebRequest.Create(target);request.AllowAutoRedirect=false;request.Method="POST";request.ContentType="application/json";request.Timeout=6000;request.ReadWriteTimeout=6000;request.ContentLength=body.Length;using(var outbound=request.GetRequestStream())outbound.Write(body,0,body.Length);using(var response=(HttpWebResponse)request.GetResponse())if((int)response.StatusCode<200||(int)response.StatusCode>=300)throw new IOException("Consegna webhook non confermata.");App.Save(Cursor,utc.ToString("o")+"\n"+recordId);sent++;}}}
}

/// <summary>
/// Shared font factory, rounded-rectangle path builder and colour palette used by every painted
/// control below.
/// </summary>
internal static class Ink {
 /// <summary>
 /// Returns a new Font on each call, and the caller owns its disposal.
 /// </summary>
 static internal Font Font(float size,FontStyle style=FontStyle.Regular){return new Font("Segoe UI",size,style,GraphicsUnit.Point);}
 /// <summary>
 /// k is the corner arc's diameter, clamped to the shorter side. For example, a 30×12 rectangle
 /// with k=18 uses 12, giving fully rounded ends.
 /// </summary>
 static internal GraphicsPath Round(RectangleF r,float k){var p=new GraphicsPath();k=Math.Min(k,Math.Min(r.Width,r.Height));p.AddArc(r.X,r.Y,k,k,180,90);p.AddArc(r.Right-k,r.Y,k,k,270,90);p.AddArc(r.Right-k,r.Bottom-k,k,k,0,90);p.AddArc(r.X,r.Bottom-k,k,k,90,90);p.CloseFigure();return p;}
 internal static Color Navy=Color.FromArgb(14,40,73),Dark=Color.FromArgb(10,32,62),Gold=Color.FromArgb(192,145,66),Pale=Color.FromArgb(240,245,251),Paper=Color.White,Line=Color.FromArgb(209,220,233),Text=Color.FromArgb(47,68,92);
}

/// <summary>
/// A flat button drawn entirely in OnPaint. The primary variant is gold with dark text, and the
/// other is navy with white text.
/// </summary>
internal sealed class ActionButton : Button {
 readonly bool primary;bool over;
 /// <summary>
 /// The width is the text width plus 32 pixels of padding, but never less than 108.
 /// </summary>
 internal ActionButton(string text,Action action,bool main=false){
  primary=main;Text=text;AccessibleName=text;Font=Ink.Font(10,main?FontStyle.Bold:FontStyle.Regular);Cursor=Cursors.Hand;AutoSize=false;Height=40;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Width=Math.Max(108,TextRenderer.MeasureText(text,Font).Width+32);Margin=new Padding(0,4,8,4);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;Click+=delegate{action();};
 }
 /// <summary>
 /// over only drives the hover look, and Invalidate forces the repaint.
 /// </summary>
 protected override void OnMouseEnter(EventArgs e){over=true;base.OnMouseEnter(e);Invalidate();}
 protected override void OnMouseLeave(EventArgs e){over=false;base.OnMouseLeave(e);Invalidate();}
 protected override void OnPaint(PaintEventArgs e){
  // The corners outside the rounded path take the parent's background, or white when there is no
  // parent.
  var g=e.Graphics;g.Clear(Parent==null?Ink.Paper:Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
  // The outline is inset 2 pixels from the edges. It glows on hover, or on keyboard focus when
  // focus cues are shown.
  var r=new Rectangle(2,2,Math.Max(3,Width-5),Math.Max(3,Height-5));bool glow=Enabled&&(over||(Focused&&ShowFocusCues));
  // The 90° gradient runs from c1 at the top to c2 at the bottom.
  Color c1=primary?Color.FromArgb(251,218,147):Color.FromArgb(41,74,113),c2=primary?Color.FromArgb(229,178,83):Ink.Navy;
  if(glow){c1=primary?Color.FromArgb(255,232,179):Color.FromArgb(54,91,135);}
  // The focus ring sits 3 pixels inside the outline, in navy on primary buttons and white on the
  // others.
  using(var p=Ink.Round(r,18))using(var b=new LinearGradientBrush(r,c1,c2,90))using(var pen=new Pen(glow?Ink.Gold:(primary?Ink.Gold:Ink.Navy),glow?2:1)){g.FillPath(b,p);g.DrawPath(pen,p);if(Focused&&ShowFocusCues){var inner=r;inner.Inflate(-3,-3);using(var q=Ink.Round(inner,12))using(var dark=new Pen(primary?Ink.Navy:Color.White))g.DrawPath(dark,q);}}
  TextRenderer.DrawText(g,Text,Font,r,Enabled?(primary?Ink.Dark:Color.White):SystemColors.GrayText,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
 }
}

/// <summary>
/// An auto-sized vertical stack drawn as a white rounded card with a soft shadow on a pale
/// background.
/// </summary>
internal sealed class Card : FlowLayoutPanel {
 internal Card(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;FlowDirection=FlowDirection.TopDown;WrapContents=false;Padding=new Padding(18,12,18,12);Margin=new Padding(0,2,0,9);BackColor=Ink.Paper;}
 /// <summary>
 /// The shadow is the same outline shifted 2 pixels down. The height leaves room for that offset.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.Clear(Ink.Pale);g.SmoothingMode=SmoothingMode.AntiAlias;var r=new Rectangle(1,1,Math.Max(2,Width-4),Math.Max(2,Height-5));using(var s=Ink.Round(new Rectangle(r.X,r.Y+2,r.Width,r.Height),20))using(var sh=new SolidBrush(Color.FromArgb(226,233,242)))g.FillPath(sh,s);using(var p=Ink.Round(r,20))using(var b=new SolidBrush(Ink.Paper))using(var pen=new Pen(Ink.Line)){g.FillPath(b,p);g.DrawPath(pen,p);}}
}

/// <summary>
/// Hosts a borderless TextBox inside a painted rounded frame. In report mode it becomes a tall,
/// read-only, scrolling text area.
/// </summary>
internal sealed class InputFrame : Panel {
 internal readonly TextBox Editor;readonly bool multiline;
 /// <summary>
 /// Setting Height here raises OnResize before Editor is assigned. Clicks on the frame pass focus
 /// to the editor, and focus changes repaint the border.
 /// </summary>
 internal InputFrame(string caption,Font font,bool report){multiline=report;Height=report?118:Math.Max(40,font.Height+18);Width=240;Margin=new Padding(0,0,0,5);TabStop=false;BackColor=Ink.Paper;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);Editor=new TextBox{AccessibleName=caption,Font=font,ForeColor=Ink.Navy,BackColor=Color.White,BorderStyle=BorderStyle.None,Multiline=report,ReadOnly=report,ScrollBars=report?ScrollBars.Vertical:ScrollBars.None};Controls.Add(Editor);Editor.GotFocus+=delegate{Invalidate();};Editor.LostFocus+=delegate{Invalidate();};Click+=delegate{Editor.Focus();};LayoutEditor();}
 /// <summary>
 /// The null guard covers that early resize. The editor gets an 11-pixel side inset and is centred
 /// vertically. In multiline mode it fills the height minus 16 pixels.
 /// </summary>
 void LayoutEditor(){if(Editor==null)return;int x=11;int h=multiline?Math.Max(10,Height-16):Editor.PreferredHeight;Editor.SetBounds(x,(Height-h)/2,Math.Max(12,Width-2*x),h);}
 protected override void OnResize(EventArgs e){base.OnResize(e);LayoutEditor();}
 /// <summary>
 /// The border is gold and 2 pixels wide while the editor has focus, otherwise grey-blue at 1.2
 /// pixels.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(Parent==null?Ink.Paper:Parent.BackColor);using(var p=Ink.Round(new Rectangle(2,2,Math.Max(3,Width-5),Math.Max(3,Height-5)),18))using(var pen=new Pen(Editor.Focused?Ink.Gold:Color.FromArgb(107,131,157),Editor.Focused?2:1.2F)){g.FillPath(Brushes.White,p);g.DrawPath(pen,p);}}
}

internal sealed class ThunderbirdInbox {
 /// <summary>
 /// Length, write time and creation time together decide whether a file counts as unchanged since
 /// it was last checked.
 /// </summary>
 internal sealed class Stamp {
  internal long Length;internal long Modified;internal long Created;
  // Off Windows the runtime gives the inode change time as creation time, which every append moves.
  internal Stamp(string path){var info=new FileInfo(path);Length=info.Length;Modified=info.LastWriteTimeUtc.Ticks;Created=StorageVolumes.IsWindows?info.CreationTimeUtc.Ticks:0;}
  /// <summary>
  /// A null previous stamp never matches, so a file seen for the first time is always processed.
  /// </summary>
  internal bool Same(Stamp other){return other!=null&&Length==other.Length&&Modified==other.Modified&&Created==other.Created;}
 }
 /// <summary>
 /// Stamps are committed here only after a scan reports full coverage.
 /// </summary>
 readonly Dictionary<string,Stamp> checkedFiles=new Dictionary<string,Stamp>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Maildir folders scanned at least once. On the first pass only the 25 newest messages are taken.
 /// </summary>
 readonly HashSet<string> openedDirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Records the time a maildir was first seen, minus 2 minutes. Later passes add older-ranked
 /// messages written since then.
 /// </summary>
 readonly Dictionary<string,DateTime> dirStart=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Reads Path= values only inside [Profile…] sections, converts slashes, and resolves relative
 /// values against root. Subfolders of Profiles are used only when the ini file yields nothing.
 /// </summary>
 internal static IEnumerable<string> Profiles(string root){var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(!StorageVolumes.CanMonitor(root))return result;var ini=Path.Combine(root,"profiles.ini");if(File.Exists(ini)){bool inProfile=false;foreach(var raw in File.ReadLines(ini)){var line=raw.Trim();if(line.StartsWith("["))inProfile=line.StartsWith("[Profile",StringComparison.OrdinalIgnoreCase);if(inProfile&&line.StartsWith("Path=",StringComparison.OrdinalIgnoreCase)){var value=line.Substring(5).Replace('/',Path.DirectorySeparatorChar);if(value.Length>0)result.Add(Path.GetFullPath(Path.IsPathRooted(value)?value:Path.Combine(root,value)));}}}var extras=Path.Combine(root,"Profiles");if(result.Count==0&&Directory.Exists(extras))foreach(var profile in Directory.GetDirectories(extras))result.Add(profile);return result;}
 /// <summary>
 /// Excludes reparse points such as symbolic links and junctions.
 /// </summary>
 static bool Regular(string p){return (File.GetAttributes(p)&FileAttributes.ReparsePoint)==0;}
 /// <summary>
 /// Returns the offset of the first "From " that begins a line within [position, end), or end if
 /// there is none. For example, if byte 99 is '\n' and bytes 100–104 spell "From ", position 100
 /// returns 100. The end-start&gt;=5 check keeps the whole marker before end.
 /// </summary>
 static long Envelope(Stream s,long position,long end){s.Position=position;bool begins=position==0;if(position>0){s.Position=position-1;begins=s.ReadByte()=='\n';}while(s.Position<end){int c=s.ReadByte();if(c<0)break;if(begins&&c=='F'){long start=s.Position-1;if(end-start>=5&&s.ReadByte()=='r'&&s.ReadByte()=='o'&&s.ReadByte()=='m'&&s.ReadByte()==' ')return start;s.Position=start+1;}begins=c=='\n';}return end;}
 /// <summary>
 /// Copies at most the last 32 MiB, beginning at a message boundary. For a grown file with the same
 /// creation stamp whose old end starts a message, only the new tail is copied. With no history, a
 /// 40 MiB file starts at 8 MiB, then moves to the next "From "; shortened becomes true. It returns
 /// 0, and creates no file, when no boundary remains. A short read means the file shrank, and that
 /// throws.
 /// </summary>
 static long Snapshot(string input,string dest,Stamp current,Stamp previous,CancellationToken token,out bool shortened){const long cap=32L*1024*1024;long start=Math.Max(0,current.Length-cap);bool append=previous!=null&&previous.Created==current.Created&&previous.Length<current.Length;shortened=start>(append?previous.Length:0);using(var source=new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,65536)){if(append&&previous.Length>=start&&Envelope(source,previous.Length,Math.Min(current.Length,previous.Length+6))==previous.Length)start=previous.Length;else if(start>0)start=Envelope(source,start,current.Length);if(start==current.Length)return 0;source.Position=start;using(var output=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[65536];long remaining=current.Length-start;while(remaining>0){token.ThrowIfCancellationRequested();int n=source.Read(buffer,0,(int)Math.Min(remaining,buffer.Length));if(n==0)throw new IOException("Archivio Thunderbird modificato durante la lettura.");output.Write(buffer,0,n);remaining-=n;}}return current.Length-start;}}
 /// <summary>
 /// Each INBOX entry is either an mbox file or a maildir folder. The profiles counter keeps
 /// snapshot names unique. An mbox stamp is remembered only if it is unchanged after copying;
 /// otherwise it counts as an access to retry. Maildir collection stops at 250 files in total. The
 /// temporary folder is always deleted.
 /// </summary>
 internal string Scan(string root,CancellationToken token,ScanProgress progress){string dir=Path.Combine(App.Profile,"posta-"+Guid.NewGuid().ToString("N"));var remember=new Dictionary<string,Stamp>(StringComparer.OrdinalIgnoreCase);var files=new List<string>();var maildirs=new List<String>();int profiles=0,skipped=0,denied=0;Directory.CreateDirectory(dir);try{foreach(var profile in Profiles(root))foreach(var backend in new[]{"ImapMail","Mail"}){var mailRoot=Path.Combine(profile,backend);if(!StorageVolumes.CanMonitor(mailRoot)||!Directory.Exists(mailRoot))continue;if(!Regular(mailRoot))continue;foreach(var account in Directory.EnumerateDirectories(mailRoot)){token.ThrowIfCancellationRequested();if(!Regular(account))continue;foreach(var item in Directory.EnumerateFileSystemEntries(account).Where(p=>Path.GetFileName(p).Equals("INBOX",StringComparison.OrdinalIgnoreCase))){if(!Regular(item))continue;profiles++;if(File.Exists(item)){try{var now=new Stamp(item);Stamp before;checkedFiles.TryGetValue(item,out before);if(now.Same(before))continue;var snap=Path.Combine(dir,"inbox-"+profiles+".mbox");bool shortened;long sent=Snapshot(item,snap,now,before,token,out shortened);if(shortened)skipped++;if(sent!=0)files.Add(snap);if(now.Same(new Stamp(item)))remember[item]=now;else denied++;continue;}catch(IOException){denied++;continue;}catch(UnauthorizedAccessException){denied++;continue;}}foreach(var subfolder in new[]{"cur","new"}){var maildir=Path.Combine(item,subfolder);if(!Directory.Exists(maildir)||!Regular(maildir))continue;bool firstOpen=!openedDirs.Contains(maildir);if(!dirStart.ContainsKey(maildir))dirStart[maildir]=DateTime.UtcNow.AddMinutes(-2);var ordered=new DirectoryInfo(maildir).EnumerateFiles().Where(f=>(f.Attributes&FileAttributes.ReparsePoint)==0).OrderByDescending(f=>f.LastWriteTimeUtc);var candidates=ordered.Take(25).ToList();if(!firstOpen)candidates.AddRange(ordered.Skip(25).TakeWhile(f=>f.LastWriteTimeUtc>=dirStart[maildir]));foreach(var message in candidates){if(files.Count>=250)break;token.ThrowIfCancellationRequested();Stamp now;try{now=new Stamp(message.FullName);}catch(IOException){continue;}Stamp before;checkedFiles.TryGetValue(message.FullName,out before);if(!now.Same(before)){remember[message.FullName]=now;files.Add(message.FullName);} }maildirs.Add(maildir);}}}}
 // Stamps and opened maildirs are committed only when the mail scan result lacks the incomplete or
 // coverage markers, so unverified files are examined again next time.
 if(profiles==0)return "Thunderbird · nessuna Posta in arrivo sincronizzata trovata nei percorsi standard del profilo.";string result=files.Count==0?"":MailScan.Files(files.ToArray(),token,progress,"Posta Thunderbird");if(!result.Contains("Analisi incompleta")&&!result.Contains("Copertura da verificare")){foreach(var pair in remember)checkedFiles[pair.Key]=pair.Value;foreach(var directory in maildirs)openedDirs.Add(directory);}if(skipped>0||denied>0)result=result+"\r\nControllo parziale · archivi limitati ai messaggi interi negli ultimi 32 MiB: "+skipped+" · accessi da riprovare: "+denied+".";return result.Trim();}
 finally{Directory.Delete(dir,true);}}
}
