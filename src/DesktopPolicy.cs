using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace ProcessStudioDesktop {
 /// <summary>
 /// The per-user install root and the helpers that the package check and install share.
 /// </summary>
 internal static class DesktopPolicy {
  internal static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  /// <summary>%LOCALAPPDATA%\Programs\Process Studio, built with Path.Combine so that it resolves on any host.</summary>
  internal static readonly string InstallRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Process Studio");
  /// <summary>The string stored under key; null when the key is absent or its value is not a string.</summary>
  internal static string Text(IDictionary<string,object> values,string key) { object value; return values.TryGetValue(key,out value)?value as string:null; }
  internal static string Sha256(byte[] data) { using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
  internal static string UnderRoot(string name) { return Path.Combine(InstallRoot,name); }
 }
}
