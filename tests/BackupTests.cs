/*
 * Drives the backup workflow end to end on a Bench whose cloud traffic passes through a Tap. The
 * tests use the Tap's Before hook to change a request before it is sent and its After hook to
 * change a response before the client reads it, keyed by operation name. One test checks saved BIN
 * files and how repeated saves are numbered. The others check that tampered, replayed or foreign
 * plans and receipts are refused, that a raw file changed before commit is not saved, and that
 * failed analysis or differing reads end with a fixed error while the raw file is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class BackupTests {
    private static Dictionary<string, object> Obj(object value) { return CloudWorkflowClient.Obj(value); }

    [Fact]
    public async Task BackupSavesTheFirmwareWithOneAndWithTwoReads() {
        var bench = new Bench();
        byte[] firmware = Bench.Firmware(Bench.Xc7a35t);
        bench.Board(firmware);
        var state = await bench.Run("backup", 1);
        Assert.Equal("已保存固件 BIN", state["stage"]);
        var saved = Obj(Obj(state["result"])["firmware"]);
        // The first save in an empty output folder gets the plain name; the later saves below show
        // that repeats get _2 and _3 instead of overwriting it.
        Assert.Equal(Path.Combine(bench.Output, "XGT.bin"), saved["filePath"]);
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(bench.Output, "XGT.bin")));
        var progress = Obj(state["progress"]);
        Assert.Equal(100, Convert.ToDouble(progress["overall"]));

        state = await bench.Run("backup", 1);
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(bench.Output, "XGT_2.bin")));
        // With readCount 2, both the result and the progress report pass 2, which is the read that
        // finished the backup.
        state = await bench.Run("backup", 2);
        Assert.Equal(2, Obj(state["result"])["pass"]);
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(bench.Output, "XGT_3.bin")));
        Assert.Equal(2, Obj(state["progress"])["pass"]);
    }

    [Fact]
    public async Task SignedPlansAndReceiptsThatAreTamperedReplayedOrForeignAreRefused() {
        var tap = new Tap();
        var client = new CloudWorkflowClient(Bench.Identity, Bench.Cloud.PublicKey, tap);
        Func<Task<Exception>> start = () => Record.ExceptionAsync(() => client.Request(new Dictionary<string, object> { { "operation", "start" },
            { "workflow", CloudWorkflowClient.Nonce() }, { "config", new Dictionary<string, object> { { "action", "detect" }, { "cable", "auto" },
            { "frequency", 2000000 }, { "readCount", 1 }, { "acknowledge", false } } } }, CancellationToken.None));
        // The untouched start succeeds, so each later failure comes only from the one change its
        // hook makes.
        Assert.Null(await start());
        tap.After = async (response, operation) => {
            string plan = CloudWorkflowClient.Text(CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync()), "plan");
            string[] parts = plan.Split('.');
            // Swaps the payload's first character between A and B. The plan still has three
            // dot-separated parts, but the signed bytes no longer match the signature.
            parts[1] = (parts[1][0] == 'A' ? "B" : "A") + parts[1].Substring(1);
            response.Content = new StringContent(CloudWorkflowClient.Json().Serialize(new { plan = string.Join(".", parts) }));
        };
        Assert.Equal("调度回执签名未通过。", (await start()).Message);
        // The response hook is reset to pass-through so that only the nonce change below is
        // tested.
        tap.After = (response, operation) => Task.FromResult(0);
        // A fresh nonce replaces the client's own after it has been set. The answer is then tied
        // to a nonce the client did not send.
        tap.Before = (request, operation) => { request.Headers.Remove("X-XGR-Nonce"); request.Headers.Add("X-XGR-Nonce", CloudWorkflowClient.Nonce()); return Task.FromResult(0); };
        Assert.Equal("调度回执与本次授权请求不匹配。", (await start()).Message);
        tap.Before = (request, operation) => {
            // The body's workflow id is replaced, so the answer names a different session from the
            // one the client asked for.
            var body = Tap.Body(request); body["workflow"] = CloudWorkflowClient.Nonce();
            request.Content = new StringContent(CloudWorkflowClient.Json().Serialize(body), Encoding.UTF8, "application/json");
            return Task.FromResult(0);
        };
        Assert.Equal("读取会话发生变化。", (await start()).Message);

        // A receipt of the analysis service is bound to its upload's nonce, its workflow and its signature.
        tap = new Tap();
        // Captured from the analyze exchange so that Verify can be called again here, outside the
        // workflow.
        string nonce = null, workflow = null, receipt = null;
        tap.Before = (request, operation) => {
            if (operation == "analyze") { nonce = request.Headers.GetValues("X-XGR-Nonce").First(); workflow = request.Headers.GetValues("X-XGR-Workflow").First(); }
            return Task.FromResult(0);
        };
        tap.After = async (response, operation) => {
            if (operation == "analyze") receipt = CloudWorkflowClient.Text(CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync()), "receipt");
        };
        var bench = new Bench(tap);
        bench.Board(Bench.Firmware(Bench.Xc7a35t));
        Assert.Equal("已保存固件 BIN", (await bench.Run("backup"))["stage"]);
        byte[] flash = File.ReadAllBytes(Path.Combine(bench.Root, "board", "flash.bin"));
        string grant = Bench.Identity().Grant, raw = FirmwareImage.Hash(flash, flash.Length), key = Bench.Cloud.PublicKey;
        // A genuine receipt verifies, and the result has the length of the built firmware rather
        // than the length of the whole flash readout.
        Assert.Equal(Bench.Firmware(Bench.Xc7a35t).Length, CloudFirmwareAnalyzer.Verify(receipt, nonce, grant, raw, flash.Length, Bench.Xc7a35t, key, workflow).Length);
        string[] signed = receipt.Split('.');
        // Puts a changed character at position 0 and moves the old first character to position 1,
        // so "eyJw" becomes "AeJw" and the payload no longer matches its signature.
        string tampered = signed[0] + "." + (signed[1][1] == 'A' ? "B" : "A") + signed[1].Substring(0, 1) + signed[1].Substring(2) + "." + signed[2];
        Assert.Throws<InvalidDataException>(() => CloudFirmwareAnalyzer.Verify(tampered, nonce, grant, raw, flash.Length, Bench.Xc7a35t, key, workflow));
        // A receipt presented with a nonce or a workflow other than the ones it was issued for is
        // refused, just like a tampered one.
        Assert.Throws<InvalidDataException>(() => CloudFirmwareAnalyzer.Verify(receipt, CloudWorkflowClient.Nonce(), grant, raw, flash.Length, Bench.Xc7a35t, key, workflow));
        Assert.Throws<InvalidDataException>(() => CloudFirmwareAnalyzer.Verify(receipt, nonce, grant, raw, flash.Length, Bench.Xc7a35t, key, CloudWorkflowClient.Nonce()));
    }

    [Fact]
    public async Task RawFileChangedAfterUploadIsNotSaved() {
        var tap = new Tap();
        var bench = new Bench(tap);
        tap.Before = (request, operation) => {
            if (operation == "commit") {
                // This is the first pass's cached raw file. Flipping the low bit of its last byte
                // after the upload but before commit changes its digest.
                string raw = Directory.GetFiles(bench.Cache, "pass1.partial.bin", SearchOption.AllDirectories).Single();
                byte[] bytes = File.ReadAllBytes(raw); bytes[bytes.Length - 1] ^= 1; File.WriteAllBytes(raw, bytes);
            }
            return Task.FromResult(0);
        };
        bench.Board(Bench.Firmware(Bench.Xc7a35t));
        var state = await bench.Run("backup");
        Assert.Equal("保存前原件摘要发生变化。", state["error"]);
        // Passes when the output folder is missing or empty, so no BIN was written.
        Assert.False(Directory.Exists(bench.Output) && Directory.EnumerateFiles(bench.Output).Any());
    }

    [Fact]
    public async Task AnalysisErrorPageThatIsNotJsonEndsWithTheFixedMessage() {
        var tap = new Tap();
        tap.After = (response, operation) => {
            // Replaces the analyze answer with an HTML 502 page, which is not JSON.
            if (operation == "analyze") { response.StatusCode = System.Net.HttpStatusCode.BadGateway; response.Content = new StringContent("<html><body>502 Bad Gateway</body></html>", Encoding.UTF8, "text/html"); }
            return Task.FromResult(0);
        };
        var bench = new Bench(tap);
        bench.Board(Bench.Firmware(Bench.Xc7a35t));
        var state = await bench.Run("backup");
        // The error is the fixed text, not the content of the HTML page.
        Assert.Equal("云端校验暂不可用，原始读取文件仍保留。", state["error"]);
        Assert.Equal("未完成，原始读取文件仍保留", state["stage"]);
    }

    [Fact]
    public async Task TwoReadsThatDifferFailAndKeepTheRawFile() {
        var tap = new Tap();
        var bench = new Bench(tap);
        bench.Board(Bench.Firmware(Bench.Xc7a35t));
        // The board's flash changes between the first and the second read.
        tap.Before = (request, operation) => {
            // The first next request whose evidence has a size reports a dump pass. The "changed"
            // marker makes the board swap happen only once, between the first and second reads.
            if (operation == "next" && CloudWorkflowClient.Obj(Tap.Body(request)["evidence"]).ContainsKey("size") && !tap.Operations.Contains("changed")) {
                tap.Operations.Add("changed");
                // The firmware is built from a value that differs in bit 28, so the bytes on the
                // board change before the second read.
                bench.Board(Bench.Firmware(Bench.Xc7a35t ^ 0x10000000));
            }
            return Task.FromResult(0);
        };
        var state = await bench.Run("backup", 2);
        Assert.Equal("两次读取结果不一致，请检查连接后重试。", state["error"]);
        Assert.Equal("未完成，原始读取文件仍保留", state["stage"]);
        // Reads that do not match are flagged as a retryable hardware failure.
        Assert.Equal(true, state["retryableHardware"]);
        // Exactly one first-pass raw file is left in the cache.
        Assert.Single(Directory.GetFiles(bench.Cache, "pass1.partial.bin", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(bench.Output) && Directory.EnumerateFiles(bench.Output).Any());
    }
}
