/*
 * Checks a file's Authenticode signature and signer name through the Windows trust API, and runs a
 * WinForms dialog that installs checked runtime packages one at a time through Installer. Each
 * step goes to an on-screen log and, once a run ends, to a uniquely named log file under the
 * installer's root. Startup probes for WebView2 through RuntimeProbe and, only when the probe
 * returns an empty result, opens the dialog in automatic mode with the single WebView2 package. It
 * reports success only if that dialog ends with OK. The trailing interfaces declare asynchronous
 * reader, driver and firmware services.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelraLor {
internal static class MicrosoftSignature {
 [System.Runtime.InteropServices.DllImport("wintrust.dll",ExactSpelling=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
 /// <summary>
 /// Returns true only when WinVerifyTrust accepts the file and the signing certificate's simple
 /// name equals the exact string; any other result, or a CryptographicException, gives false.
 /// </summary>
 internal static bool Trusted(string path){
  FileInfo info=new FileInfo{Size=(uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(FileInfo)),Path=System.IO.Path.GetFullPath(path)};
  // TrustData.File must point to unmanaged memory, so the FileInfo is copied into an HGlobal block
  // that the finally clause releases.
  IntPtr mem=System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(FileInfo)));
  try{
   System.Runtime.InteropServices.Marshal.StructureToPtr(info,mem,false);
   TrustData data=new TrustData{Size=(uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TrustData)),UI=2,Choice=1,File=mem,Flags=0x1000};
   Guid action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
   // A nonzero status means the trust check failed, and the method returns before the certificate
   // is read.
   if(WinVerifyTrust(new IntPtr(-1),ref action,ref data)!=0)return false;
   // CreateFromSignedFile throws CryptographicException when the file carries no signature; the
   // catch below turns that into false.
   using(var certificate=new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path))){
    return certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName,false)=="Microsoft Corporation";
   }
  }catch(System.Security.Cryptography.CryptographicException){return false;}
  finally{
   // DestroyStructure frees the unmanaged string marshaled for Path, which FreeHGlobal alone would
   // leave allocated.
   System.Runtime.InteropServices.Marshal.DestroyStructure(mem,typeof(FileInfo));
   System.Runtime.InteropServices.Marshal.FreeHGlobal(mem);
  }
 }
 /// <summary>
 /// Path is marshaled as a wide-character pointer, and Size must hold the marshaled size of the
 /// struct itself.
 /// </summary>
 [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]struct FileInfo{public uint Size;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]public string Path;public IntPtr Handle;public IntPtr Subject;}
 struct TrustData{public uint Size;public IntPtr Policy,Sip;public uint UI,Revocation,Choice;public IntPtr File;public uint StateAction;public IntPtr State,Url;public uint Flags,Context;}
}
/// <summary>
/// Dialog that runs Installer.Install for each checked package, and in automatic mode closes itself
/// with OK after an error-free run.
/// </summary>
internal sealed class RepairForm : System.Windows.Forms.Form {
 /// <summary>
 /// busy blocks re-entry into Start and vetoes closing; lines keeps every log entry so the text box
 /// and report file can be rebuilt from it.
 /// </summary>
 readonly Installer installer;readonly System.Collections.Generic.List<Package> packages;readonly System.Windows.Forms.CheckedListBox choices=new System.Windows.Forms.CheckedListBox();readonly System.Windows.Forms.TextBox log=new System.Windows.Forms.TextBox();readonly System.Windows.Forms.Button run=new System.Windows.Forms.Button(),close=new System.Windows.Forms.Button();readonly System.Windows.Forms.Label status=new System.Windows.Forms.Label();readonly System.Windows.Forms.ProgressBar progress=new System.Windows.Forms.ProgressBar();readonly CancellationTokenSource cancel=new CancellationTokenSource();readonly System.Collections.Generic.List<string>lines=new System.Collections.Generic.List<string>();bool busy,auto;string report;
 internal RepairForm(System.Collections.Generic.List<Package> values,string root,bool automatically=false){
  packages=values;installer=new Installer(root);auto=automatically;Text=automatically?"香菇 · 正在准备 WebView2":"香菇 · 运行库修复";Font=new System.Drawing.Font("Microsoft YaHei UI",10f);BackColor=System.Drawing.Color.FromArgb(246,249,247);ForeColor=System.Drawing.Color.FromArgb(31,51,43);StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;ClientSize=new System.Drawing.Size(650,560);MinimumSize=Size;MaximizeBox=false;
  Controls.Add(new System.Windows.Forms.Label{Text=automatically?"准备软件运行环境":"香菇 · 运行库修复",Location=new System.Drawing.Point(24,20),Size=new System.Drawing.Size(590,36),Font=new System.Drawing.Font(Font.FontFamily,19f,System.Drawing.FontStyle.Bold)});
  Controls.Add(new System.Windows.Forms.Label{Text=automatically?"首次缺少时自动安装微软官方 WebView2，完成后继续打开软件。":"微软官方组件 · 按需下载 · 无需兑换码",Location=new System.Drawing.Point(25,66),Size=new System.Drawing.Size(595,42),ForeColor=System.Drawing.Color.FromArgb(81,105,94)});
  choices.Location=new System.Drawing.Point(25,105);choices.Size=new System.Drawing.Size(600,115);choices.CheckOnClick=true;choices.BorderStyle=System.Windows.Forms.BorderStyle.None;choices.BackColor=BackColor;
  // Every package starts checked except the one whose Id is "directx".
  foreach(Package package in packages)choices.Items.Add(package.Name,package.Id!="directx");
  Controls.Add(choices);
  log.Location=new System.Drawing.Point(25,225);log.Size=new System.Drawing.Size(600,220);log.Multiline=true;log.ReadOnly=true;log.ScrollBars=System.Windows.Forms.ScrollBars.Vertical;log.BackColor=System.Drawing.Color.White;
  Controls.Add(log);
  status.Location=new System.Drawing.Point(25,452);status.Size=new System.Drawing.Size(600,25);status.Text="等待开始";Controls.Add(status);
  progress.Location=new System.Drawing.Point(25,480);progress.Size=new System.Drawing.Size(600,5);Controls.Add(progress);
  run.Text=automatically?"重试安装":"一键修复所选";run.Location=new System.Drawing.Point(25,505);run.Size=new System.Drawing.Size(400,35);run.FlatStyle=System.Windows.Forms.FlatStyle.Flat;run.BackColor=System.Drawing.Color.FromArgb(0,157,101);run.ForeColor=System.Drawing.Color.White;
  Controls.Add(run);close.Text="关闭";close.Location=new System.Drawing.Point(445,505);close.Size=new System.Drawing.Size(180,35);Controls.Add(close);
  run.Click += async (sender,e)=>await Start();
  close.Click+=(sender,e)=>Close();
  // While a run is active, closing is refused; a download is cancelled through the token, but an
  // installer already running is left alone and only a message is shown.
  FormClosing+=(sender,e)=>{
   if(busy){
    e.Cancel=true;
    if(installer.Installing)status.Text="微软安装程序正在工作，请等待完成。";
    else {cancel.Cancel();status.Text="正在取消下载…";}
   }
  };
  // In automatic mode the run begins once the form is first displayed, so no click is needed.
  Shown+=async(sender,e)=>{if(auto)await Start();};
 }
 /// <summary>
 /// Rebuilds the whole text box from lines on each call and mirrors the entry into the status
 /// label; Start also passes it to Installer.Install as its progress callback.
 /// </summary>
 void Log(string text){
  lines.Add(System.DateTime.Now.ToString("HH:mm:ss ")+"  "+text);log.Text=string.Join(System.Environment.NewLine,lines);log.SelectionStart=log.TextLength;log.ScrollToCaret();status.Text=text;
 }
 async System.Threading.Tasks.Task Start(){
  // The token source is never reset, so after one cancellation Start returns at once for the life
  // of the form.
  if(busy||cancel.IsCancellationRequested)return;busy=true;run.Enabled=false;choices.Enabled=false;progress.Style=System.Windows.Forms.ProgressBarStyle.Marquee;int problems=0;
  try{
   // Cancellation stops the loop and counts one problem; any other exception is counted and the
   // next package still runs.
   foreach(int index in choices.CheckedIndices){
    try{Log(await installer.Install(packages[index],Log,cancel.Token));}
    catch(OperationCanceledException){Log("下载已取消。");problems++;break;}
    catch(Exception error){Log("未完成："+error.Message);problems++;}
   }
   // Running with nothing checked counts as one problem, so automatic mode does not close with OK.
   if(choices.CheckedIndices.Count==0){Log("请先选择需要修复的组件。");problems++;}
   Log(problems==0?(installer.RebootRequired?"所选组件已处理，请手动重启后再打开软件。":"所选组件核对完成。"):"有 "+problems+" 项未完成，请保留日志后重试。");
   // The name joins the time to the second with the first 8 hex digits of a new Guid, so two runs
   // in the same second get different files.
   System.IO.Directory.CreateDirectory(installer.Root);report=System.IO.Path.Combine(installer.Root,"repair-"+System.DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+System.Guid.NewGuid().ToString("N").Substring(0,8)+".log");
   System.IO.File.WriteAllLines(report,lines,System.Text.Encoding.UTF8);Log("日志："+report);
   // busy is cleared before Close so the FormClosing handler does not veto this close.
   if(auto&&problems==0){DialogResult=System.Windows.Forms.DialogResult.OK;busy=false;Close();}
  }finally{busy=false;if(!IsDisposed){run.Enabled=!cancel.IsCancellationRequested;choices.Enabled=true;progress.Style=System.Windows.Forms.ProgressBarStyle.Blocks;}}
 }
}
internal static class Startup {
 /// <summary>
 /// Sets RuntimeProbe.Loader before probing; returns true at once when WebView2 is found, otherwise
 /// only when the automatic repair ends with OK.
 /// </summary>
 internal static bool Ensure(string loader){
  RuntimeProbe.Loader=loader;
  if(!string.IsNullOrEmpty(RuntimeProbe.WebView()))return true;
  string root=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"ValraVik","RuntimeRepair");
  using(var repair=new RepairForm(new System.Collections.Generic.List<Package>{Packages.WebView()},root,true))return repair.ShowDialog()==System.Windows.Forms.DialogResult.OK;
 }
}
}
interface IReaderPortPresence{Task<ProgrammingPortSnapshot> Observe(string cable);}
/// <summary>
/// Returns a list of strings for the given cable; manual is passed through to the implementation.
/// </summary>
interface IReaderPortDrivers{Task<System.Collections.Generic.List<string>> Ensure(string cable,bool manual);}
interface ICloudFirmwareAnalyzer{Task<FirmwareImage> AnalyzeFile(string path,uint expectedId,string expectedHash,CancellationToken cancel);}
/// <summary>
/// Runs an executable with arguments, sending output lines to log, and takes a cancellation token
/// and a timeout in milliseconds.
/// </summary>
interface INativeReader{Task<string> Run(string executable,string[] arguments,Action<string>log,CancellationToken token,int timeoutMilliseconds);}
