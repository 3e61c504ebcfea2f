using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;
namespace ProcessStudioDesktop {
 /// <summary>
 /// Runs the built setup program under Mono as its users do, each run with a fresh HOME that is
 /// also its working and temp folder.
 /// </summary>
 public class DesktopSetupTests {
  /// <summary>
  /// Four folders up from the test output folder; the trailing slash lets Built and Setup be formed
  /// by plain concatenation.
  /// </summary>
  static readonly string Src=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../src/"));
  static readonly string Built=Src+"bin/Debug/net48/";
  static readonly string Setup=Built+"ProcessStudioDesktopSetup.exe";
  /// <summary>
  /// The GUID in "N" format gives every call its own folder, so no test sees another's files or
  /// registry; tmp is created here because Run points TMPDIR at it.
  /// </summary>
  static string Sandbox() { var home=Path.Combine(Path.GetTempPath(),"ps-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(home,"tmp")); return home; }
  /// <summary>
  /// Mirrors DesktopPolicy.InstallRoot as Mono resolves it, with LocalApplicationData under
  /// HOME/.local/share.
  /// </summary>
  static string Root(string home) { return Path.Combine(home,".local/share/Programs/Process Studio"); }
  static int Run(string home,string program,string args,out string output) {
   // Only the program path is quoted, so a path with spaces stays one argument while args are
   // passed through unchanged.
   var info=new ProcessStartInfo("mono","\""+program+"\" "+args){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=home};
   info.EnvironmentVariables["HOME"]=home; info.EnvironmentVariables["TMPDIR"]=Path.Combine(home,"tmp");
   // Standard error is drained asynchronously while standard output is read, so neither pipe can
   // fill and stall the child; output is stdout followed by stderr, not interleaved.
   using (var process=Process.Start(info)) { var error=process.StandardError.ReadToEndAsync(); output=process.StandardOutput.ReadToEnd()+error.Result; process.WaitForExit(); return process.ExitCode; }
  }
  /// <summary>Registers the runtime stand-in, then runs setup with args.</summary>
  static int Installed(string home,string args,out string output) {
   Assert.Equal(0,Run(home,Built+"runtime-bootstrapper.exe","/silent /install",out output)); return Run(home,Setup,args,out output);
  }
  static string Target(string link) {
   // Single throws unless lnkinfo prints exactly one "Local path" line; the text after the first
   // colon is the path.
   using (var info=Process.Start(new ProcessStartInfo("lnkinfo","\""+link+"\""){UseShellExecute=false,RedirectStandardOutput=true})) return info.StandardOutput.ReadToEnd().Split('\n').Single(line=>line.Contains("Local path")).Split(':')[1].Trim();
  }
  static Dictionary<string,byte[]> Package() {
   // Keyed by entry name, so entries with the same name in different folders would make
   // ToDictionary throw.
   using (var zip=new ZipArchive(typeof(DesktopSetup).Assembly.GetManifestResourceStream("payload.zip"))) return zip.Entries.ToDictionary(entry=>entry.Name,entry=>{ using (var data=new MemoryStream()) { entry.Open().CopyTo(data); return data.ToArray(); } });
  }
  static Dictionary<string,string> UninstallKey(string home) {
   var values=Path.Combine(home,".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/processstudiodesktop/values.xml");
   // Null means the key was never written or has been deleted; otherwise each value element maps
   // its name attribute to its text.
   return File.Exists(values)?XDocument.Load(values).Root.Elements().ToDictionary(value=>(string)value.Attribute("name"),value=>value.Value):null;
  }

  [Fact] public void CheckPackagePrintsTheVerifiedPackage() {
   var home=Sandbox(); string output;
   Assert.Equal(0,Run(home,Setup,"--check-package",out output));
   var json=DesktopPolicy.Json.Deserialize<Dictionary<string,object>>(output);
   // runtimeInstalled is false here because nothing has registered a runtime in this new home.
   Assert.Equal(true,json["ok"]); Assert.Equal("0.5.3",json["version"]); Assert.Equal(7,json["files"]); Assert.Equal(Root(home),json["root"]); Assert.Equal(false,json["runtimeInstalled"]);
   Assert.Equal(DesktopPolicy.Sha256(File.ReadAllBytes(Built+"runtime-bootstrapper.exe")),(string)json["runtimeSha256"],StringComparer.OrdinalIgnoreCase);
   Installed(home,"--check-package",out output); Assert.Contains("\"runtimeInstalled\":true",output);
  }

  /// <summary>Each package is built by compiling src/*.cs with mcs against a crafted manifest or zip.</summary>
  [Fact] public void CheckPackageRefusesPackagesThatFailVerification() {
   var good=Package(); string manifest; using (var reader=new StreamReader(typeof(DesktopSetup).Assembly.GetManifestResourceStream("manifest.json"))) manifest=reader.ReadToEnd();
   // Three broken packages: one file's bytes replaced, one required DLL left out, and the manifest
   // version changed from 0.5.3 to 0.5.4; each pairs with the exact message setup must print.
   var cases=new[]{
    Tuple.Create("설치 파일 무결성을 확인하지 못했습니다.",manifest,good.ToDictionary(file=>file.Key,file=>file.Key=="ProcessStudio.exe.config"?new byte[]{1}:file.Value)),
    Tuple.Create("필수 설치 파일이 없습니다.",manifest,good.Where(file=>file.Key!="Microsoft.Web.WebView2.WinForms.dll").ToDictionary(file=>file.Key,file=>file.Value)),
    Tuple.Create("설치 버전이 맞지 않습니다.",manifest.Replace("\"0.5.3\"","\"0.5.4\""),good)};
   var sources=String.Join(" ",Directory.GetFiles(Src,"*.cs").Select(file=>"\""+file+"\""));
   foreach (var item in cases) {
    var home=Sandbox(); File.WriteAllText(Path.Combine(home,"manifest.json"),item.Item2); string output;
    using (var zip=ZipFile.Open(Path.Combine(home,"payload.zip"),ZipArchiveMode.Create)) foreach (var file in item.Item3) using (var entry=zip.CreateEntry(file.Key).Open()) entry.Write(file.Value,0,file.Value.Length);
    // mcs runs inside the sandbox, so the relative manifest.json and payload.zip resources are the
    // crafted copies, while the bootstrapper is embedded under its plain name.
    var compile=Process.Start(new ProcessStartInfo("mcs","-nologo -out:setup.exe -r:System.Web.Extensions -r:System.Windows.Forms -r:System.Drawing -r:System.IO.Compression -resource:manifest.json -resource:payload.zip \"-resource:"+Built+"runtime-bootstrapper.exe,runtime-bootstrapper.exe\" "+sources){UseShellExecute=false,WorkingDirectory=home});
    compile.WaitForExit(); Assert.Equal(0,compile.ExitCode);
    // Exit code 1 with only the expected message, nothing else on either stream.
    Assert.Equal(1,Run(home,Path.Combine(home,"setup.exe"),"--check-package",out output)); Assert.Equal(item.Item1,output.Trim());
   }
  }

  [Fact] public void QuietInstallWritesTheInstallationAndStartsTheApp() {
   var home=Sandbox(); var root=Root(home); var pins=Path.Combine(home,".config/Microsoft/Internet Explorer/Quick Launch/User Pinned/TaskBar"); string output;
   // A stale matching pin and an unrelated pin are seeded; HOME/.config is where Mono puts
   // ApplicationData.
   Directory.CreateDirectory(pins); File.WriteAllText(Path.Combine(pins,"Process Studio.lnk"),"old"); File.WriteAllText(Path.Combine(pins,"Other.lnk"),"other");
   Assert.Equal(0,Installed(home,"--quiet",out output));
   // Every packaged file must land byte for byte under the install root.
   foreach (var file in Package()) Assert.Equal(file.Value,File.ReadAllBytes(Path.Combine(root,file.Key)));
   // Setup copies itself into the root, which the UninstallString below depends on.
   Assert.Equal(File.ReadAllBytes(Setup),File.ReadAllBytes(Path.Combine(root,"ProcessStudioDesktopSetup.exe")));
   var app=Path.Combine(root,"ProcessStudio.exe"); Assert.Equal(app,Target(Path.Combine(home,"Desktop/Process Studio 앱.lnk"))); Assert.Equal(app,Target(Path.Combine(pins,"Process Studio.lnk")));
   // Pins not matching Process Studio*.lnk must be left alone.
   Assert.Equal("other",File.ReadAllText(Path.Combine(pins,"Other.lnk")));
   var key=UninstallKey(home);
   Assert.Equal("0.5.3",key["DisplayVersion"]); Assert.Equal(root,key["InstallLocation"]); Assert.Equal("\""+root+"/ProcessStudioDesktopSetup.exe\" --uninstall",key["UninstallString"]);
   Assert.Contains("Process Studio clipboard setup: --setup --quiet --no-open",output); Assert.Contains("Process Studio started",output);
  }

  [Fact] public void InstallStopsBeforeWritingWhenItMayNotProceed() {
   var home=Sandbox(); string output;
   // Without a registered runtime, setup refuses the unsigned bootstrapper and must fail before
   // creating the root or leaving anything in tmp.
   Assert.Equal(1,Run(home,Setup,"--quiet",out output)); Assert.Equal("Runtime의 Microsoft 서명을 확인하지 못했습니다.",output.Trim());
   Assert.False(Directory.Exists(Root(home))); Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(home,"tmp")));
   // Mono's named mutexes are per process, so the gate is held here and Install runs on another thread.
   using (var gate=new Mutex(true,@"Local\ProcessStudioDesktop-"+Environment.UserName)) {
    // The exception is captured and asserted on the test thread rather than inside the worker.
    Exception error=null; var other=new Thread(()=>{ try { DesktopSetup.Install(delegate(string _){}); } catch (Exception ex) { error=ex; } }); other.Start(); other.Join();
    // The gate was created owned, so it is released before disposal.
    Assert.IsType<InvalidOperationException>(error); Assert.StartsWith("실행 중인 Process Studio 앱을 종료한 뒤",error.Message); gate.ReleaseMutex();
   }
  }

