/*
 * Lists portable devices through a COM device manager, then copies their files into a temporary
 * folder under App.Profile so the existing scanners can read them, and swaps the temporary paths
 * in each report back to device paths. Scan picks a quick pass over a selected subset or a full
 * walk that copies and scans in batches. Premium collects network and disk information from WMI
 * into titled text sections, and builds or compares a saved SHA-256 reference for a local folder.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Text;

internal static class PortableStorage {
 /// <summary>
 /// Method order must match the native vtable, because an IUnknown-based interop interface binds
 /// calls by slot position; reordering or inserting members would call the wrong native method.
 /// </summary>
 [ComImport, Guid("A1567595-4C2F-4574-A6FA-ECEF917B9A40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 private interface IPortableDeviceManager { void GetDevices(IntPtr ids,ref uint count); void RefreshDeviceList(); void GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id,[MarshalAs(UnmanagedType.LPWStr)] StringBuilder name,ref uint count); }
 internal static List<DataDevice> Snapshot() {
  var result=new List<DataDevice>(); var manager=(IPortableDeviceManager)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0AF10CEC-2ECD-4B92-9581-34F6AE0637F3"),true));
  // The first call passes no buffer and only returns the device count; a count of 0 or above 8192
  // yields an empty list.
  try { uint count=0; manager.GetDevices(IntPtr.Zero,ref count); if(count==0 || count>8192) return result;
   int n=(int)count; IntPtr list=Marshal.AllocCoTaskMem(n*IntPtr.Size);
   // Every slot is zeroed first so the finally block can free all n slots even when the second
   // call fills fewer of them, since freeing a null pointer does nothing.
   try { for(int i=0;i<n;i++) Marshal.WriteIntPtr(list,i*IntPtr.Size,IntPtr.Zero); manager.GetDevices(list,ref count);
    // Ids containing USBSTOR# or STORAGE#VOLUME are skipped. The friendly name is read in two
    // calls, one for the length and one into a buffer of that size; any COM failure keeps the
    // default label.
    for(int i=0;i<Math.Min(n,(int)count);i++){ string id=Marshal.PtrToStringUni(Marshal.ReadIntPtr(list,i*IntPtr.Size)); if(string.IsNullOrEmpty(id)||id.IndexOf("USBSTOR#",StringComparison.OrdinalIgnoreCase)>=0||id.IndexOf("STORAGE#VOLUME",StringComparison.OrdinalIgnoreCase)>=0) continue; string label="Dispositivo portatile"; try { uint len=0; manager.GetDeviceFriendlyName(id,null,ref len); if(len>1 && len<8192){ var b=new StringBuilder((int)len); manager.GetDeviceFriendlyName(id,b,ref len); if(b.Length>0) label=b.ToString(); } } catch(COMException) {} result.Add(new DataDevice{Id=id,Portable=true,Label=label}); }
   } finally { for(int i=0;i<n;i++) Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(list,i*IntPtr.Size)); Marshal.FreeCoTaskMem(list); }
  } finally { Marshal.FinalReleaseComObject(manager); }
  return result; }
 /// <summary>
 /// Exceptions that count as one unreadable item; any other type propagates and ends the scan.
 /// </summary>
 private static bool ReadError(Exception ex) { return ex is IOException || ex is UnauthorizedAccessException || ex is COMException; }
 /// <summary>
 /// Throws OperationCanceledException when the device id no longer matches, the target was removed
 /// or cancel is already set. The stop delegate also returns true on App.Paused, so a pause ends
 /// the read the same way as cancellation.
 /// </summary>
 internal static string Scan(DataDevice target,Func<bool> cancel,ScanProgress progress,bool quick=false) {
  var device=MediaDevices.MediaDevice.GetDevices().FirstOrDefault(d=>string.Equals(d.DeviceId,target.Id,StringComparison.OrdinalIgnoreCase));
  if(device==null || target.Removed || cancel()) throw new OperationCanceledException();
  device.Connect(MediaDevices.MediaDeviceAccess.GenericRead,MediaDevices.MediaDeviceShare.Read|MediaDevices.MediaDeviceShare.Write,false); Func<bool> stop=()=>target.Removed||cancel()||App.Paused();
  try { return quick?ReadQuick(device,target.Label,stop,progress):ReadFiles(device,target.Label,stop,progress); } finally { device.Disconnect(); }
 }
 /// <summary>
 /// Copies one device file to a local path and returns it. Control and invalid file-name characters
 /// are removed and the last 100 kept; the 8-digit index keeps names unique, e.g. index 7 and
 /// "photo.jpg" give "00000007-photo.jpg". Exceeding limit throws IOException, which ReadError
 /// counts as inaccessible. On any failure the partial file is deleted and the exception rethrown.
 /// </summary>
 private static string Stage(MediaDevices.MediaFileInfo file,string work,int index,byte[] buffer,long limit,Func<bool> cancel,out long copied) {
  string name=new string(file.Name.Where(ch=>ch>=32 && !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()); if(name.Length>100) name=name.Substring(name.Length-100);
  string local=Path.Combine(work,index.ToString("D8")+"-"+name.TrimEnd('.',' ')); copied=0;
  try { using(Stream input=file.OpenRead()) using(var output=new FileStream(local,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { int read; while((read=input.Read(buffer,0,buffer.Length))>0) { if(cancel()) throw new OperationCanceledException(); copied+=read; if(copied>limit) throw new IOException("Limite di copia locale raggiunto."); output.Write(buffer,0,read); } } return local; }
  catch { File.Delete(local); throw; } }
 private static string ReadQuick(MediaDevices.MediaDevice device,string label,Func<bool> cancel,ScanProgress progress) {
  progress.Preparing("Selezione dei file per la scansione rapida"); int inaccessible;
  // QuickMedia.Select receives delegates for listing children, telling directories apart, name,
  // length, and items that are neither file nor directory; unreadable items come back through
  // inaccessible.
  var selected=QuickMedia.Select<MediaDevices.MediaFileSystemInfo>(device.GetRootDirectory(),dir=>((MediaDevices.MediaDirectoryInfo)dir).EnumerateFileSystemInfos(),item=>item is MediaDevices.MediaDirectoryInfo,item=>item.Name,item=>(long)item.Length,item=>!(item is MediaDevices.MediaDirectoryInfo) && !(item is MediaDevices.MediaFileInfo),cancel,out inaccessible);
  string work=Path.Combine(App.Profile,"Scansione-periferica-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
  // Staged data is capped at 64 MiB overall and 16 MiB per file, and never beyond free space minus
  // a 64 MiB reserve. Example: 100 MiB free gives 36 MiB, so the cap is 16 MiB; after 60 MiB
  // copied the budget leaves 4 MiB for the next file.
  try { var buffer=new byte[128*1024]; var names=new Dictionary<string,string>(); var drive=new DriveInfo(Path.GetPathRoot(work)); long budget=64L*1024*1024,freeReserve=64L*1024*1024; int index=0;
   foreach(MediaDevices.MediaFileInfo item in selected) { if(cancel()) throw new OperationCanceledException(); progress.Preparing("Lettura della periferica · "+item.Name); long free=Math.Max(0,drive.AvailableFreeSpace-freeReserve); try { long bytes; string local=Stage(item,work,++index,buffer,Math.Min(free,Math.Min(budget,16L*1024*1024)),cancel,out bytes); budget-=bytes; names.Add(local,item.FullName); } catch(Exception ex) when(ReadError(ex)){ inaccessible++; } }
   // Replaces each staged path in the report with the file's full path on the device.
   string output=Scanning.QuickFiles(names.Keys.ToList(),inaccessible,cancel,progress,"Periferica · "+label); foreach(var pair in names) output=output.Replace(pair.Key,pair.Value); return output;
  } finally { Directory.Delete(work,true); }
 }
 /// <summary>
 /// Walks the whole device depth-first and stages files in batches; each flush scans the work
 /// folder, rewrites paths, appends the output while the report is under 160000 characters, deletes
 /// the staged files and adds them to inspected.
 /// </summary>
 private static string ReadFiles(MediaDevices.MediaDevice device,string label,Func<bool> cancel,ScanProgress progress) {
  string work=Path.Combine(App.Profile,"Scansione-periferica-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
  var names=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); var report=new StringBuilder(); int inspected=0,inaccessible=0,stageIndex=0; long batchBytes=0;
  Action flush=()=>{ if(names.Count==0) return; string output=Scanning.Manual(work,cancel,progress,"Periferica · "+label,false); foreach(var pair in names) output=output.Replace(pair.Key,pair.Value); if(report.Length<160000) report.AppendLine(output); foreach(string file in names.Keys) File.Delete(file); inspected+=names.Count; names.Clear(); batchBytes=0; };
  try { var folders=new Stack<MediaDevices.MediaDirectoryInfo>(); var visited=new HashSet<string>(StringComparer.Ordinal); folders.Push(device.GetRootDirectory()); var buffer=new byte[128*1024]; var drive=new DriveInfo(Path.GetPathRoot(work));
   // visited holds folder ids so a folder reached twice is read once. A folder whose listing fails
   // counts as one inaccessible item and is skipped.
   while(folders.Count>0) { if(cancel()) throw new OperationCanceledException(); var folder=folders.Pop(); if(!visited.Add(folder.Id)) continue; MediaDevices.MediaFileSystemInfo[] items; try { items=folder.EnumerateFileSystemInfos().ToArray(); } catch(Exception ex) when(ReadError(ex)) { inaccessible++; continue; }
    // Unlike ReadQuick there is no per-file cap, only free space minus 64 MiB. A batch flushes at
    // 128 files or 64 MiB staged.
    foreach(var item in items) { if(cancel()) throw new OperationCanceledException(); var child=item as MediaDevices.MediaDirectoryInfo; if(child!=null){folders.Push(child);continue;} var file=item as MediaDevices.MediaFileInfo; if(file==null) continue; progress.Preparing("Lettura della periferica · "+file.Name); long free=Math.Max(0,drive.AvailableFreeSpace-64L*1024*1024); string local; long copied; try { local=Stage(file,work,++stageIndex,buffer,free,cancel,out copied); } catch(Exception ex) when(ReadError(ex)) { inaccessible++; continue; } names.Add(local,file.FullName); batchBytes+=copied; if(names.Count>=128 || batchBytes>=64L*1024*1024) flush(); }
   }
   // The last flush handles the leftover partial batch. A warning is raised when any access failed
   // or nothing was inspected.
   flush(); if(inspected==0) progress.Begin("Nessun file accessibile",0,0); if(inaccessible>0 || inspected==0) progress.Warn();
   return "File analizzati: "+inspected+" · Accessi non riusciti: "+inaccessible+"\r\n"+report.ToString();
  } finally { Directory.Delete(work,true); } }
}

internal static class Premium {
 /// <summary>
 /// Yields rows lazily, so the searcher stays open until enumeration ends and query errors surface
 /// inside the caller's loop. Each row maps only the requested columns, with null shown as "—".
 /// </summary>
 private static IEnumerable<Dictionary<string,string>> Query(string ns,string sql,params string[] columns) { using(var s=new System.Management.ManagementObjectSearcher("root\\"+ns,sql)) using(var rows=s.Get()) foreach(var row in rows) using(row) { var result=new Dictionary<string,string>(); foreach(string c in columns) { object v=row[c]; result[c]=v==null?"—":Convert.ToString(v); } yield return result; } }
 /// <summary>
 /// Lines already appended before an exception stay in the output, followed by the error message
 /// and a blank line.
 /// </summary>
 private static void Section(StringBuilder b,string title,Action a){ b.AppendLine(title); try{a();}catch(Exception ex){ b.AppendLine("Dati non disponibili · "+ex.Message); } b.AppendLine(); }
 internal static string Network() {
  var b=new StringBuilder();
  // NetworkCategory "1" maps to private and "2" to domain; every other value, including "0", is
  // shown as public.
  Section(b,"CONNESSIONI",()=>{foreach(var p in Query("StandardCimv2","select InterfaceAlias,Name,NetworkCategory from MSFT_NetConnectionProfile","InterfaceAlias","Name","NetworkCategory")) b.AppendLine(p["InterfaceAlias"]+" · "+p["Name"]+" · "+(p["NetworkCategory"]=="1"?"Privata":p["NetworkCategory"]=="2"?"Dominio":"Pubblica"));});
  // FirewallEnabled is read as an indexed property keyed by profile flag 1, 2 and 4, which is why
  // flag doubles after each name.
  Section(b,"FIREWALL WINDOWS",()=>{var t=Type.GetTypeFromProgID("HNetCfg.FwPolicy2",true);var p=Activator.CreateInstance(t);try{int flag=1;foreach(string name in new[]{"Dominio","Privato","Pubblico"}){bool active=(bool)t.InvokeMember("FirewallEnabled",BindingFlags.GetProperty,null,p,new object[]{flag});b.AppendLine(name+" · "+(active?"Attivo":"Disattivato"));flag*=2;}}finally{Marshal.ReleaseComObject(p);}});
  // AddressFamily 2 selects IPv4. Only entries whose State parses to 2 through 5 are listed, and a
  // missing, all-zero or broadcast link address is skipped.
  Section(b,"DISPOSITIVI IPv4 OSSERVATI DA WINDOWS",()=>{int count=0;foreach(var n in Query("StandardCimv2","select IPAddress,LinkLayerAddress,State,InterfaceIndex from MSFT_NetNeighbor where AddressFamily=2","IPAddress","LinkLayerAddress","State","InterfaceIndex")){int state;if(int.TryParse(n["State"],out state) && state>=2 && state<=5){string mac=n["LinkLayerAddress"];if(mac!="—" && mac!="00-00-00-00-00-00" && mac!="FF-FF-FF-FF-FF-FF"){b.AppendLine(n["IPAddress"]+" · "+mac+" · interfaccia "+n["InterfaceIndex"]);count++;}}}if(count==0)b.AppendLine("Nessuna voce in cache.");});
  return b.ToString();
 }
 internal static string Disks() {
  var b=new StringBuilder();
  // Size is divided by 2^30 and rounded to one decimal, e.g. 500107862016 bytes gives 465.8; an
  // unparseable size shows 0.
  Section(b,"DISCHI FISICI",()=>{foreach(var d in Query(@"Microsoft\Windows\Storage","select FriendlyName,Size,HealthStatus,DeviceId from MSFT_PhysicalDisk","FriendlyName","Size","HealthStatus","DeviceId")){double bytes;double.TryParse(d["Size"],out bytes);string health=d["HealthStatus"];b.AppendLine("Disco "+d["DeviceId"]+" · "+d["FriendlyName"]+" · "+Math.Round(bytes/1073741824,1)+" GB · "+(health=="0"?"Integro":health=="1"?"Attenzione":health=="2"?"Critico":"Stato sconosciuto"));}});
  Section(b,"CONTATORI FORNITI DAL DISPOSITIVO",()=>{foreach(var d in Query(@"Microsoft\Windows\Storage","select DeviceId,Temperature,Wear,PowerOnHours from MSFT_StorageReliabilityCounter","DeviceId","Temperature","Wear","PowerOnHours"))b.AppendLine("Disco "+d["DeviceId"]+" · Temperatura "+d["Temperature"]+" °C · Usura "+d["Wear"]+" % · Ore "+d["PowerOnHours"]);});
  return b.ToString(); }
 internal static string Integrity(string folder,bool create,Func<bool> cancel,ScanProgress progress) {
  // The root must exist and must not be a reparse point.
  if(!Directory.Exists(folder) || (File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0) throw new IOException("Scegli una cartella locale accessibile.");
  // The reference file is named after a hash of the upper-cased root plus separator, so case
  // variants of one path share a reference. Keys are relative to prefix, e.g. "C:\Data\" and
  // "C:\Data\sub\a.txt" give "sub\a.txt".
  string root=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), prefix=root+Path.DirectorySeparatorChar,directory=Path.Combine(App.Profile,"integrita"),reference=Path.Combine(directory,App.HashText(prefix.ToUpperInvariant())+".json");
  if(!create && !File.Exists(reference)) throw new IOException("Crea prima il riferimento per questa cartella.");
  var current=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); int errors=0; var files=new List<string>(); foreach(var file in Scanning.Walk(folder,x=>errors++,cancel,directory,false)) { files.Add(file); progress.Found(); }
  progress.Begin("Verifica SHA-256",files.Count,0);
  // A file that fails to hash is counted in errors and left out of current; progress still
  // advances.
  foreach(var file in files) { try { if(cancel()) throw new OperationCanceledException(); current[file.Substring(prefix.Length)]=App.Hash(file); } catch(IOException) { errors++; } catch(UnauthorizedAccessException) { errors++; } progress.Advance(); }
  if(cancel()) throw new OperationCanceledException(); if(errors>0) progress.Warn();
  // Creation refuses to save when anything was unreadable, so a saved reference always covers
  // every file found.
  if(create){ if(errors>0) throw new IOException("Riferimento non salvato. Elementi illeggibili: "+errors); App.Save(reference,App.Json().Serialize(new{folder=folder,utc=DateTime.UtcNow.ToString("o"),files=current.Select(h=>new{path=h.Key,hash=h.Value}).ToArray()})); return "Riferimento SHA-256 salvato · "+current.Count+" file.";}
  // Saved paths missing from current count as absent, and case-insensitively different hashes as
  // modified. Each compared path is removed from current, so what remains afterwards is new.
  var saved=App.Items(App.Load(reference)["files"]).OfType<Dictionary<string,object>>(); var details=new List<string>(); int changed=0; foreach(var item in saved) { string p=App.Str(item,"path"),now; string state=!current.TryGetValue(p,out now)?"Assente o illeggibile":!string.Equals(now,App.Str(item,"hash"),StringComparison.OrdinalIgnoreCase)?"Modificato":""; if(state!="") { changed++; if(details.Count<250) details.Add(state+" · "+p);} current.Remove(p);}
  // changed counts every difference, while details stop at 250 lines.
  changed+=current.Count; foreach(var added in current.Keys.Take(250-details.Count)) details.Add("Nuovo · "+added); return "Differenze: "+changed+" · Accessi non riusciti: "+errors+Environment.NewLine+string.Join(Environment.NewLine,details);
 }
}
