/*
 * Fetches a signed release manifest over a hand-built HTTPS client and checks its RSA signature.
 * It then downloads the client jar and a Java runtime zip in hash-checked 1 MiB chunks that resume
 * from a .part file, unpacks the runtime against its inventory and starts the game. Prepare runs
 * the chain Latest, Verify, Download, Runtime and then records the manifest as installed.json. Run
 * drives Prepare either headless with --verify-only or from a worker thread behind a progress
 * form. The static root must be set before Local is used, and Prepare must set client and runtime
 * before Game reads them. LegacyEntry makes the BouncyCastle assembly resolvable from an embedded
 * resource before the updater code runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

/// <summary>
/// One downloadable file: a whole-file SHA-256, a size in bytes, and one SHA-256 per 1 MiB chunk.
/// For example, 2,500,000 bytes needs exactly 3 chunk digests. Locally the file is stored under its
/// whole-file digest.
/// </summary>
public sealed class Artifact
{
    public string sha256;
    public long size;
    public string[] chunks;
}

/// <summary>
/// Body of the signed manifest. runtime serves 64-bit Windows 6.x and later, runtime_x86 serves
/// 32-bit Windows 6.x and later, and runtime_xp serves major versions below 6; the last two may be
/// absent.
/// </summary>
public sealed class Release
{
    public int format;
    /// <summary>
    /// Must be positive; Prepare compares it with the installed.json copy to refuse going
    /// backwards.
    /// </summary>
    public long sequence;
    public string version;
    public string cache;
    public Artifact client;
    public Artifact runtime;
    public Artifact runtime_x86;
    public Artifact runtime_xp;
}

/// <summary>
/// Shape of latest.json: base64 manifest JSON bytes plus a base64 signature over exactly those
/// bytes.
/// </summary>
public sealed class Envelope
{
    public string manifest;
    public string signature;
}
static class CyvaLioUpdater
{
 const string Origin = "https://downloads.example/excludecf/xp-test/updates/";
 const string PublicKey = "<RSAKeyValue><Modulus>nnbdYBhajNalmqCAdaEVw10unxjNIK3ogihJZbcik9t61iGsIbCliM8iMbujSCByfZHTpATueVTN+HPZPxMl9AYlbGiEurGXsC+WT+ZkLmnrXKvypqtzklOp6tWzPP8lQ6wGApMNzqWXjPr+U43OJWnztURb7gnIpxhxbz92M+y56/uIwElqr1jJtRd2QqicDHeut5l0GyrMwDvAPU3wGDJElg9s8Hlp0ihSeXS7lmqFZ7oSQb9oeawh6xuLJjaPKe/3bskIUonOeisBKyLaVXr+7vLAJNh69NkVc2hwqPsVLjQAAz271UOScBxl7bnwSuoF8mro9YsrcFWr/pI06kWY1NYUQpN0apSepXU+ey6W26RVz6meH3lls9az6FfjFiLHmUDKPar2rBxL0X8Wlo+Zn64MAXqFczrxW/X/jt9n49wCmD5EZNybeJdxmioa5nT+zVyVTBNS2ouxSKSgxUJZNPypMuu8yIyEfMo77vylUTy7SCsOBmdwLX79vNIN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 /// <summary>
 /// Chunk size used both for the expected chunk count and for download offsets.
 /// </summary>
 const int Chunk = 1024 * 1024;
 /// <summary>
 /// The JSON length cap equals the 256 KiB byte cap applied in Latest and in LegacyRequest.
 /// </summary>
 static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
 /// <summary>
 /// Run sets root; Prepare sets client and runtime, which Game and the verify summary then read.
 /// </summary>
 internal static string root, client, runtime;
 /// <summary>
 /// No-op until Run installs the form updater, so headless verify reports nothing.
 /// </summary>
 static Action<string,int> status = delegate { };
 static string Hash(byte[] data) { using (var sha=new SHA256Managed()) return Hex(sha.ComputeHash(data)); }
 static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-",""  ).ToLowerInvariant(); }
 static string FileHash(string path) { using(var sha=new SHA256Managed()) using(var input=File.OpenRead(path)) return Hex(sha.ComputeHash(input)); }
 /// <summary>
 /// Walks from the full path up to the drive root and throws if any existing component is a reparse
 /// point such as a symlink or junction; components that do not exist yet are skipped.
 /// </summary>
 static void Safe(string path) { for(var current=Path.GetFullPath(path); current!=null; current=Path.GetDirectoryName(current)) if((Directory.Exists(current)||File.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException("Unsupported link in application folder."); }
 static string Local(string name) { var path=Path.Combine(root,name); Safe(path); return path; }
 /// <summary>
 /// Writes to a .new sibling and then replaces or moves it over the target, so the target holds
 /// either the old or the whole new text.
 /// </summary>
 static void AtomicText(string path,string text) { Safe(path); var temporary=path+".new"; Safe(temporary); File.WriteAllText(temporary,text,Encoding.UTF8); if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path); }
 /// <summary>
 /// Exactly 64 lowercase hex characters, matching what Hex produces; uppercase digests are
 /// rejected.
 /// </summary>
 static bool Digest(string s) { return s!=null && Regex.IsMatch(s,@"\A[a-f0-9]{64}\z"); }
 // Internal only: a caller supplying a policy-valid manifest already has RSA verified.
 static void Validate(Artifact a,long max) { if(a==null||!Digest(a.sha256)||a.size<=0||a.size>max||a.chunks==null||a.chunks.Length!=(a.size+Chunk-1)/Chunk) throw new IOException("Invalid update artifact."); foreach(var chunk in a.chunks) if(!Digest(chunk)) throw new IOException("Invalid update chunk."); }
 /// <summary>
 /// Checks the signature over the raw manifest bytes before anything is deserialized, then parses
 /// those same bytes. The method also re-checks installed.json.
 /// </summary>
 internal static Release Verify(string text) { var envelope=Json.Deserialize<Envelope>(text); var manifest=Convert.FromBase64String(envelope.manifest); var signature=Convert.FromBase64String(envelope.signature); if(!LegacyCrypto.VerifySignature(PublicKey,manifest,signature)) throw new IOException("Update signature is invalid."); var release=Json.Deserialize<Release>(Encoding.UTF8.GetString(manifest));
 // client must be at most 256 MiB and runtimes at most 512 MiB; runtime is required, while the x86
 // and XP runtimes are checked only when present.
 if(release.format!=1 || release.sequence<=0 || !Digest(release.cache) || release.version==null || !Regex.IsMatch(release.version,@"\A[A-Za-z0-9._-]{1,64}\z")) throw new IOException("Invalid release metadata."); Validate(release.client,256*1024*1024L); Validate(release.runtime,512L*1024*1024); if(release.runtime_x86!=null) Validate(release.runtime_x86,512L*1024*1024); if(release.runtime_xp!=null) Validate(release.runtime_xp,512L*1024*1024); return release; }
 internal static Artifact SelectRuntime(Release release,bool os64) { return SelectRuntimeForVersion(release,os64,Environment.OSVersion.Version); }
 /// <summary>
 /// Windows XP (5.1) always gets runtime_xp whatever os64 says; Windows 7 (6.1) gets runtime when
 /// 64-bit and runtime_x86 otherwise. A missing choice throws.
 /// </summary>
 internal static Artifact SelectRuntimeForVersion(Release release,bool os64,Version version) { var selected=version.Major<6?release.runtime_xp:(os64?release.runtime:release.runtime_x86); if(selected==null) throw new IOException("No Java package for this Windows version."); return selected; }
 /// <summary>
 /// Null-tolerant digest so optional runtimes can be compared between manifests.
 /// </summary>
 static string RuntimeDigest(Artifact artifact) { return artifact==null?null:artifact.sha256; }
 static LegacyRequest Request(string url) { return new LegacyRequest(url); }
 /// <summary>
 /// The tick-count query string makes each request URL unique, and the read loop enforces a 256 KiB
 /// limit as bytes arrive.
 /// </summary>
 static string Latest()
 { using(var response=Request(Origin+"latest.json?t="+DateTime.UtcNow.Ticks).GetResponse()) { if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("Cannot check for updates."); using(var stream=response.GetResponseStream()) using(var memory=new MemoryStream()) { var buffer=new byte[4096]; int count; while((count=stream.Read(buffer,0,buffer.Length))>0) { if(memory.Length+count>256*1024) throw new IOException("Update metadata is too large."); memory.Write(buffer,0,count); } return Encoding.UTF8.GetString(memory.ToArray()); } } }
 /// <summary>
 /// Read may return fewer bytes than asked, so it loops until the block is full and throws if the
 /// stream ends first.
 /// </summary>
 static byte[] ReadBlock(Stream input,int size) { var data=new byte[size]; int offset=0,count; while(offset<size && (count=input.Read(data,offset,size-offset))>0) offset+=count; if(offset!=size) throw new EndOfStreamException("Connection interrupted. Open the launcher again to resume."); return data; }
 /// <summary>
 /// Tries, in order, an already verified cached file, then a matching CyvaLio.jar next to the
 /// executable, then a chunked resume into a .part file. Returns the path of the
 /// whole-file-verified cache copy.
 /// </summary>
 internal static string Download(Artifact a,string extension,string label)
 {
  var cachedFile=Local(a.sha256+extension);
  // The size comparison runs first so a wrong-length file is rejected without hashing it.
  if(File.Exists(cachedFile)&&new FileInfo(cachedFile).Length==a.size&&FileHash(cachedFile)==a.sha256)
   return cachedFile;
  var installed=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"CyvaLio.jar");
  // The installed jar shortcut applies only to .jar downloads and requires both size and digest to
  // match.
  if(extension==".jar"&&File.Exists(installed)&&new FileInfo(installed).Length==a.size&&FileHash(installed)==a.sha256)
  {
   File.Copy(installed,cachedFile,true);
   return cachedFile;
  }
  // The .part name carries the digest, so a new release never resumes into an older release's
  // bytes.
  var partial=Local(a.sha256+extension+".part");
  using(var output=new FileStream(partial,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
  {
   // A .part file longer than the artifact is cut back first.
   if(output.Length>a.size) output.SetLength(a.size);
   for(int i=0;i<a.chunks.Length;i++)
   {
    // With a size of 2,500,000 and i=2, offset is 2,097,152 and count is 402,848, giving a short
    // last chunk.
    long offset=(long)i*Chunk; int count=(int)Math.Min(Chunk,a.size-offset);
    // Progress is computed before the chunk, so it reaches 100 only after the final hash.
    status(label,(int)(offset*100/a.size));
    // A chunk already present in the .part file is rehashed and skipped when it matches; a
    // mismatch falls through to a fresh download of that range.
    if(output.Length>=offset+count)
    {
     output.Position=offset;
     if(Hash(ReadBlock(output,count))==a.chunks[i]) continue;
    }
    Exception last=null; byte[] data=null;
    // Up to three attempts, waiting 1 s and then 2 s between them; the third failure does not
    // wait.
    for(int attempt=0;attempt<3;attempt++)
    {
      try
      {
       var request=Request(Origin+a.sha256+extension);
       request.AddRange(offset,offset+count-1);
       using(var response=request.GetResponse())
       {
        // Accepts only a 206 whose Content-Range names exactly this byte range and the full size,
        // with a matching length and no content encoding.
        if(response.StatusCode!=HttpStatusCode.PartialContent || response.Headers["Content-Range"]!="bytes "+offset+"-"+(offset+count-1)+"/"+a.size || (response.ContentLength>=0 && response.ContentLength!=count) || !(string.IsNullOrEmpty(response.ContentEncoding)||response.ContentEncoding=="identity")) throw new IOException("Invalid download range.");
        // Any byte beyond count counts as oversized.
        using(var stream=response.GetResponseStream()) { data=ReadBlock(stream,count); if(stream.ReadByte()!=-1) throw new IOException("Oversized download."); }
       }
       if(Hash(data)!=a.chunks[i]) throw new IOException("Downloaded block failed verification.");
       // Clearing last marks this chunk as obtained.
       last=null; break;
      }
      catch(Exception ex) when(ex is IOException || ex is WebException)
      {
        last=ex;
        if(attempt<2) Thread.Sleep(1000*(attempt+1));
      }
    }
    // Chunks already written stay in .part, so the next launch resumes from them.
    if(last!=null) throw new IOException("Download paused. Open the launcher again to resume.",last);
    // Flush(true) pushes each chunk to disk before the next one is fetched.
    output.Position=offset; output.Write(data,0,data.Length); output.Flush(true);
   }
   output.SetLength(a.size);
  }
  // The whole-file hash re-checks the result after every chunk has passed its own check.
  if(FileHash(partial)!=a.sha256) throw new IOException("Download failed final verification.");
  // Replace covers a stale cache file that failed the size or hash check earlier.
  if(File.Exists(cachedFile)) File.Replace(partial,cachedFile,null); else File.Move(partial,cachedFile);
  status(label,100); return cachedFile;
 }
 /// <summary>
 /// Rejects backslashes, colons, a leading slash and more than 30 segments, then resolves the path
 /// and requires it inside directory. The added separator stops a sibling such as "staging2" from
 /// passing as inside "staging".
 /// </summary>
 static string Child(string directory,string name)
 { if(string.IsNullOrEmpty(name)||name.Contains("\\")||name.Contains(":")||name.StartsWith("/")||name.Split('/').Length>30) throw new IOException("Invalid runtime path."); var path=Path.GetFullPath(Path.Combine(directory,name.Replace('/',Path.DirectorySeparatorChar))); if(!path.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid runtime path."); Safe(path); return path; }
 /// <summary>
 /// Each inventory line is a digest, a tab and a relative path; CR is tolerated and empty lines are
 /// dropped. Files not listed are not checked.
 /// </summary>
 static void VerifyRuntime(string directory,string inventory)
 { foreach(var line in inventory.Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries)) { var entry=line.TrimEnd('\r').Split('\t'); if(entry.Length!=2 || !Digest(entry[0])) throw new IOException("Invalid runtime inventory.");
  var file=Child(directory,entry[1]);
  if(!File.Exists(file)||FileHash(file)!=entry[0]) throw new IOException("Runtime file needs repair."); } }
 /// <summary>
 /// The target folder is named by the zip digest. An existing folder that verifies is reused;
 /// otherwise the zip is extracted to a unique staging folder, verified and moved into place.
 /// </summary>
 internal static string Runtime(string zip,Artifact artifact) { var target=Local("runtime-"+artifact.sha256); string inventory;
  // The inventory is read from inside the zip and capped at 256 KiB.
  using(var archive=ZipFile.OpenRead(zip)) { var inventoryEntry=archive.GetEntry("runtime.inventory"); if(inventoryEntry==null || inventoryEntry.Length>256*1024) throw new IOException("Missing runtime inventory."); using(var reader=new StreamReader(inventoryEntry.Open(),Encoding.UTF8)) inventory=reader.ReadToEnd();
   if(Directory.Exists(target)) { try { VerifyRuntime(target,inventory); return target; } catch(IOException) { /* repair below */ } }
   var staging=Local("runtime-"+artifact.sha256+".preparing-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(staging);
   // Directory entries are skipped. ExtractToFile without overwrite throws if two entries resolve
   // to the same file.
   foreach(var entry in archive.Entries) { if(entry.FullName.EndsWith("/")) continue; var destination=Child(staging,entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination); }
   VerifyRuntime(staging,inventory);
   // A failing existing folder is renamed aside with a unique suffix rather than deleted.
   if(Directory.Exists(target)) Directory.Move(target,target+".damaged-"+Guid.NewGuid().ToString("N"));
   Directory.Move(staging,target); }
  return target; }
 /// <summary>
 /// Refuses to start if any of these variables is set, since the Java launcher reads them at
 /// startup.
 /// </summary>
 internal static Process Game(bool repair) { foreach(var name in new[]{"JAVA_TOOL_OPTIONS","_JAVA_OPTIONS","JDK_JAVA_OPTIONS","CLASSPATH"}) if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))) throw new IOException("Unexpected Java startup setting: "+name);
   // Starts javaw from the selected runtime with a 768 MB heap on the cached client jar, adding
   // --repair when asked.
   var info=new ProcessStartInfo(Path.Combine(runtime,"bin","javaw.exe")); info.UseShellExecute=false; info.CreateNoWindow=true; info.Arguments="-Xmx768m -jar \""+client+"\""+(repair?" --repair":""); info.WorkingDirectory=root; info.RedirectStandardOutput=true; info.RedirectStandardError=true;
   // Output goes to a per-launch log named by UTC time to the millisecond; gate serializes the
   // output, error, exit and dispose callbacks.
   var writer=new StreamWriter(Local("client-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+".log")){AutoFlush=true}; object gate=new object();
   // The exit handler checks BaseStream because a disposed StreamWriter has none; disposing the
   // process disposes the writer.
   var process=new Process{StartInfo=info}; process.OutputDataReceived+=(s,e)=>{if(e.Data!=null) lock(gate) writer.WriteLine(e.Data);}; process.ErrorDataReceived+=(s,e)=>{if(e.Data!=null) lock(gate) writer.WriteLine(e.Data);}; process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.Exited+=(s,e)=>{lock(gate) if(writer.BaseStream!=null) writer.Flush();}; process.Disposed+=(s,e)=>{lock(gate) writer.Dispose();}; process.EnableRaisingEvents=true; return process; }
 /// <summary>
 /// Refuses a release whose sequence is lower than installed.json, or whose sequence is equal but
 /// any digest, cache or version differs. For example, installed 5 with latest 4 throws, latest 5
 /// with a new client digest throws, and latest 6 proceeds. installed.json is written only once the
 /// runtime is ready.
 /// </summary>
 static void Prepare()
 { status("Checking for client and cache updates...",0);
   var text=Latest(); var latest=Verify(text); var installed=Local("installed.json");
   if(File.Exists(installed)) { var old=Verify(File.ReadAllText(installed)); if(latest.sequence<old.sequence || (latest.sequence==old.sequence && (latest.client.sha256!=old.client.sha256 || latest.runtime.sha256!=old.runtime.sha256 || RuntimeDigest(latest.runtime_x86)!=RuntimeDigest(old.runtime_x86) || RuntimeDigest(latest.runtime_xp)!=RuntimeDigest(old.runtime_xp) || latest.cache!=old.cache || latest.version!=old.version))) throw new IOException("The update server returned an older or conflicting release."); }
   client=Download(latest.client,".jar","Downloading client (saved progress resumes)...");
  Artifact selectedRuntime=SelectRuntime(latest,Environment.Is64BitOperatingSystem);
  // The label follows the same version and bitness rules as SelectRuntimeForVersion.
  string runtimeName=Environment.OSVersion.Version.Major<6?"XP-compatible 32-bit":(Environment.Is64BitOperatingSystem?"64-bit":"32-bit");
  var zip=Download(selectedRuntime,".zip","Downloading "+runtimeName+" Java (one-time setup)...");
  status("Verifying "+runtimeName+" Java...",100);
  runtime=Runtime(zip,selectedRuntime); AtomicText(installed,text);
  status("Checking cache version and game files...",100);
 }
 [STAThread]
 internal static int Run(string[] args)
 {
  // The default data folder lives under LocalApplicationData, and --data-dir replaces it.
  root=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyvaLio","xp-test-updater"));
  bool verify=false, repair=false;
  // Substring(11) strips the 11 characters of "--data-dir="; any unknown argument ends the run
  // with exit code 2.
  foreach(var arg in args) { if(arg=="--verify-only") verify=true; else if(arg=="--repair") repair=true; else if(arg.StartsWith("--data-dir=")) root=Path.GetFullPath(arg.Substring(11)); else return 2; }
  // The Local\ mutex is per session; a second instance returns 3 and shows a message only when
  // interactive.
  bool first; using(var single=new Mutex(true,@"Local\CyvaLio-Legacy-Test-Updater-1",out first)) { if(!first) { if(!verify) MessageBox.Show("CyvaLio is already open.","CyvaLio"); return 3; }
  try
  {
   // The root is checked for links before it is created or written.
   Safe(root); Directory.CreateDirectory(root);
   // Headless mode prepares everything and writes a PASS summary without showing the UI or
   // starting the game.
   if(verify) { Prepare(); AtomicText(Local("launcher-verification.txt"),"PASS Windows "+Environment.OSVersion+" CLR "+Environment.Version+" client="+client+" runtime="+runtime); return 0; }
   Application.EnableVisualStyles();
   var form=new Form{Text="CyvaLio Launcher - XP/7 Test",Width=530,Height=170,StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false};
   var label=new Label{Left=20,Top=20,Width=475,Height=40,Text="Checking for updates..."};
   var bar=new ProgressBar{Left=20,Top=65,Width=475};
   form.Controls.Add(label); form.Controls.Add(bar); form.Controls.Add(new Label{Left=20,Top=95,Width=475,Text="Interrupted download? Open the launcher again to resume."});
   // Worker-thread updates are marshalled to the UI thread with BeginInvoke, and the percentage is
   // clamped to 0-100 for the ProgressBar.
   status=(s,p)=>{ if(!form.IsDisposed) form.BeginInvoke((Action)(()=>{label.Text=s; bar.Value=Math.Max(0,Math.Min(100,p));})); };
   // Work starts only once the form is shown, so its handle exists for BeginInvoke.
   form.Shown+=delegate {
    var worker=new Thread(delegate(){
     try
     {
      Prepare();
      using(var game=Game(repair))
      {
       // The form hides while the game runs and closes after a zero exit code; a nonzero code
       // becomes an error.
       form.BeginInvoke((Action)(()=>form.Hide()));
       game.WaitForExit(); if(game.ExitCode!=0) throw new IOException("Game startup failed. See the client log in "+root);
      }
      form.BeginInvoke((Action)(()=>form.Close()));
     }
     catch(Exception failure) { try{AtomicText(Local("launcher-error.txt"),failure.ToString());}catch{} if(!form.IsDisposed) form.BeginInvoke((Action)(()=>{MessageBox.Show(failure.Message+"\n\nLogs: "+root,"CyvaLio XP/7 test"); form.Close();})); }
    }){IsBackground=true}; worker.Start();
   };
   Application.Run(form);
   return 0;
  }
  catch(Exception failure) { try{AtomicText(Local("launcher-error.txt"),failure.ToString());}catch{} if(!verify) MessageBox.Show(failure.Message,"CyvaLio"); return 1; }
  }
 }
}

