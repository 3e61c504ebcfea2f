// Stand-in for Microsoft's WebView2 Runtime bootstrapper: with /install it registers the runtime
// for this user, a version in pv of its EdgeUpdate client key, and exits 0. It is unsigned, so
// setup's trust check refuses to run it; run by hand it stands for a machine that has the runtime.
using System;
using Microsoft.Win32;
static class RuntimeBootstrapper {
 static int Main(string[] args) {
  if (Array.IndexOf(args,"/install")<0) return 1;
  using (var client=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) client.SetValue("pv","131.0.2903.112");
  return 0;
 }
}
