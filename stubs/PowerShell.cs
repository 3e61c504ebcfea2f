// Stand-in for Windows PowerShell (powershell.exe): hands its arguments to PowerShell 7, pwsh on
// the PATH, and exits with its exit code.
using System;
using System.Diagnostics;
static class PowerShell {
 static int Main(string[] args) {
  using (var pwsh=Process.Start(new ProcessStartInfo("pwsh",String.Join(" ",args)){UseShellExecute=false})) { pwsh.WaitForExit(); return pwsh.ExitCode; }
 }
}