/// <summary>
/// Registers the resolver before any BouncyCastle type is needed.
/// </summary>
static class LegacyEntry
{
 [STAThread]
 static int Main(string[] args)
 {
  AppDomain.CurrentDomain.AssemblyResolve+=delegate(object sender,ResolveEventArgs e)
  {
   if(new System.Reflection.AssemblyName(e.Name).Name!="BouncyCastle.Crypto") return null;
   // Loads the assembly from the raw bytes of the embedded resource.
   using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CyvaLio.Tls")) using(var memory=new MemoryStream()) { stream.CopyTo(memory); return System.Reflection.Assembly.Load(memory.ToArray()); }
  };
  return Run(args);
 }
 /// <summary>
 /// NoInlining keeps the call to the updater in its own method, so it is compiled only after the
 /// resolver is registered.
 /// </summary>
 [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] static int Run(string[] args){ return CyvaLioUpdater.Run(args);}
}

/// <summary>
/// Buffers the whole body in memory; it exposes only the members that Download and Latest read.
/// </summary>
sealed class LegacyResponse : IDisposable
{
 public HttpStatusCode StatusCode;
 public long ContentLength;
 public string ContentEncoding;
 public Dictionary<string,string> Headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 public byte[] Body;
 public Stream GetResponseStream(){return new MemoryStream(Body,false);}
 public void Dispose(){}
}

