/*
 * Runs one cloud-directed flash read on a background task. Run opens a session lease and asks the
 * cloud for a plan. It then loops: Execute turns each plan command into a restricted argument list
 * for a bundled native executable, and the resulting evidence is sent back until the plan is done
 * or has no command. After the reads, the pass-1 dump goes to the cloud analyzer and a commit is
 * requested; the permitted leading bytes are then written, verified and moved to a fresh name.
 * Progress, log lines and state sit behind sync and are copied out by Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
sealed class CloudWorkflowRun {
    private readonly CloudWorkflowClient cloud; private readonly INativeReader reader;
    private readonly string root, cache, output, leaseRoot; private readonly Dictionary<string, object> config;
    /// <summary>
    /// sync guards state, lines, logCharacters, activeReadPass and readPercent, which are written
    /// from Run and from the native output callback.
    /// </summary>
    private readonly object sync=new object(); private readonly List<string> lines=new List<string>();
    private readonly CancellationTokenSource stop=new CancellationTokenSource();
    /// <summary>
    /// Generated once per run; the lease, the start request and the final cancel request all use
    /// it.
    /// </summary>
    private readonly string workflowId=CloudWorkflowClient.Nonce();
    private readonly int verificationReads;
    /// <summary>
    /// Running character total of lines, kept by Log so trimming never has to recount the whole
    /// list.
    /// </summary>
    private int logCharacters;
    private int activeReadPass;
    private double readPercent;
    private Dictionary<string,object> state=new Dictionary<string,object>();
    /// <summary>
    /// plan holds the latest cloud response. rawPath is set only when a pass-1 dump command is
    /// built.
    /// </summary>
    private Dictionary<string,object> plan; private string rawPath;
    /// <summary>
    /// Matches a whole progress line such as "Read flash: [=====] 42.5%", capturing up to three
    /// digits with at most two decimals; values above 100 are rejected later by ReadProgress.
    /// </summary>
    private static readonly Regex FlashProgress=new Regex(@"^\s*Read\s+flash\s*:\s*\[[^\]\r\n]{0,200}\]\s*([0-9]{1,3}(?:\.[0-9]{1,2})?)%\s*$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// reset starts a pass at 0. Other updates are dropped if they come from another pass, go
    /// backwards, or fall outside 0–100 or are not finite. For example, pass 2 at 50% with two
    /// reads gives overall (100+50)/2 = 75.
    /// </summary>
    private void ReadProgress(int pass,double percent,bool reset=false){
        lock(sync){
            if(reset){activeReadPass=pass;readPercent=0;}
            if(pass!=activeReadPass||percent<readPercent||percent<0||percent>100||double.IsNaN(percent)||double.IsInfinity(percent))return;
            readPercent=percent;
            state["progress"]=new{stage="reading",pass,total=verificationReads,percent,overall=((pass-1)*100.0+percent)/verificationReads};
        }
    }
    private void NativeReadProgress(string line,int pass){
        if(line==null||line.Length>4096)return;
        // Strips terminal escape sequences such as colour codes so the anchored regex can still
        // match the visible text.
        string visible=Regex.Replace(line,@"\x1b\[[0-9;?]*[A-Za-z]","");
        Match match=FlashProgress.Match(visible);
        double percent;
        // Invariant culture makes "42.5" parse with a dot decimal point under any locale; signs
        // are not allowed.
        if(match.Success&&double.TryParse(match.Groups[1].Value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out percent)){
            ReadProgress(pass,percent);
        }
    }
    internal CloudWorkflowRun(CloudWorkflowClient cloud,INativeReader reader,string root,string cache,string output,Dictionary<string,object> config,string leaseRoot=null){
        // Paths are made absolute here so later Within checks compare full prefixes.
        this.cloud=cloud;this.reader=reader;this.root=Path.GetFullPath(root);this.cache=Path.GetFullPath(cache);
        this.output=Path.GetFullPath(output);this.config=config;
        // readCount counts only as a boxed int; a missing key or any other type falls back to 2.
        verificationReads=config.ContainsKey("readCount")&&config["readCount"] is int?(int)config["readCount"]:2;
        if(verificationReads!=1&&verificationReads!=2)throw new ArgumentException("读取次数无效。");
        this.leaseRoot=leaseRoot;
        state=new Dictionary<string,object>{{"running",true},{"stage","连接云端读取核心"},{"error",""},
            {"action",CloudWorkflowClient.Text(config,"action")},{"session",Guid.NewGuid().ToString("N")},{"result",null},{"device",null}};
        state["verificationReads"]=verificationReads;
    }
    internal Task Completion { get; private set; }
    /// <summary>
    /// Completion lets callers await the run; Run records its own failures in state.
    /// </summary>
    internal void Start(){Completion=Task.Run(Run);}
    internal void Cancel(){stop.Cancel();}
    /// <summary>
    /// A shallow copy of state plus a copied list of lines, both taken under one lock.
    /// </summary>
    internal Dictionary<string,object> Snapshot(){lock(sync){var copy=new Dictionary<string,object>(state);copy["lines"]=new List<string>(lines);return copy;}}
    private void Log(string line){
        if(line==null)return;
        // Long lines are cut to 4096 characters and marked as truncated.
        if(line.Length>4096)line=line.Substring(0,4096)+" …[日志已限长]";
        lock(sync){
            string text=DateTime.Now.ToString("HH:mm:ss")+"  "+line;
            // Oldest lines are evicted until there are fewer than 800 and the new line fits within
            // 98304 characters. Because of the Count>0 guard, the new line is still added if every
            // older line has to go.
            while(lines.Count>0&&(lines.Count>=800||logCharacters+text.Length>98304)){
                logCharacters-=lines[0].Length;
                lines.RemoveAt(0);
            }
            lines.Add(text);
            logCharacters+=text.Length;
        }
    }
    /// <summary>
    /// Requires plan to contain all four keys; a missing key throws into Run's error handling.
    /// </summary>
    private void Apply(){lock(sync){foreach(string key in new[]{"stage","error","device","result"})state[key]=plan[key];}}
    /// <summary>
    /// Appending the separator stops a sibling such as "out2" from counting as inside "out". The
    /// comparison ignores case, and a folder is not within itself.
    /// </summary>
    private static bool Within(string path,string folder){return Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
    private async Task<Dictionary<string,object>> Execute(Dictionary<string,object> command){
        stop.Token.ThrowIfCancellationRequested();
        string kind=CloudWorkflowClient.Text(command,"kind");
        string exe=Path.Combine(root,"backend","bin","openFPGALoader.exe");List<string> arguments=new List<string>();
        // 30 seconds by default; dump commands raise this to 20 minutes.
        int timeout=30000;
        if(kind=="help"||kind=="version")arguments.Add(kind=="help"?"--help":"--version");
        else{
            string cable=CloudWorkflowClient.Text(command,"cable");int frequency=Convert.ToInt32(command["frequency"]);
            // Only these four cable names and these two frequencies are accepted. A missing or
            // non-numeric frequency makes Convert throw first.
            if(!new[]{"ch347_jtag","ft2232","ft2232_b","ft232"}.Contains(cable)||(frequency!=1000000&&frequency!=2000000))throw new IOException("调度指令超出本机通信范围。");
            arguments.AddRange(new[]{"--cable",cable,"--freq",frequency.ToString()});
            if(kind=="scan")arguments.Add("--detect");
            else if(kind=="probe"||kind=="dump"){
                string part=CloudWorkflowClient.Text(command,"part");
                if(!Regex.IsMatch(part,@"\Axc7a(?:35|75|100)t\z"))throw new IOException("桥接文件标识无效。");
                string bridge=Path.Combine(root,"backend","share","openFPGALoader","spiOverJtag_"+part+".bit.gz");
                if(!Within(bridge,root)||!File.Exists(bridge))throw new IOException("匹配的内置桥接文件缺失。");
                // The bundled bridge file must hash to the value the cloud sent before it is
                // passed to the executable.
                byte[] bridgeBytes=File.ReadAllBytes(bridge); if(FirmwareImage.Hash(bridgeBytes,bridgeBytes.Length)!=CloudWorkflowClient.Text(command,"bridgeSha256"))throw new IOException("桥接文件与云端确认版本不一致。");
                arguments.AddRange(new[]{"--fpga-part",part,"--bridge",bridge});
                if(kind=="probe")arguments.AddRange(new[]{"--detect","-f"});
                else{
                    int length=Convert.ToInt32(command["bytes"]);
                    int pass=Convert.ToInt32(command["passNumber"]);
                    // A dump must be 1 byte to 64 MiB, and the pass number must not exceed the
                    // configured read count.
                    if(length<1||length>67108864||pass<1||pass>verificationReads)throw new IOException("读取范围或次数超出本次设置。");
                    Directory.CreateDirectory(cache);
                    string partial=Path.Combine(cache,"pass"+pass+".partial.bin");
                    // Each pass needs a fresh file. If a partial file from an earlier run is left
                    // in the cache, this command is rejected.
                    if(!Within(partial,cache)||File.Exists(partial))throw new IOException("本次读取文件已存在，拒绝覆盖。");
                    arguments.AddRange(new[]{"--dump-flash","--offset","0","--file-size",length.ToString(),partial});
                    // Only the first pass's file is kept for analysis and saving.
                    if(pass==1)rawPath=partial;
                    timeout=1200000;
                }
            } else throw new IOException("云端请求了不允许的本机操作。");
        }
        Dictionary<string,object> bridges=null;
        // A version command may carry up to 8 bridge names. Each file is hashed and must match the
        // cloud's value, and the computed hashes go back in the evidence. A missing file throws
        // out of Execute.
        if(kind=="version"&&command.ContainsKey("bridges")){
            bridges=new Dictionary<string,object>();
            Dictionary<string,object> manifest=CloudWorkflowClient.Obj(command["bridges"]);
            if(manifest==null||manifest.Count>8)throw new IOException("桥接检查清单无效。");
            foreach(KeyValuePair<string,object> entry in manifest){
                if(!Regex.IsMatch(entry.Key,@"\Axc7a(?:35|75|100)t\z"))throw new IOException("桥接检查路径无效。");
                string path=Path.Combine(root,"backend/share/openFPGALoader/spiOverJtag_"+entry.Key+".bit.gz");
                byte[] bytes=File.ReadAllBytes(path); string hash=FirmwareImage.Hash(bytes,bytes.Length);
                if(hash!=CloudWorkflowClient.Text(CloudWorkflowClient.Obj(entry.Value),"sha256"))throw new IOException("桥接文件与云端清单不一致。");
                bridges[entry.Key]=new Dictionary<string,object>{{"sha256",hash}};
            }
        }
        // Only dump commands report progress; pass 0 disables it.
        int progressPass=kind=="dump"?Convert.ToInt32(command["passNumber"]):0;
        if(progressPass>0)ReadProgress(progressPass,0,true);
        var captured=new StringBuilder();object captureLock=new object();
        // Every output line updates progress and the log. Up to 120 KiB characters of output are
        // also captured, newline-separated, under captureLock.
        Action<string> receive=line=>{if(progressPass>0)NativeReadProgress(line,progressPass);Log(line);lock(captureLock){if(line!=null&&captured.Length<120*1024){int room=120*1024-captured.Length;captured.Append(line,0,Math.Min(line.Length,room));if(captured.Length<120*1024)captured.Append('\n');}}};
        string text="";bool success=true;
        stop.Token.ThrowIfCancellationRequested();
        // Cancellation propagates. Any other failure marks success false and sends the captured
        // output as text, so the cloud still receives evidence.
        try{text=await reader.Run(exe,arguments.ToArray(),receive,stop.Token,timeout).ConfigureAwait(false);}
        catch(OperationCanceledException){throw;}
        catch(Exception exception){success=false;text=captured.ToString();Log(exception.Message);}
        var result=new Dictionary<string,object>{{"success",success},{"text",text.Length>120*1024?text.Substring(0,120*1024):text}};
        if(bridges!=null)result["bridges"]=bridges;
        if(kind=="dump"&&success){
            int pass=Convert.ToInt32(command["passNumber"]);string partial=Path.Combine(cache,"pass"+pass+".partial.bin");
            FileInfo file=new FileInfo(partial);if(!file.Exists||file.Length>64*1024*1024)throw new IOException("读取输出文件缺失或超出限制。");
            // Progress reaches 100 only when the file has exactly the requested size.
            if(file.Length==Convert.ToInt32(command["bytes"]))ReadProgress(pass,100,false);
            // uniform is true when every byte equals the first one, or when the file is empty.
            byte[] bytes=File.ReadAllBytes(partial);bool uniform=bytes.Length==0||bytes.All(v=>v==bytes[0]);
            result["size"]=bytes.Length;result["sha256"]=FirmwareImage.Hash(bytes,bytes.Length);result["uniform"]=uniform;
        }
        return result;
    }
    private static string MoveNewFirmware(string partial,string output){
        // Tries XGT.bin, then XGT_2.bin up to XGT_10000.bin, skipping existing names. If a move
        // fails because the name appeared in the meantime, the next name is tried; any other
        // IOException is rethrown.
        for(int number=1;number<=10000;number++){
            string name=number==1?"XGT.bin":"XGT_"+number+".bin";
            string path=Path.Combine(output,name);
            if(!Within(path,output))throw new IOException("输出路径无效。");
            if(File.Exists(path)||Directory.Exists(path))continue;
            try{File.Move(partial,path);return path;}
            catch(IOException){if(File.Exists(path)||Directory.Exists(path))continue;throw;}
        }
        throw new IOException("同名文件过多，请更换保存文件夹。");
    }
    private async Task Run(){
        // Set only when the plan reports an error after the command loop. It controls whether
        // retryableHardware can be reported.
        CloudSessionLease lease=null;bool hardwareMutationStarted=false;
        try{lease=await CloudSessionLease.Open(cloud,leaseRoot,workflowId,stop.Token).ConfigureAwait(false);plan=await cloud.Request(new Dictionary<string,object>{{"operation","start"},{"workflow",workflowId},{"config",config}},stop.Token).ConfigureAwait(false);Apply();
            // Each next request echoes the workflow and sequence of the latest plan.
            while(!Convert.ToBoolean(plan["done"])&&CloudWorkflowClient.Obj(plan["command"])!=null){
                var evidence=await Execute(CloudWorkflowClient.Obj(plan["command"])).ConfigureAwait(false);
                plan=await cloud.Request(new Dictionary<string,object>{{"operation","next"},{"workflow",plan["workflow"]},{"sequence",plan["sequence"]},
                    {"evidence",evidence}},stop.Token).ConfigureAwait(false);Apply();}
            if(CloudWorkflowClient.Text(plan,"error")!=""){hardwareMutationStarted=true;throw new IOException(CloudWorkflowClient.Text(plan,"error"));}
            // A plan that is not done and has no command means the reads are finished and a result
            // is awaiting commit.
            if(!Convert.ToBoolean(plan["done"])){
                var result=CloudWorkflowClient.Obj(plan["result"]);
                string completeStatus=verificationReads==1?"read_complete":"two_reads_match";
                // The status must match the read count ("read_complete" for one read,
                // "two_reads_match" for two). A pass-1 file must also exist, and the echoed
                // verificationReads must be an integer equal to the local setting.
                if(CloudWorkflowClient.Text(result,"status")!=completeStatus||rawPath==null||!result.ContainsKey("verificationReads")||!CloudFirmwareAnalyzer.Integer(result["verificationReads"])||Convert.ToInt32(result["verificationReads"])!=verificationReads)throw new IOException("云端尚未确认本次读取结果。");
                var device=CloudWorkflowClient.Obj(plan["device"]);var read=CloudWorkflowClient.Obj(result["firstRead"]);
                // The first two characters of idcode are skipped and the rest is parsed as hex, so
                // "0x1234ABCD" becomes 0x1234ABCD.
                string expected=CloudWorkflowClient.Text(read,"sha256");uint idcode=Convert.ToUInt32(CloudWorkflowClient.Text(device,"idcode").Substring(2),16);
                lock(sync)state["stage"]="上传原件并由云端提取固件";
                FirmwareImage image=await cloud.Analyzer(CloudWorkflowClient.Text(plan,"workflow")).AnalyzeFile(rawPath,idcode,expected,stop.Token).ConfigureAwait(false);
                lock(sync)state["transfer"]=new{rawBytes=image.RawBytes,compressedBytes=image.CompressedBytes,requests=image.UploadRequests,resumedReceipt=image.ReusedCloudReceipt,compressionMs=image.CompressionMilliseconds,networkMs=image.NetworkMilliseconds};
                Log("网络传输：原件 "+image.RawBytes+" 字节；压缩载荷 "+image.CompressedBytes+" 字节；上传请求 "+image.UploadRequests+" 次"+
                    (image.ReusedCloudReceipt?"；已恢复云端回执，未重复上传。":"。")+" 压缩 "+image.CompressionMilliseconds.ToString("F0")+" ms；上传与云端处理 "+
                    image.NetworkMilliseconds.ToString("F0")+" ms（载荷不含 HTTP/TLS 开销）。");
                plan=await cloud.Request(new Dictionary<string,object>{{"operation","commit"},{"workflow",plan["workflow"]},
                    {"sequence",plan["sequence"]},{"receipt",image.Receipt}},stop.Token).ConfigureAwait(false);Apply();
                if(!Convert.ToBoolean(plan["done"])||CloudWorkflowClient.Text(plan,"error")!="") throw new IOException("云端没有确认保存许可。");
                var permission=CloudWorkflowClient.Obj(CloudWorkflowClient.Obj(plan["result"])["firmware"]);
                // The commit's length and hash must equal what the analyzer returned for this
                // upload.
                if(Convert.ToInt32(permission["firmwareLength"])!=image.Length||CloudWorkflowClient.Text(permission,"firmwareSha256")!=image.FirmwareSha256)throw new IOException("保存许可与本次提取回执不一致。");
                byte[] rawBytes=File.ReadAllBytes(rawPath);
                // The raw file is read again. Its full hash must still equal the first read, and
                // the hash over image.Length bytes must equal the firmware hash.
                if(FirmwareImage.Hash(rawBytes,rawBytes.Length)!=expected||FirmwareImage.Hash(rawBytes,image.Length)!=image.FirmwareSha256)throw new IOException("保存前原件摘要发生变化。");
                Directory.CreateDirectory(output);string savedPath=null;
                // The random temporary name and CreateNew stop an existing file from being opened.
                string temporaryFirmware=Path.Combine(output,".XGT_"+Guid.NewGuid().ToString("N")+".partial");bool saveStarted=false;
                if(!Within(temporaryFirmware,output))throw new IOException("输出路径无效。");
                try{
                    // saveStarted becomes true only after CreateNew succeeds, so a failed create
                    // never deletes another file. Flush(true) pushes the data to disk before it is
                    // read back.
                    using(FileStream partial=new FileStream(temporaryFirmware,FileMode.CreateNew,FileAccess.Write,FileShare.None)){saveStarted=true;partial.Write(rawBytes,0,image.Length);partial.Flush(true);}
                    byte[] saved=File.ReadAllBytes(temporaryFirmware);
                    if(saved.Length!=image.Length||FirmwareImage.Hash(saved,saved.Length)!=image.FirmwareSha256)throw new IOException("保存文件摘要校验失败。");
                    // This is the last point where cancellation can stop the save before the file
                    // gets its final name.
                    stop.Token.ThrowIfCancellationRequested();
                    savedPath=MoveNewFirmware(temporaryFirmware,output);
                }catch{if(saveStarted&&File.Exists(temporaryFirmware))File.Delete(temporaryFirmware);throw;}
                lock(sync){state["stage"]="已保存固件 BIN";state["result"]=new{ status="firmware_extracted", pass=verificationReads,
                    firmware=new{filePath=savedPath,length=image.Length,sha256=image.FirmwareSha256}};}
            }
        }catch(Exception exception){
            // A cancellation not caused by stop comes from a request token and is reported as a
            // cloud timeout.
            string error=exception is OperationCanceledException?(stop.IsCancellationRequested?"已取消读取，未生成固件文件。":"云端请求超时，原始读取文件仍保留。"):exception.Message;
            Log("停止："+error);if(rawPath==null)Log("本次尚未开始读取 Flash，未生成原始 Flash 或固件文件。");
            lock(sync){state["error"]=error;state["stage"]=stop.IsCancellationRequested?"已取消":(rawPath==null?"未完成，尚未读取 Flash":"未完成，原始读取文件仍保留");state["result"]=null;
                // If the start request failed, plan can be null. The first operand is then false,
                // so plan is never read.
                state["retryableHardware"]=hardwareMutationStarted&&plan.ContainsKey("retryableHardware")&&object.Equals(plan["retryableHardware"],true);}
            // A failure while writing diagnostics is stored separately and does not replace the
            // original error.
            try{Directory.CreateDirectory(cache);string[] diagnosticLines;lock(sync)diagnosticLines=lines.ToArray();
                File.WriteAllText(Path.Combine(cache,"diagnostic.json"),CloudWorkflowClient.Json().Serialize(new{error,lines=diagnosticLines,
                    preservedFolder=cache,note="原始文件保留；不包含兑换码或授权令牌。"}),Encoding.UTF8);
                lock(sync)state["diagnostic"]=new{folder=cache,file=Path.Combine(cache,"diagnostic.json")};}
            catch(Exception diagnosticError){lock(sync)state["diagnosticError"]=diagnosticError.Message;}
        }finally{
            bool sessionComplete=plan!=null && Convert.ToBoolean(plan["done"]);
            if(!sessionComplete){
                // The cancel request has its own 5-second deadline, because stop may already be
                // cancelled. Any failure here is ignored.
                try{var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    try{await cloud.Request(new Dictionary<string,object>{{"operation","cancel"},{"workflow",workflowId}},deadline.Token).ConfigureAwait(false);sessionComplete=true;}
                    finally{deadline.Dispose();}}catch{}
            }
            // The lease is told whether the cloud session ended; a failure to close it is only
            // logged.
            if(lease!=null){try{lease.Close(sessionComplete);}catch(Exception closeError){Log("本机会话记录未清理："+closeError.Message);}}
            // running is cleared last, so observers see the final stage and error before it turns
            // false.
            lock(sync)state["running"]=false;}
    }
}
