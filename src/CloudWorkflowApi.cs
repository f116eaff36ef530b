/*
 * Runs an in-process JSON API for a hardware reader workflow. CloudApiTransport hands each
 * HttpClient request to CloudWorkflowApi.Handle, which admits one request at a time through a
 * semaphore. Handle checks parameters, then starts one CloudWorkflowRun, reports on it or cancels
 * it; that run is kept in the active field. State replies put driver diagnostics ahead of the
 * run's own lines and add the last port observation. Stop sets a flag that refuses new operations
 * and waits up to ten seconds for a running read. LicenseCore normalizes machine codes and checks
 * a three-part license against an RSA public key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Reflection;

[assembly: AssemblyVersion("0.4.29.0")]
[assembly: AssemblyFileVersion("0.4.29.0")]
internal sealed class CloudWorkflowApi {
    /// <summary>
    /// Made a full path in the constructor; it is used to find the bundled loader and is passed to
    /// every run.
    /// </summary>
    private readonly string root;
    private readonly string cacheRoot;
    /// <summary>
    /// Parent of this instance's cache folder, so other instances' folders sit beside it; with a
    /// test cache it equals cacheRoot.
    /// </summary>
    private readonly string leaseRoot;
    private readonly CloudWorkflowClient cloud;
    private readonly INativeReader reader;
    private readonly IReaderPortDrivers drivers;
    /// <summary>
    /// The latest run, replaced on each start and cleared when detect finds no port; a finished run
    /// stays here so state and diagnostics can still be read.
    /// </summary>
    private CloudWorkflowRun active;
    /// <summary>
    /// Every Handle call waits here, state polls included, so a long await inside a request holds
    /// up polling too.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Driver setup lines shown before the run's lines in /api/state; replaced, not appended to, on
    /// each detect.
    /// </summary>
    private List<string> diagnostics = new List<string>();
    private volatile bool stopping;
    /// <summary>
    /// Template for state when no run exists; state requests copy it, and a detect with no port
    /// present replaces it.
    /// </summary>
    private Dictionary<string, object> idle = new Dictionary<string, object> {
        { "running", false }, { "stage", "等待连接烧录口" }, { "action", "" }, { "error", "" },
        { "lines", new string[0] }, { "device", null }, { "result", null }
    };
    /// <summary>
    /// Starts as the desktop and is updated by open-output and by every start.
    /// </summary>
    private string output = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private ProgrammingPortSnapshot lastPorts;
    internal string LastOpenedDirectory { get; private set; }
    internal int FolderOpenCount { get; private set; }
    internal string OutputDirectory { get { return output; } }
    internal string CacheRoot { get { return cacheRoot; } }
    internal CloudWorkflowApi(string root, CloudWorkflowClient cloud, INativeReader reader = null,
        IReaderPortDrivers drivers = null, string testCache = null) {
        this.root = Path.GetFullPath(root); this.cloud = cloud;
        this.reader = reader ?? new ProcessNativeReader();
        this.drivers = drivers;
        // Each instance gets its own folder named by a random GUID in "N" format, 32 hex digits
        // without hyphens.
        cacheRoot = testCache ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ShroomReader", "CloudReadCache",
            Guid.NewGuid().ToString("N"));
        leaseRoot = testCache ?? Path.GetDirectoryName(cacheRoot);
    }
    /// <summary>
    /// Counts as busy only while the run's Completion task exists and is not done, so a finished
    /// run allows a new start.
    /// </summary>
    private bool Busy { get { return active != null && active.Completion != null && !active.Completion.IsCompleted; } }
    internal void Cancel() { if (active != null) active.Cancel(); }
    /// <summary>
    /// The flag is set before cancelling so that Handle refuses new work; returns after completion
    /// or ten seconds, whichever is first, without throwing on timeout.
    /// </summary>
    internal async Task Stop() {
        stopping = true; Cancel();
        if (active != null && active.Completion != null) await Task.WhenAny(active.Completion, Task.Delay(10000));
    }
    /// <summary>
    /// Size is checked before parsing; a missing body parses as an empty object, and a JSON null
    /// raises ArgumentException, which Handle turns into 400.
    /// </summary>
    private static Dictionary<string, object> Body(string value) {
        if (value != null && value.Length > 16384) throw new ArgumentException("请求内容过长。");
        var result = CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(value ?? "{}");
        if (result == null) throw new ArgumentException("请求内容无效。");
        return result;
    }
    internal static ReaderReply Error(int code, string message) {
        return new ReaderReply(code, CloudWorkflowClient.Json().Serialize(new { error = message }));
    }
    private ReaderReply Reply(object value) {
        return new ReaderReply(200, CloudWorkflowClient.Json().Serialize(value));
    }
    internal async Task<ReaderReply> Handle(string path, string method, string body)
    {
        await gate.WaitAsync();
        try {
            // Any path not listed must use GET, so an unknown path sent by POST gets 405 while a
            // GET to it reaches the 404 at the end.
            bool post = path == "/api/start" || path == "/api/driver" || path == "/api/cancel" ||
                path == "/api/shutdown" || path == "/api/open-output" || path == "/api/open-diagnostics";
            if (method != (post ? "POST" : "GET")) return Error(405, "请求方式无效。");
            if (path == "/api/info")
                return Reply(new {
                    reader = "0.4.29", app = "0.4.29",
                    driver = File.Exists(Path.Combine(root, "backend/bin/openFPGALoader.exe")) ? Path.Combine(root, "backend/bin/openFPGALoader.exe") : "",
                    outputRoot = output, driverAvailable = true, readyToRead = true, elevated = false
                });
            if (path == "/api/state") {
                // The idle template is copied so that adding portStatus and lines below leaves it
                // unchanged.
                var state = active != null ? active.Snapshot() : new Dictionary<string, object>(idle);
                if (lastPorts != null) state["portStatus"] = lastPorts.PublicStatus();
                var lines = new List<string>(diagnostics);
                object rawLines;
                // Run lines are converted to strings and follow the stored diagnostics.
                if (state.TryGetValue("lines", out rawLines) && rawLines is System.Collections.IEnumerable runLines) {
                    foreach (var item in runLines) lines.Add(Convert.ToString(item));
                }
                state["lines"] = lines; state["readerVersion"] = "0.4.29"; return Reply(state);
            }
            // Handled before the stopping check so a cancel still works during shutdown; shutdown
            // here only cancels and does not set stopping.
            if (path == "/api/cancel" || path == "/api/shutdown") { Cancel(); return Reply(new { ok = true }); }
            if (stopping) return Error(409, "读取器正在关闭，不再接受新操作。");
            if (path == "/api/open-output") {
                var parsed = Body(body); var requested = CloudWorkflowClient.Text(parsed, "outputDir");
                if (string.IsNullOrWhiteSpace(requested)) requested = output;
                requested = Path.GetFullPath(requested); Directory.CreateDirectory(requested);
                FolderLauncher.Open(requested); output = requested; LastOpenedDirectory = requested; FolderOpenCount += 1;
                return Reply(new { ok = true, directory = requested });
            }
            if (path == "/api/open-diagnostics") {
                if (active == null) return Error(404, "本次还没有诊断。");
                // The JSON round trip turns the snapshot's nested objects into dictionaries so the
                // diagnostic folder can be read by key.
                var snapshot = CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(CloudWorkflowClient.Json().Serialize(active.Snapshot()));
                object diagnostic; if (!snapshot.TryGetValue("diagnostic", out diagnostic)) return Error(404, "本次还没有诊断。");
                var directory = CloudWorkflowClient.Text(CloudWorkflowClient.Obj(diagnostic), "folder");
                // The trailing separator stops a sibling such as cacheRoot plus extra characters
                // from matching; a null folder makes GetFullPath throw ArgumentNullException, an
                // ArgumentException, giving 400.
                if (!Path.GetFullPath(directory).StartsWith(Path.GetFullPath(cacheRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return Error(400, "诊断目录无效。");
                FolderLauncher.Open(directory); return Reply(new { ok = true, directory = directory });
            }
            if (path == "/api/driver") {
                if (Busy) return Error(409, "请先停止当前读取。");
                if (drivers == null) return Error(503, "驱动组件不可用。");
                var request = Body(body);
                // The second argument is true for this explicit request and false in the detect
                // path below.
                return Reply(new { ok = true, changed = await drivers.Ensure(
                    CloudWorkflowClient.Text(request, "cable"), true) });
            }
            if (path != "/api/start") return Error(404, "地址不存在。");
            if (Busy) return Error(409, "当前操作尚未结束，请先等待或取消。");
            var payload = Body(body); var action = CloudWorkflowClient.Text(payload, "action");
            if (action == "install") return Error(400, "读取组件已经内置，无需安装。");
            // Defaults are filled before validation, so {"action":"probe"} becomes cable auto,
            // 2000000 Hz, acknowledge false and one read, and passes.
            if (!payload.ContainsKey("cable")) payload["cable"] = "auto";
            if (!payload.ContainsKey("frequency")) payload["frequency"] = 2000000;
            if (!payload.ContainsKey("acknowledge")) payload["acknowledge"] = false;
            if (!payload.ContainsKey("readCount")) payload["readCount"] = 1;
            // A value that did not deserialize as an int, such as a string, fails here as well as
            // any number other than 1 or 2.
            if (!(payload["readCount"] is int) || ((int)payload["readCount"] != 1 && (int)payload["readCount"] != 2))
                return Error(400, "读取次数无效。");
            var actions = new List<string> { "detect", "probe", "backup", "diagnose" };
            var cables = new List<string> { "auto", "ch347_jtag", "ft2232", "ft2232_b", "ft232" };
            if (!actions.Contains(action) || !cables.Contains(CloudWorkflowClient.Text(payload, "cable")) ||
                !(payload["frequency"] is int) || ((int)payload["frequency"] != 1000000 && (int)payload["frequency"] != 2000000) ||
                !(payload["acknowledge"] is bool)) return Error(400, "读取参数无效。");
            // Only detect observes ports and prepares drivers; if the observer reports no port,
            // the run is cleared and the reply is success with waitingForPort instead of an error.
            if (drivers != null && action == "detect") {
                var observable = drivers as IReaderPortPresence;
                if (observable != null) {
                    var observation = await observable.Observe(CloudWorkflowClient.Text(payload, "cable"));
                    lastPorts = observation;
                    if (!observation.Present) {
                        active = null; diagnostics.Clear();
                        idle = new Dictionary<string, object> { { "running", false }, { "stage", "等待连接烧录口" }, { "action", "detect" }, { "error", "" }, { "lines", new string[0] }, { "device", null }, { "result", new { status = "waiting_for_port" } }, { "portStatus", observation.PublicStatus() } };
                        return Reply(new { ok = true, waitingForPort = true });
                    }
                }
                var changed = await drivers.Ensure(CloudWorkflowClient.Text(payload, "cable"), false);
                diagnostics = changed;
                diagnostics.AddRange(UsbDriverDiagnostics.Read());
            }
            // Checked again because Stop does not take the gate and may have run during the awaits
            // above.
            if (stopping) return Error(409, "读取器正在关闭，已停止启动读取。");
            var dir = CloudWorkflowClient.Text(payload, "outputDir");
            if (string.IsNullOrWhiteSpace(dir)) dir = output;
            dir = Path.GetFullPath(dir);
            // Only these five keys reach the run; outputDir goes separately as dir and any other
            // key is dropped.
            var allowed = new Dictionary<string, object>();
            foreach (var key in new[] { "action", "cable", "frequency", "acknowledge", "readCount" })
                if (payload.ContainsKey(key)) allowed[key] = payload[key];
            // Each run gets its own random subfolder of cacheRoot, and dir becomes the default
            // output for later requests.
            active = new CloudWorkflowRun(cloud, reader, root, Path.Combine(cacheRoot, Guid.NewGuid().ToString("N")), dir,
                allowed, leaseRoot); output = dir; active.Start(); return Reply(new { ok = true });
        } catch (ArgumentException ex) { return Error(400, ex.Message);
        } catch (Exception ex) { return Error(500, ex.Message); } finally { gate.Release(); }
    }
}

/// <summary>
/// Lets an HttpClient call the API without a network socket; the cancellation token is not passed
/// on to Handle.
/// </summary>
internal sealed class CloudApiTransport : HttpMessageHandler {
    private readonly CloudWorkflowApi api;
    internal CloudApiTransport(CloudWorkflowApi api) { this.api = api; }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        System.Threading.CancellationToken token) {
        string body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
        var reply = await api.Handle(request.RequestUri.AbsolutePath, request.Method.Method, body);
        // The status comes straight from the reply, and the body is always UTF-8 JSON, error
        // replies included.
        var result = new HttpResponseMessage((System.Net.HttpStatusCode)reply.Status);
        result.Content = new StringContent(reply.Json, Encoding.UTF8, "application/json");
        return result;
    }
}

internal static class LicenseCore {
    public static System.Security.Cryptography.RSACryptoServiceProvider Rsa(){
        // Provider type 24 is the RSA provider with AES support, which SHA-256 signatures need;
        // the ephemeral key means nothing is stored in the key container.
        var csp=new CspParameters(24){Flags=CspProviderFlags.CreateEphemeralKey};
        var rsa=new System.Security.Cryptography.RSACryptoServiceProvider(3072,csp);rsa.PersistKeyInCsp=false;return rsa;}
    public static string Normalize(string code){
        // Whitespace and hyphens are removed and letters uppercased, so a grouped lowercase code
        // passes; the result is the 64 hex digits after the XGR1 prefix.
        string hex=Regex.Replace(code??"", @"\s|\-","").ToUpperInvariant();
        if(!Regex.IsMatch(hex,@"\AXGR1[0-9A-F]{64}\z")) throw new Exception("机器码格式不正确，请完整复制客户程序显示的机器码。");
        return hex.Substring(4);}
    /// <summary>
    /// Rebuilds the grouped form: the prefix, then eight groups of eight hex digits joined by
    /// hyphens; input shorter than 64 characters throws.
    /// </summary>
    public static string Display(string hex){
        string result="XGR1";
        for(int i=0;i<64;i+=8) result+="-"+hex.Substring(i,8);
        return result;}
    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' is removed.
    /// </summary>
    private static string Encode(byte[] bytes){return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');}
    /// <summary>
    /// Padding is restored by rounding the length up to a multiple of four: 6 characters become 8
    /// with two '='.
    /// </summary>
    private static byte[] Decode(string text){ if(!Regex.IsMatch(text,@"\A[A-Za-z0-9_-]+\z")) throw new Exception(); text=text.Replace('-','+').Replace('_','/'); return Convert.FromBase64String(text.PadRight((text.Length+3)/4*4,'='));}
    /// <summary>
    /// The exact ASCII text a license must carry; a malformed machine code throws in Normalize,
    /// which Verify turns into false.
    /// </summary>
    public static byte[] Payload(string machine){return Encoding.ASCII.GetBytes("XGT-LICENSE-1\nAPP=VALRAVIK-READER\nMACHINE="+Normalize(machine)+"\nTYPE=PERMANENT\n");}
    public static bool Verify(string license,string machine,string publicXml){
        try{
            if(license==null||license.Length>4096) return false;
            // Whitespace is removed, then the text must split into a prefix, a base64url payload
            // and a base64url signature.
            string[] parts=Regex.Replace(license,@"\s","").Split('.');
            if(parts.Length!=3||parts[0]!="XGRA1") return false;
            byte[] payload=Decode(parts[1]), expected=Payload(machine);
            // XOR results are ORed over every byte, so the loop does not stop at the first
            // difference.
            if(payload.Length!=expected.Length) return false; int difference=0;
            for(int i=0;i<payload.Length;i++) difference |= payload[i]^expected[i];
            if(difference!=0) return false;
            // The signature is checked over the payload bytes with SHA-256; bad key XML or base64
            // throws and ends in the catch, which returns false.
            using(var rsa=Rsa()){rsa.FromXmlString(publicXml);return rsa.VerifyData(payload,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),Decode(parts[2]));}
        }catch{return false;}}
}
