/*
 * Verifies an embedded zip payload against a manifest of SHA-256 hashes, then installs it per user
 * under DesktopPolicy.InstallRoot while holding a per-user named mutex, stopping at once if that
 * mutex is already held. Main picks the mode from the arguments. --check-package only validates
 * and prints JSON. --uninstall removes the shortcuts and the uninstall key, then hands file
 * deletion to a hidden PowerShell process. --quiet installs without a window. Otherwise
 * SetupWindow runs Install on a worker thread and shows its progress messages. Payload always runs
 * before anything is written, so a package that fails verification leaves the existing
 * installation untouched.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace ProcessStudioDesktop {
 internal static class DesktopSetup {
  const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProcessStudioDesktop";
  const string InstalledSetup = "ProcessStudioDesktopSetup.exe";
  static bool Has(string[] args, string value) { return Array.IndexOf(args, value) >= 0; }
  /// <summary>
  /// Reads a named manifest resource fully into memory. A missing resource and one larger than 128
  /// MiB both throw the same InvalidDataException.
  /// </summary>
  static byte[] Resource(string name) {
   using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
    if (stream == null || stream.Length > 128L * 1024 * 1024) throw new InvalidDataException("설치 리소스를 확인하지 못했습니다.");
    using (var ms = new MemoryStream()) { stream.CopyTo(ms); return ms.ToArray(); }
   }
  }
  /// <summary>
  /// Parses the manifest again on every call, so Payload, EnsureRuntime and the package check each
  /// get their own copy. The keys used are "version", "files" (a name-to-hash object) and
  /// "runtimeSha256".
  /// </summary>
  static Dictionary<string,object> Manifest() {
   return DesktopPolicy.Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Resource("manifest.json")));
  }
  static Dictionary<string,byte[]> Payload() {
   // The manifest version must equal the literal 0.5.3, the same string written as DisplayVersion
   // and printed by --check-package, so all three change together.
   var manifest=Manifest(); if (DesktopPolicy.Text(manifest,"version")!="0.5.3") throw new InvalidDataException("설치 버전이 맞지 않습니다.");
   var expected=manifest["files"] as Dictionary<string,object>;
   // The manifest must list between 7 and 20 files inclusive.
   if (expected==null || expected.Count<7 || expected.Count>20) throw new InvalidDataException("설치 파일 목록을 확인하세요.");
   var result=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
   using (var source=new MemoryStream(Resource("payload.zip")))
   using (var zip=new ZipArchive(source, ZipArchiveMode.Read)) {
    foreach (var entry in zip.Entries) {
     // Every entry must be a flat file name. FullName equal to Name rules out folders, and
     // separators or colons are rejected, so UnderRoot only ever receives a bare name. Duplicate
     // entries, entries declared larger than 64 MiB and names absent from the manifest also abort.
     if (String.IsNullOrEmpty(entry.Name) || entry.FullName!=entry.Name || entry.Name.IndexOfAny(new[]{'\\','/',':'})>=0 || entry.Length>64L*1024*1024 || result.ContainsKey(entry.Name) || !expected.ContainsKey(entry.Name)) throw new InvalidDataException("설치 파일 경로가 안전하지 않습니다.");
     using (var entrySource=entry.Open()) using (var target=new MemoryStream()) {
      // Hex case does not matter in the comparison. A manifest value that is not a string becomes
      // null and never matches.
      entrySource.CopyTo(target); var data=target.ToArray(); if (!String.Equals(DesktopPolicy.Sha256(data), expected[entry.Name] as string, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("설치 파일 무결성을 확인하지 못했습니다."); result.Add(entry.Name,data);
     }
    }
   }
   // With each entry already checked for uniqueness and manifest membership, an equal count means
   // every listed file was present once. For example, a manifest of 9 names with 8 matching
   // entries fails here. The four named files are required whatever the manifest lists.
   if (result.Count!=expected.Count || !result.ContainsKey("ProcessStudio.exe") || !result.ContainsKey("ProcessStudioClipboard.exe") || !result.ContainsKey("Microsoft.Web.WebView2.Core.dll") || !result.ContainsKey("WebView2Loader.dll")) throw new InvalidDataException("필수 설치 파일이 없습니다.");
   return result;
  }
  static bool RuntimePresent() {
   foreach (var hive in new[]{RegistryHive.CurrentUser, RegistryHive.LocalMachine}) foreach (var view in new[]{RegistryView.Registry32,RegistryView.Registry64}) {
    try { using (var root=RegistryKey.OpenBaseKey(hive,view)) using (var client=root.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) { var version=client==null?null:client.GetValue("pv") as string; Version parsed; if (Version.TryParse(version,out parsed) && parsed>new Version(0,0,0,0)) return true; } } catch {}
   }
   return false;
  }
  /// <summary>
  /// The bootstrapper is hash-checked against the manifest before it is written, then
  /// signature-checked on disk before it runs. It gets a fresh GUID-named temp file, which the
  /// finally block deletes even on failure, ignoring delete errors.
  /// </summary>
  static void EnsureRuntime(Action<string> progress) {
   if (RuntimePresent()) return;
   progress("필수 Microsoft WebView2 Runtime을 설치하고 있습니다.");
   var runtime=Resource("runtime-bootstrapper.exe");
   var expected=DesktopPolicy.Text(Manifest(),"runtimeSha256");
   if (!String.Equals(DesktopPolicy.Sha256(runtime),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime 설치 파일 해시가 맞지 않습니다.");
   var path=Path.Combine(Path.GetTempPath(),"ProcessStudio-WebView2-"+Guid.NewGuid().ToString("N")+".exe");
   try {
    File.WriteAllBytes(path,runtime); if (!RuntimeTrust.IsMicrosoftSigned(path)) throw new InvalidDataException("Runtime의 Microsoft 서명을 확인하지 못했습니다.");
    using (var process=Process.Start(new ProcessStartInfo(path,"/silent /install"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden})) {
     // Waits up to 300000 ms (5 minutes). On timeout the bootstrapper keeps running and Install
     // aborts. The exit code is not read; success is judged only by the registry check that
     // follows.
     if (!process.WaitForExit(300000)) throw new InvalidOperationException("Runtime 설치가 진행 중입니다. 완료 후 설치 프로그램을 다시 실행하세요.");
    }
    if (!RuntimePresent()) throw new InvalidOperationException("필수 Runtime 설치를 완료하지 못했습니다. 인터넷 연결과 회사 설치 정책을 확인하세요.");
   } finally { try { if (File.Exists(path)) File.Delete(path); } catch {} }
  }
  /// <summary>
  /// Scoped to the session and user name. WaitOne(0) does not wait, so a mutex held elsewhere fails
  /// immediately. An abandoned mutex is owned by the caller after the exception, so it counts as
  /// locked. Callers must ReleaseMutex on the acquiring thread before disposing.
  /// </summary>
  static Mutex AcquireApplicationGate() {
   var gate=new Mutex(false,@"Local\ProcessStudioDesktop-"+Environment.UserName);
   bool locked;
   try { locked=gate.WaitOne(0); }
   catch (AbandonedMutexException) { locked=true; }
   if (!locked) { gate.Dispose(); throw new InvalidOperationException("실행 중인 Process Studio 앱을 종료한 뒤 설치 프로그램을 다시 실행하세요. 작업 문서는 저장하고 종료해 주세요."); }
   return gate;
  }
  static void Shortcut(string path,string target) { DesktopTaskbar.CreateShortcut(path,target); }
  static string DesktopShortcut() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Process Studio 앱.lnk"); }
  static string MenuShortcut() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Process Studio","Process Studio.lnk"); }
  /// <summary>
  /// Order matters: verify the payload, take the gate, ensure the runtime, confirm no old file is
  /// locked, write the files, copy setup, create shortcuts, write the uninstall key, then configure
  /// the clipboard helper.
  /// </summary>
  internal static void Install(Action<string> progress) {
   var files=Payload();
   progress("설치 파일을 확인했습니다.");
   using (var gate=AcquireApplicationGate()) {
    try {
     EnsureRuntime(progress);
     Directory.CreateDirectory(DesktopPolicy.InstallRoot);
    // Prove no install-root file is still in use before any file is replaced.
    foreach (var name in files.Keys) { var old=DesktopPolicy.UnderRoot(name); if (File.Exists(old)) using (new FileStream(old,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) {} }
    foreach (var item in files) File.WriteAllBytes(DesktopPolicy.UnderRoot(item.Key),item.Value);
    var current=Assembly.GetExecutingAssembly().Location;
    var installed=DesktopPolicy.UnderRoot(InstalledSetup);
    // Skips the copy when setup is already running from the install root, since a file cannot be
    // copied onto itself. The installed copy is what the uninstall strings point to.
    if (!String.Equals(Path.GetFullPath(current),Path.GetFullPath(installed),StringComparison.OrdinalIgnoreCase)) File.Copy(current,installed,true);
    var app=DesktopPolicy.UnderRoot("ProcessStudio.exe"); Shortcut(DesktopShortcut(),app); Shortcut(MenuShortcut(),app);
   DesktopTaskbar.RepairOwnPinnedShortcuts(app);
    // Writes under HKCU, so no elevation is needed. NoModify and NoRepair leave only Uninstall
    // offered. Both uninstall strings quote the path and pass --uninstall, which Main handles.
    using (var key=Registry.CurrentUser.CreateSubKey(UninstallKey)) {
     key.SetValue("DisplayName","Process Studio"); key.SetValue("DisplayVersion","0.5.3"); key.SetValue("Publisher","SELMETO");
     key.SetValue("InstallLocation",DesktopPolicy.InstallRoot); key.SetValue("DisplayIcon",app);
     key.SetValue("UninstallString","\""+installed+"\" --uninstall"); key.SetValue("QuietUninstallString","\""+installed+"\" --uninstall --quiet");
     key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord);
    }
    progress("PowerPoint 연결 도구를 설정하고 있습니다.");
    var clipboard=DesktopPolicy.UnderRoot("ProcessStudioClipboard.exe");
    // Gets 30 seconds. A timeout or a non-zero exit fails Install after the files and registry
    // entry are already in place, so rerunning setup is the way to recover.
    using (var setup=Process.Start(new ProcessStartInfo(clipboard,"--setup --quiet --no-open"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden})) {
     if (!setup.WaitForExit(30000)) throw new InvalidOperationException("PowerPoint 연결 도구 설정이 진행 중입니다. 잠시 후 앱을 실행하세요.");
     if (setup.ExitCode!=0) throw new InvalidOperationException("편집기는 설치했지만 PowerPoint 연결 도구 설정을 완료하지 못했습니다. 설치 프로그램을 다시 실행하세요.");
    }
    progress("Process Studio 설치를 완료했습니다.");
   }
    finally { gate.ReleaseMutex(); }
   }
  }
  /// <summary>
  /// Builds a PowerShell single-quoted literal by doubling embedded quotes, so O'Neil becomes
  /// 'O''Neil'.
  /// </summary>
  static string QuotePs(string value) { return "'"+value.Replace("'","''")+"'"; }
  /// <summary>
  /// Reads the shortcut's target through WScript.Shell COM and deletes the file only if the target
  /// resolves to the installed ProcessStudio.exe. A same-named shortcut pointing elsewhere is kept.
  /// Both COM objects are released even when a call throws.
  /// </summary>
  static void RemoveShortcut(string path) {
   if (!File.Exists(path)) return; object shell=null; object shortcut=null;
   try {
    var shellType=Type.GetTypeFromProgID("WScript.Shell"); shell=Activator.CreateInstance(shellType);
    shortcut=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path});
    var target=shortcut.GetType().InvokeMember("TargetPath",BindingFlags.GetProperty,null,shortcut,null) as string;
    if (String.Equals(Path.GetFullPath(target),DesktopPolicy.UnderRoot("ProcessStudio.exe"),StringComparison.OrdinalIgnoreCase)) File.Delete(path);
   } finally { if (shortcut!=null) Marshal.FinalReleaseComObject(shortcut); if (shell!=null) Marshal.FinalReleaseComObject(shell); }
  }
  /// <summary>
  /// The list comes from the embedded payload names, not from what is on disk, plus the installed
  /// setup copy. Payload re-verifies every hash, so a package that fails verification also fails
  /// here.
  /// </summary>
  internal static string[] UninstallFiles() {
   return Payload().Keys.Select(DesktopPolicy.UnderRoot).Concat(new[]{DesktopPolicy.UnderRoot(InstalledSetup)}).ToArray();
  }
  static void Uninstall() {
   using (var gate=AcquireApplicationGate()) {
    try {
     var files=UninstallFiles();
     RemoveShortcut(DesktopShortcut()); RemoveShortcut(MenuShortcut());
     using (var uninstall=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall",true)) if (uninstall!=null) uninstall.DeleteSubKeyTree("ProcessStudioDesktop",false);
     // The script first waits up to 30 seconds for this process to exit, because setup's own
     // installed copy is on the list and cannot be deleted while running. It deletes only paths
     // whose parent folder equals the root; the trailing separator is trimmed so that comparison
     // matches GetDirectoryName output. The folder itself is not removed.
     var script=("$ErrorActionPreference='Stop'; $setupId="+Process.GetCurrentProcess().Id+"; try { Wait-Process -Id $setupId -Timeout 30 -ErrorAction SilentlyContinue } catch {}\n")
      +"$root="+QuotePs(Path.GetFullPath(DesktopPolicy.InstallRoot).TrimEnd(Path.DirectorySeparatorChar))+"; $files=@("+String.Join(",",files.Select(QuotePs))+"); foreach($file in $files){$resolved=[IO.Path]::GetFullPath($file);if([IO.Path]::GetDirectoryName($resolved) -eq $root){if(Test-Path -LiteralPath $resolved){Remove-Item -LiteralPath $resolved -Force}}}\n";
     // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode. This also keeps
     // the paths out of command-line quoting.
     var encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
     // Not awaited, so Uninstall returns and the process exits, letting the script go on. Deletion
     // errors in the script are not reported back.
     Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe"),"-NoProfile -NonInteractive -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});
    }
    finally { gate.ReleaseMutex(); }
   }
  }
  static void Launch() { Process.Start(new ProcessStartInfo(DesktopPolicy.UnderRoot("ProcessStudio.exe")){UseShellExecute=true}); }
  /// <summary>
  /// STAThread is needed by Windows Forms and the WScript.Shell COM calls. --check-package takes
  /// precedence over --uninstall, which takes precedence over --quiet. Failures return 1, with the
  /// message on stderr in quiet or check mode and in a dialog otherwise.
  /// </summary>
  [STAThread] static int Main(string[] args) {
   bool quiet=Has(args,"--quiet"), noOpen=Has(args,"--no-open");
   try {
    // Validates the payload and runtime hashes without writing anything or taking the mutex.
    // runtimeInstalled reports the current registry state.
    if (Has(args,"--check-package")) { var payload=Payload(); var runtime=Resource("runtime-bootstrapper.exe"); var expected=DesktopPolicy.Text(Manifest(),"runtimeSha256"); if (!String.Equals(DesktopPolicy.Sha256(runtime),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime hash mismatch."); Console.WriteLine(DesktopPolicy.Json.Serialize(new{ok=true,version="0.5.3",files=payload.Count,root=DesktopPolicy.InstallRoot,runtimeSha256=expected,runtimeInstalled=RuntimePresent(),pureValidationOnly=true})); return 0; }
    if (Has(args,"--uninstall")) { Uninstall(); return 0; }
    if (quiet) { Install(delegate(string _){}); if(!noOpen) Launch(); return 0; }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupWindow(noOpen)); return 0;
   } catch(Exception ex) { if(quiet||Has(args,"--check-package")) Console.Error.WriteLine(ex.Message); else MessageBox.Show(ex.Message,"Process Studio 설치",MessageBoxButtons.OK,MessageBoxIcon.Exclamation); return 1; }
  }
  /// <summary>
  /// With the control box hidden, the window offers no close button while Install runs.
  /// </summary>
  sealed class SetupWindow : Form {
   readonly Label label;
   internal SetupWindow(bool noOpen){
    Text="Process Studio 설치"; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(470,145);
    FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; ControlBox=false;
    Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); BackColor=Color.White;
    label=new Label{Dock=DockStyle.Fill,Padding=new Padding(18),Text="Process Studio를 설치하고 있습니다.",Font=new Font("Malgun Gothic",11F)}; Controls.Add(label);
    // Install runs on the thread pool so the window keeps painting. Progress text is marshalled
    // back with BeginInvoke, swallowing errors if the handle is already gone. Success launches the
    // app unless noOpen is set, and any failure shows a dialog. Both paths then close the window,
    // which ends Application.Run.
    Shown+=async delegate { try { await Task.Run(delegate{ Install(delegate(string message){ try{ BeginInvoke((Action)(()=>label.Text=message)); }catch{} }); }); if(!noOpen) Launch(); Close(); } catch(Exception ex){ MessageBox.Show(ex.Message,"Process Studio 설치",MessageBoxButtons.OK,MessageBoxIcon.Exclamation); Close(); } };
   }
  }
 }
}
