/*
 * Runs whole reader jobs end to end. Each test builds its own Bench, usually puts a board with
 * generated firmware on the cable, drives the API over HTTP and checks the stage, device, error
 * and folder effects that follow. The static constructor puts the stubs folder first on PATH and
 * points EXPLORER_LOG at a log file, and AssertOpened polls that log to confirm a folder was
 * opened. Tests that watch cloud traffic pass a Tap to the Bench and read its recorded operations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class JobTests {
    /// <summary>
    /// Static field initializers run before the static constructor body, so this path is computed
    /// before EXPLORER_LOG is set to it. Every test in the class shares this one log.
    /// </summary>
    private static readonly string Opened = Path.Combine(StartTests.TempFolder(), "explorer.log");

    static JobTests() {
        // Windows Explorer's stand-in is found on PATH, as explorer.exe is on Windows.
        Environment.SetEnvironmentVariable("PATH", Bench.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EXPLORER_LOG", Opened);
    }

    private static void AssertOpened(string folder) {
        // Polls up to 100 times, 50 ms apart (about five seconds), for a log line equal to the
        // folder. If the line never appears, the final assert fails and shows the log's lines.
        for (int i = 0; i < 100 && !(File.Exists(Opened) && File.ReadAllLines(Opened).Contains(folder)); i++) Thread.Sleep(50);
        Assert.Contains(folder, File.ReadAllLines(Opened));
    }

    [Fact]
    public async Task DetectReportsTheBoardsDevice() {
        var bench = new Bench();
        bench.Board(Bench.Firmware(Bench.Xc7a35t));
        var state = await bench.Run("detect");
        Assert.Equal("检测完成", state["stage"]);
        // The idcode is lowercase with eight digits, as Board wrote it.
        Assert.Equal("0x0362d093", CloudWorkflowClient.Obj(state["device"])["idcode"]);
    }

    [Fact]
    public async Task ProbeFindsTheFlash() {
        var bench = new Bench();
        // Uses a 131072-byte flash, twice the default, so the reported size is checked against a
        // non-default value.
        bench.Board(Bench.Firmware(Bench.Xc7a35t), 131072);
        var state = await bench.Run("probe");
        Assert.Equal("Flash 探测完成", state["stage"]);
        Assert.Equal(131072, CloudWorkflowClient.Obj(state["device"])["flashBytes"]);
    }

    [Fact]
    public async Task DiagnoseRunsTheToolsHelpVersionAndScan() {
        var bench = new Bench();
        bench.Board(Bench.Firmware(Bench.Xc7a35t));
        var state = await bench.Run("diagnose");
        Assert.Equal("诊断完成", state["stage"]);
        // lines holds a collection, and joining it with newlines lets each Contains below search
        // every line at once.
        var lines = string.Join("\n", ((System.Collections.IEnumerable)state["lines"]).Cast<object>());
        Assert.Contains("Usage: openFPGALoader", lines);
        Assert.Contains("openFPGALoader v0.13.1", lines);
        Assert.Contains("idcode 0x0362d093", lines);
    }

    [Fact]
    public async Task InfoAndStateWhileIdle() {
        var bench = new Bench();
        var info = await bench.Call("/api/info");
        // This is the executable the Bench constructor copied into backend/bin.
        Assert.Equal(Path.Combine(bench.Root, "backend/bin/openFPGALoader.exe"), info["driver"]);
        var state = await bench.Call("/api/state");
        Assert.Equal(false, state["running"]);
        Assert.Equal("等待连接烧录口", state["stage"]);
        Assert.Equal("0.4.29", state["readerVersion"]);
    }

    [Fact]
    public async Task CancelDuringADumpLeavesNoFirmwareAndReleasesTheSession() {
        var tap = new Tap();
        var bench = new Bench(tap);
        bench.Board(Bench.Firmware(Bench.Xc7a35t), 1048576);
        await bench.Call("/api/start", new { action = "backup", frequency = 1000000, readCount = 1, acknowledge = true, outputDir = bench.Output });
        Dictionary<string, object> state = null;
        // Polls up to 400 times, 25 ms apart, until the state carries a progress percent above
        // zero, so the cancel below arrives mid-read.
        for (int i = 0; i < 400 && (state == null || !state.ContainsKey("progress") || Convert.ToDouble(CloudWorkflowClient.Obj(state["progress"])["percent"]) <= 0); i++) {
            await Task.Delay(25);
            state = await bench.Call("/api/state");
        }
        // The tool's read progress reaches the state while it runs, and a second start is refused.
        Assert.True(Equals(state["running"], true), CloudWorkflowClient.Json().Serialize(state));
        Assert.Equal("backup", state["action"]);
        Assert.InRange(Convert.ToDouble(CloudWorkflowClient.Obj(state["progress"])["percent"]), 10, 90);
        // A second start while the backup runs is answered with 409.
        await bench.Call("/api/start", new { action = "detect" }, 409);
        await bench.Call("/api/cancel", new { });
        state = await bench.Idle();
        Assert.Equal("已取消", state["stage"]);
        Assert.Equal("已取消读取，未生成固件文件。", state["error"]);
        // Passes when the output folder is missing or holds no files.
        Assert.False(Directory.Exists(bench.Output) && Directory.EnumerateFiles(bench.Output).Any());
        // The cloud side received a cancel operation.
        Assert.Contains("cancel", tap.Operations);
        // An empty leases folder shows the session lease was released.
        Assert.Empty(Directory.GetFiles(Path.Combine(bench.Cache, "leases")));
    }

    [Fact]
    public async Task OpenTheOutputFolder() {
        var bench = new Bench();
        // The folder name contains a space, and it must appear unchanged in the reply and the log.
        string folder = Path.Combine(bench.Root, "chosen folder");
        var reply = await bench.Call("/api/open-output", new { outputDir = folder });
        Assert.Equal(folder, reply["directory"]);
        AssertOpened(folder);
        // The chosen folder becomes the output root that info reports afterwards.
        Assert.Equal(folder, (await bench.Call("/api/info"))["outputRoot"]);
    }

    [Fact]
    public async Task OpenTheDiagnosticsFolderOfAFailedRun() {
        var bench = new Bench();
        // No run has failed yet, so the route answers 404.
        await bench.Call("/api/open-diagnostics", new { }, 404);
        // No board answers on the cable.
        var state = await bench.Run("backup");
        // Board was never called, so the scan step fails.
        Assert.Equal("本机读取步骤失败（scan），请检查烧录口连接后重试。", state["error"]);
        var reply = await bench.Call("/api/open-diagnostics", new { });
        string folder = (string)reply["directory"];
        // The failed run left a diagnostic.json in the folder the route returns.
        Assert.True(File.Exists(Path.Combine(folder, "diagnostic.json")));
        AssertOpened(folder);
    }

    [Fact]
    public async Task StartParametersAreChecked() {
        var bench = new Bench();
        // A valid detect request; each case below copies it and changes one field.
        var good = new Dictionary<string, object> { { "action", "detect" }, { "cable", "auto" }, { "frequency", 2000000 }, { "readCount", 1 }, { "acknowledge", false } };
        // The cases are an unknown action, an unknown cable, an unaccepted frequency, and
        // acknowledge sent as the string "true" instead of a boolean.
        foreach (var wrong in new[] { new KeyValuePair<string, object>("action", "erase"), new KeyValuePair<string, object>("cable", "usb"),
            new KeyValuePair<string, object>("frequency", 3000000), new KeyValuePair<string, object>("acknowledge", "true") }) {
            // The indexer in the initializer overwrites one key on the copy and leaves good
            // unchanged.
            var body = new Dictionary<string, object>(good) { [wrong.Key] = wrong.Value };
            Assert.Equal("读取参数无效。", (await bench.Call("/api/start", body, 400))["error"]);
        }
        // A count of 3, the string "1" and the fraction 1.5 are each rejected, so the type matters
        // as well as the value.
        foreach (object count in new object[] { 3, "1", 1.5 })
            Assert.Equal("读取次数无效。", (await bench.Call("/api/start", new Dictionary<string, object>(good) { ["readCount"] = count }, 400))["error"]);
        // A raw body whose action is 16400 characters long is rejected as too long.
        Assert.Equal("请求内容过长。", (await bench.Call("/api/start", "{\"action\":\"" + new string('x', 16400) + "\"}", 400))["error"]);
        Assert.Equal("地址不存在。", (await bench.Call("/api/nothing", null, 404))["error"]);
        // This bench was built without drivers, so the driver route answers 503.
        Assert.Equal("驱动组件不可用。", (await bench.Call("/api/driver", new { cable = "auto" }, 503))["error"]);
    }

    [Fact]
    public async Task StaleSessionLeasesAreReleasedAtTheNextStart() {
        var tap = new Tap();
        var bench = new Bench(tap);
        // Lease files are named by the first 24 characters of the workflow nonce.
        string stale = CloudWorkflowClient.Nonce(), leases = Path.Combine(bench.Cache, "leases");
        Directory.CreateDirectory(leases);
        string file = Path.Combine(leases, stale.Substring(0, 24) + ".json");
        // The lease carries this bench's machine and the hash of its grant. It is marked not
        // closed, with pid int.MaxValue and started 0.
        File.WriteAllText(file, CloudWorkflowClient.Json().Serialize(new Dictionary<string, object> { { "workflow", stale }, { "machine", Bench.Identity().Machine },
            { "grantSha256", FirmwareImage.Hash(System.Text.Encoding.ASCII.GetBytes(Bench.Identity().Grant), Bench.Identity().Grant.Length) },
            { "pid", int.MaxValue }, { "started", 0L }, { "closed", false } }));
        bench.Board(Bench.Firmware(Bench.Xc7a35t));
        Assert.Equal("检测完成", (await bench.Run("detect"))["stage"]);
        // Before the new session starts, the stale workflow is cancelled with the cloud, and its
        // lease file is then removed.
        Assert.Equal(new[] { "cancel", "start" }, tap.Operations.Take(2));
        Assert.False(File.Exists(file));
    }
}