  [Fact] public void SetupWindowInstallsAndCloses() {
   var home=Sandbox(); string output;
   Assert.Equal(0,Installed(home,"--no-open",out output)); Assert.True(File.Exists(Path.Combine(Root(home),"ProcessStudio.exe"))); Assert.DoesNotContain("Process Studio started",output);
  }

  [Fact] public void UninstallRemovesTheInstalledFilesAndKey() {
   var home=Sandbox(); var root=Root(home); string output;
   Assert.Equal(0,Installed(home,"--quiet --no-open",out output));
   // Uninstall then has to cope with both shortcuts already gone.
   File.Delete(Path.Combine(home,"Desktop/Process Studio 앱.lnk")); File.Delete(Path.Combine(home,"Process Studio/Process Studio.lnk"));
   // Mono checks the relative name as it is, then starts it with its backslashes turned into slashes.
   Directory.CreateDirectory(Path.Combine(home,"WindowsPowerShell/v1.0")); foreach (var name in new[]{@"WindowsPowerShell\v1.0\powershell.exe","WindowsPowerShell/v1.0/powershell.exe"}) File.Copy(Built+"powershell.exe",Path.Combine(home,name));
   // A file that is not part of the package must survive uninstall.
   File.WriteAllText(Path.Combine(root,"notes.txt"),"mine");
   Assert.Equal(0,Run(home,Setup,"--uninstall --quiet",out output)); Assert.Null(UninstallKey(home));
   var files=Package().Keys.Concat(new[]{"ProcessStudioDesktopSetup.exe"}).Select(name=>Path.Combine(root,name)).ToArray();
   // Polls for up to 40 seconds, because the files may still exist when setup has already exited.
   for (var wait=0; wait<40 && files.Any(File.Exists); wait++) Thread.Sleep(1000);
   Assert.DoesNotContain(files,File.Exists); Assert.True(File.Exists(Path.Combine(root,"notes.txt")));
  }
 }
}
