using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
namespace ProcessStudioDesktop {
 /// <summary>
 /// Authenticode check of the WebView2 Runtime bootstrapper before it runs. Any failure answers
 /// false, a host without wintrust.dll included.
 /// </summary>
 internal static class RuntimeTrust {
  [StructLayout(LayoutKind.Sequential)] struct TrustFile { public int Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr Handle; public IntPtr Subject; }
  [StructLayout(LayoutKind.Sequential)] struct TrustData { public int Size; public IntPtr PolicyCallback, SipClient; public int UIChoice, RevocationChecks, UnionChoice; public IntPtr File; public int StateAction; public IntPtr State, Url; public int ProviderFlags, UIContext; public IntPtr SignatureSettings; }
  [DllImport("wintrust.dll",CharSet=CharSet.Unicode)] static extern int WinVerifyTrust(IntPtr window,[MarshalAs(UnmanagedType.LPStruct)] Guid action,ref TrustData data);
  static readonly Guid GenericVerifyV2=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
  /// <summary>
  /// True only when WinVerifyTrust accepts the file's signature without UI and the signer
  /// certificate names O=Microsoft Corporation.
  /// </summary>
  internal static bool IsMicrosoftSigned(string path) {
   try {
    var file=new TrustFile{Size=Marshal.SizeOf(typeof(TrustFile)),Path=path}; var pointer=Marshal.AllocHGlobal(file.Size);
    try {
     Marshal.StructureToPtr(file,pointer,false);
     var data=new TrustData{Size=Marshal.SizeOf(typeof(TrustData)),UIChoice=2,UnionChoice=1,File=pointer};
     if (WinVerifyTrust(IntPtr.Zero,GenericVerifyV2,ref data)!=0) return false;
    } finally { Marshal.DestroyStructure(pointer,typeof(TrustFile)); Marshal.FreeHGlobal(pointer); }
    return X509Certificate.CreateFromSignedFile(path).Subject.Split(',').Any(part=>part.Trim()=="O=Microsoft Corporation");
   } catch { return false; }
  }
 }
}
