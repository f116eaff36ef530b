using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace WelraLor {
/// <summary>A runtime component the repair window can fetch and install.</summary>
internal sealed class Package {
 internal string Id, Name, Url, FileName, Arguments;
}
internal static class Packages {
 // Microsoft's WebView2 Evergreen bootstrapper, installed silently.
 internal static Package WebView(){return new Package{Id="webview2",Name="Microsoft Edge WebView2 运行时",Url="https://go.microsoft.com/fwlink/p/?LinkId=2124703",FileName="MicrosoftEdgeWebview2Setup.exe",Arguments="/silent /install"};}
}
internal sealed class Installer {
 internal Installer(string root){Root=root;}
 internal string Root{get;private set;}
 internal bool Installing{get;private set;}
 internal bool RebootRequired{get;private set;}
 internal async Task<string> Install(Package package,Action<string> log,CancellationToken cancel){
  Directory.CreateDirectory(Root);
  string file=Path.Combine(Root,package.FileName);
  log("正在下载 "+package.Name+"…");
  using(var client=new WebClient())
  using(cancel.Register(client.CancelAsync)){
   try{await client.DownloadFileTaskAsync(new Uri(package.Url),file);}
   catch(WebException){if(File.Exists(file))File.Delete(file);cancel.ThrowIfCancellationRequested();throw;}
  }
  // A file whose signature cannot be checked at all counts as unverified: it is deleted, never run.
  bool trusted;try{trusted=MicrosoftSignature.Trusted(file);}catch(Exception){trusted=false;}
  if(!trusted){File.Delete(file);throw new InvalidDataException(package.Name+" 安装程序未通过微软签名校验，已删除，未运行。");}
  log("正在安装 "+package.Name+"…");
  Installing=true;
  try{
   int exit=await Task.Run(()=>{using(var process=Process.Start(new ProcessStartInfo(file,package.Arguments){UseShellExecute=false,CreateNoWindow=true})){process.WaitForExit();return process.ExitCode;}});
   // 3010 is the Windows "success, reboot required" code.
   if(exit==3010){RebootRequired=true;return package.Name+" 已安装，需要重启电脑。";}
   if(exit!=0)throw new IOException(package.Name+" 安装程序退出码："+exit+"。");
   return package.Name+" 已安装。";
  }finally{Installing=false;File.Delete(file);}
 }
}
internal static class RuntimeProbe {
 internal static string Loader{get;set;}
 /// <summary>The installed WebView2 runtime version, empty when none can be found.</summary>
 internal static string WebView(){
  try{
   if(!string.IsNullOrEmpty(Loader))CoreWebView2Environment.SetLoaderDllFolderPath(Loader);
   return CoreWebView2Environment.GetAvailableBrowserVersionString()??"";
  }catch(WebView2RuntimeNotFoundException){return "";}
  // The loader DLL, or the system call that loads it, is missing.
  catch(DllNotFoundException){return "";}
  catch(EntryPointNotFoundException){return "";}
 }
}
internal static class Program {
 // The licence issuer's public key. Its private half is not part of this program.
 internal const string PublicKey="<RSAKeyValue><Modulus>qxZyAiA3nFfAmLbJ3PKEeEejhGFFQIofZI0NYY9LDEYTnRmMeoXJCpOQrzpOSzdAVQe3UD9WA4KHW0JUHOdXTyMjblquPvo92rfXRxHNKhg7jgM7WbU9OT3JC0hxm9/WjLWQrMvZCBnZG41yDS5CpM/4dS3QbzB6WFGN8i32IhWGLfnZiPSsHSbPT3n7I8QOkQZDdYEuTUv2BMdY6bbWK3clqxFwqstdrcagbj6tdzoD+JLMw93Nhg9xnciqg1lxObLfjuunpYM9aELEp7a7wUasOHSMrQRoVYxaoXpXXvuSudrdP3NOK+1N5IVaGZyOyTRV138pFNAEUpfYVaw8cj/d60W89dzGrE8kajqS1SiGSeP8YeyvPahF2XbEYAnCU+4I9Hq9TNg0nzEcp5o7FFWqfugbS8P80OOVlWCX1WreI+dEmK8mlAwoEcvW6V8Nm3h0YEON4UVSYD1Q7VvYfDzsClsYGT7rEnwE4iYYcWY9qqjvuPYMCgfyWBIq1xjt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 [STAThread]
 static void Main(){
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  if(!Startup.Ensure(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"runtimes",Environment.Is64BitProcess?"win-x64":"win-x86","native")))return;
  byte[] identity=Encoding.UTF8.GetBytes(Identity());
  string machine=LicenseCore.Display(FirmwareImage.Hash(identity,identity.Length).ToUpperInvariant());
  string licence=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValraVik","Reader","license.dat");
  using(var activation=new ActivationForm(machine,PublicKey,licence))if(activation.ShowDialog()!=DialogResult.OK)return;
  Application.Run(new ReaderForm(machine,PublicKey,licence));
 }
 /// <summary>Windows' own installation id, or the computer name where there is none.</summary>
 static string Identity(){
  using(var key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
   return (key==null?null:key.GetValue("MachineGuid") as string)??Environment.MachineName;
 }
}
}
