// Stand-in for the Process Studio editor that setup installs and starts: it says that it started,
// with its arguments, and exits 0.
using System;
static class ProcessStudio {
 static int Main(string[] args) { Console.WriteLine("Process Studio started: "+String.Join(" ",args)); return 0; }
}
