// Stand-in for the PowerPoint connection tool: with --setup it says what it was asked and exits 0;
// otherwise it exits 1.
using System;
static class ProcessStudioClipboard {
 static int Main(string[] args) {
  if (Array.IndexOf(args,"--setup")<0) return 1;
  Console.WriteLine("Process Studio clipboard setup: "+String.Join(" ",args)); return 0;
 }
}
