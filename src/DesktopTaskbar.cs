using System;
using System.IO;
using System.Text;
namespace ProcessStudioDesktop {
 /// <summary>
 /// Shell links written in managed code in the Shell Link binary format ([MS-SHLLINK]), so that no
 /// COM object is needed.
 /// </summary>
 internal static class DesktopTaskbar {
  /// <summary>
  /// Replaces path with a link to target: a header with HasLinkInfo, HasWorkingDir,
  /// HasIconLocation and IsUnicode, a LinkInfo holding the local path in ANSI and Unicode, then
  /// the working folder and icon location strings and the terminal block.
  /// </summary>
  internal static void CreateShortcut(string path,string target) {
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   var local=Encoding.Default.GetBytes(target+"\0"); var wide=Encoding.Unicode.GetBytes(target+"\0"); int suffix=53+local.Length;
   using (var w=new BinaryWriter(File.Create(path))) {
    w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); w.Write(0xD2); w.Write(0x20); w.Write(new byte[32]); w.Write(1); w.Write(new byte[12]);
    foreach (var value in new[]{suffix+3+wide.Length,0x24,1,0x24,53,0,suffix,suffix+1,suffix+1+wide.Length,17,3,0,0x10}) w.Write(value);
    w.Write((byte)0); w.Write(local); w.Write((byte)0); w.Write(wide); w.Write((short)0);
    foreach (var text in new[]{Path.GetDirectoryName(target),target}) { w.Write((short)text.Length); w.Write(Encoding.Unicode.GetBytes(text)); }
    w.Write(0);
   }
  }
  /// <summary>Points each taskbar pin named Process Studio*.lnk at app; no pin folder does nothing.</summary>
  internal static void RepairOwnPinnedShortcuts(string app) {
   var pins=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Microsoft","Internet Explorer","Quick Launch","User Pinned","TaskBar");
   if (Directory.Exists(pins)) foreach (var pin in Directory.GetFiles(pins,"Process Studio*.lnk")) CreateShortcut(pin,app);
  }
 }
}