sealed class LegacyRequest
{
 readonly Uri uri;
 long first=-1,last=-1;
 /// <summary>
 /// Only https to the fixed host on port 443 is accepted.
 /// </summary>
 public LegacyRequest(string url){uri=new Uri(url); if(uri.Scheme!="https"||uri.Host!="downloads.example"||uri.Port!=443) throw new IOException("Invalid secure download origin.");}
 public void AddRange(long start,long end){first=start;last=end;}
 public LegacyResponse GetResponse()
 {
  // For a range request the limit is the exact range length, computed with checked overflow;
  // otherwise it is 256 KiB.
  int limit=first>=0?checked((int)(last-first+1)):256*1024;
  using(var client=new System.Net.Sockets.TcpClient())
  {
   var connected=client.BeginConnect(uri.Host,443,null,null);
   // Connecting has a 15 s limit; reads and writes have 20 s limits.
   if(!connected.AsyncWaitHandle.WaitOne(15000)) throw new IOException("Connection timed out.");
   client.EndConnect(connected); connected.AsyncWaitHandle.Close();
   client.ReceiveTimeout=20000; client.SendTimeout=20000;
   using(var network=client.GetStream())
   {
    network.ReadTimeout=20000; network.WriteTimeout=20000;
    var tls=new TlsClientProtocol(network,new SecureRandom());
    tls.Connect(new VerifiedTlsClient(uri.Host));
    using(var stream=tls.Stream)
    {
     // Connection: close lets a body with no length header be read until EOF.
     string request=
      "GET "+uri.PathAndQuery+" HTTP/1.1\r\nHost: "+uri.Host+"\r\nUser-Agent: AldeTia/XP-Test-1\r\nAccept-Encoding: identity\r\nConnection: close\r\n";
     if(first>=0) request+="Range: bytes="+first+"-"+last+"\r\n";
     var bytes=Encoding.ASCII.GetBytes(request+"\r\n"); stream.Write(bytes,0,bytes.Length); stream.Flush();
     var response=new LegacyResponse();
     string line=Line(stream);
     string[] status=line.Split(' ');
     // "HTTP/1.1 206 Partial Content" splits so that status[1] is "206".
     int code; if(status.Length<2||!int.TryParse(status[1],out code)) throw new IOException("Invalid HTTP status.");
     response.StatusCode=(HttpStatusCode)code;
     int headerBytes=0;
     while((line=Line(stream)).Length!=0)
     {
      // The 32 KiB budget counts header characters without their CRLF.
      headerBytes+=line.Length; if(headerBytes>32*1024) throw new IOException("HTTP headers too large.");
      int colon=line.IndexOf(':');
      if(colon<1) throw new IOException("Invalid HTTP header.");
      string name=line.Substring(0,colon), value=line.Substring(colon+1).Trim();
      // A repeated Content-Length or Transfer-Encoding header is refused; other repeated headers
      // keep the last value.
      if(response.Headers.ContainsKey(name)&&(name.Equals("Content-Length",StringComparison.OrdinalIgnoreCase)||name.Equals("Transfer-Encoding",StringComparison.OrdinalIgnoreCase))) throw new IOException("Conflicting HTTP framing.");
      response.Headers[name]=value;
     }
     string encoding; response.Headers.TryGetValue("Content-Encoding",out encoding); response.ContentEncoding=encoding;
     if(!string.IsNullOrEmpty(encoding)&&encoding!="identity") throw new IOException("Unexpected content encoding.");
     response.Headers.TryGetValue("Content-Length",out var lengthHeader);
     response.Headers.TryGetValue("Transfer-Encoding",out var transfer);
     using(var body=new MemoryStream())
     {
      if(transfer!=null)
      {
       // Only plain chunked framing is accepted, and never together with Content-Length.
       if(transfer!="chunked"||lengthHeader!=null) throw new IOException("Unsupported HTTP framing.");
       while(true)
       {
        string sizeLine=Line(stream).Split(';')[0];
        int size;
        // A size line "1a;ext" parses as 26 bytes; the limit applies to the running total of the
        // body.
        if(!int.TryParse(sizeLine,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out size)||size<0||body.Length+size>limit) throw new IOException("Invalid HTTP chunk size.");
        // After the zero-size chunk, trailer lines are read up to the blank line.
        if(size==0) { while(Line(stream).Length!=0){} break; }
        Copy(stream,body,size); if(Line(stream)!="") throw new IOException("Invalid chunk terminator.");
       }
      }
      else if(lengthHeader!=null)
      {
       long length; if(!long.TryParse(lengthHeader,out length)||length<0||length>limit) throw new IOException("Invalid response size.");
       Copy(stream,body,checked((int)length));
      }
      else { var buffer=new byte[8192]; int count; while((count=stream.Read(buffer,0,buffer.Length))!=0) { if(body.Length+count>limit) throw new IOException("Response too large."); body.Write(buffer,0,count); } }
      // ContentLength holds the bytes actually received, which Download compares with count.
      response.Body=body.ToArray(); response.ContentLength=response.Body.Length;
      return response;
     }
    }
   }
  }
 }
 /// <summary>
 /// Reads one byte at a time so no body bytes are consumed, returns the line without CRLF, and
 /// treats a lone LF as data.
 /// </summary>
 static string Line(Stream stream)
 {
  var text=new StringBuilder(); int previous=-1;
  while(true)
  {
   int value=stream.ReadByte(); if(value<0) throw new EndOfStreamException("Connection interrupted.");
   // Dropping the last character removes the CR that preceded LF.
   if(previous==13&&value==10) { text.Length--; return text.ToString(); }
   text.Append((char)value); previous=value;
   if(text.Length>8192) throw new IOException("HTTP line too long.");
  }
 }
 /// <summary>
 /// Copies exactly count bytes and throws if the stream ends first.
 /// </summary>
 static void Copy(Stream input,Stream output,int count)
 {
  var buffer=new byte[8192];
  while(count>0)
  {
   int read=input.Read(buffer,0,Math.Min(count,buffer.Length));
   if(read<=0) throw new EndOfStreamException("Download interrupted; progress is saved.");
   output.Write(buffer,0,read); count-=read;
  }
 }
}
