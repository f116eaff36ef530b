/*
 * Keeps one lease file per cloud workflow in a "leases" folder, so workflows left open by an
 * earlier run on the same machine and account can be cancelled. Open reclaims stale leases by
 * sending a cancel request and deleting their files, then writes a lease for the current process.
 * Close deletes the lease, or marks it closed so a later Open cancels that workflow.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Net.NetworkInformation; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
internal sealed class CloudSessionLease {
 readonly string file; readonly Dictionary<string,object> record;
 CloudSessionLease(string file, Dictionary<string,object> record){ this.file=file; this.record=record; }
 /// <summary>
 /// The PID must still be running and have started at the recorded UTC ticks, so a reused PID is
 /// not mistaken for the owner; if the start time cannot be read, the lease is kept as live.
 /// </summary>
 static bool Alive(int id,long ticks){try{using(Process p=Process.GetProcessById(id))return !p.HasExited&&p.StartTime.ToUniversalTime().Ticks==ticks;}catch(ArgumentException){return false;}catch(InvalidOperationException){return false;}catch(Win32Exception){return true;}}
 internal static async Task<CloudSessionLease> Open(CloudWorkflowClient cloud,string root,string workflow,CancellationToken token){
  // Only a hex SHA-256 of the grant is stored and compared.
  if(root==null)return null;CloudCoreIdentity identity=await cloud.ResolveIdentity(token).ConfigureAwait(false);string account;using(var hash=System.Security.Cryptography.SHA256.Create())account=FirmwareImage.Hex(hash.ComputeHash(Encoding.ASCII.GetBytes(identity.Grant)));
  string leases=Path.Combine(Path.GetFullPath(root),"leases");Directory.CreateDirectory(leases);int released=0;
  foreach(string old in Directory.EnumerateFiles(leases,"*.json").Take(256)){
   token.ThrowIfCancellationRequested();Dictionary<string,object> record=null;
   try{if(new FileInfo(old).Length>8192)continue;record=CloudWorkflowClient.Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(old,Encoding.UTF8));
   // A lease is reclaimed only if it is well-formed, belongs to this machine and grant, is named
   // after the first 24 characters of its 64-hex workflow id, and is closed or has no live owner;
   // unreadable or malformed files are skipped, never deleted.
   if(record==null||CloudWorkflowClient.Text(record,"machine")!=identity.Machine||CloudWorkflowClient.Text(record,"grantSha256")!=account)continue;string id=CloudWorkflowClient.Text(record,"workflow");if(!Regex.IsMatch(id,@"\A[0-9a-f]{64}\z")||Path.GetFileName(old)!=id.Substring(0,24)+".json")continue;if(!record.ContainsKey("pid")||!CloudFirmwareAnalyzer.Integer(record["pid"])||!record.ContainsKey("started")||!CloudFirmwareAnalyzer.Integer(record["started"])||!record.ContainsKey("closed")||!(record["closed"] is bool))continue;if(!Equals(record["closed"],true)&&Alive(Convert.ToInt32(record["pid"]),Convert.ToInt64(record["started"])))continue;
   }catch(ArgumentException){continue;}catch(IOException){continue;}catch(OverflowException){continue;}catch(InvalidOperationException){continue;}catch(UnauthorizedAccessException){continue;}
   // After four leases are reclaimed, a fifth makes Open throw.
   if(++released>4)throw new IOException("本机遗留会话较多，请重新打开软件继续核对。");
   // Each cancel is capped at five seconds; if it throws, the file stays and is retried on a later
   // Open.
   using(CancellationTokenSource bounded=CancellationTokenSource.CreateLinkedTokenSource(token)){bounded.CancelAfter(5000);await cloud.Request(new Dictionary<string,object>{{"operation","cancel"},{"workflow",record["workflow"]}},bounded.Token).ConfigureAwait(false);}
   File.Delete(old);
  }
  using(Process current=Process.GetCurrentProcess()){var created=new Dictionary<string,object>{{"workflow",workflow},{"machine",identity.Machine},{"grantSha256",account},{"pid",current.Id},{"started",current.StartTime.ToUniversalTime().Ticks},{"closed",false}};
  // CreateNew makes Open fail if a lease with this 24-character prefix already exists.
  string file=Path.Combine(leases,workflow.Substring(0,24)+".json");using(FileStream stream=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.Read))using(StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false)))writer.Write(CloudWorkflowClient.Json().Serialize(created));
  return new CloudSessionLease(file,created);}
 }
 /// <summary>
 /// The closed record goes to a temp file swapped in by File.Replace, so the lease is never
 /// half-written; the temp file is deleted only if this call created it.
 /// </summary>
 internal void Close(bool released){if(released){File.Delete(file);return;}record["closed"]=true;string temp=file+".tmp";bool wrote=false;try{using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false))){wrote=true;writer.Write(CloudWorkflowClient.Json().Serialize(record));}File.Replace(temp,file,null);}finally{if(wrote&&File.Exists(temp))File.Delete(temp);}}
}
