/*
 * Builds a self-contained reader for tests: a temporary root holding the loader executable and a
 * bridge file whose hash Cloud accepts, a CloudWorkflowApi over that root, and an HttpClient that
 * carries page requests through CloudApiTransport to that API. Board writes the idcode and flash
 * files a test board exposes, and Firmware builds the bytes to put in that flash. Call, Idle and
 * Run drive the API as the page would. Tap wraps the same Cloud as a message handler, recording
 * each request's operation and running hooks before and after the request is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>A reader root with the openFPGALoader stand-in, its API joined as the reader window joins it.</summary>
internal sealed class Bench {
    internal const uint Xc7a35t = 0x0362D093;
    private static readonly byte[] BridgeBytes = Encoding.ASCII.GetBytes("spiOverJtag_xc7a35t placeholder");
    /// <summary>
    /// Cloud is told that the xc7a35t bridge has the hash of BridgeBytes, the same bytes the
    /// constructor writes as the bridge file, so the two match. Being static, one Cloud serves
    /// every Bench and Tap.
    /// </summary>
    internal static readonly CloudServicesStub Cloud = new CloudServicesStub(new Dictionary<string, string> { { "xc7a35t", FirmwareImage.Hash(BridgeBytes, BridgeBytes.Length) } });
    /// <summary>
    /// Goes four folders up from the test output folder, then into stubs.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// Field initializers run before the constructor body, so Root is already set when Output and
    /// Cache are built from it.
    /// </summary>
    internal readonly string Root = StartTests.TempFolder();
    internal readonly string Output, Cache;
    internal readonly CloudWorkflowApi Api;
    private readonly HttpClient page;

    internal Bench(HttpMessageHandler cloud = null, IReaderPortDrivers drivers = null) {
        Output = Path.Combine(Root, "out"); Cache = Path.Combine(Root, "cache");
        Directory.CreateDirectory(Path.Combine(Root, "backend", "bin"));
        File.Copy(Path.Combine(Stubs, "openFPGALoader.exe"), Path.Combine(Root, "backend", "bin", "openFPGALoader.exe"));
        Directory.CreateDirectory(Path.Combine(Root, "backend", "share", "openFPGALoader"));
        File.WriteAllBytes(Path.Combine(Root, "backend", "share", "openFPGALoader", "spiOverJtag_xc7a35t.bit.gz"), BridgeBytes);
        // A caller's handler, such as a Tap, replaces Cloud only on the network side of the
        // client. Identity is passed as a method group, not as a value.
        Api = new CloudWorkflowApi(Root, new CloudWorkflowClient(Identity, Cloud.PublicKey, cloud ?? Cloud), null, drivers, Cache);
        // page sends every request through a CloudApiTransport built on Api.
        page = new HttpClient(new CloudApiTransport(Api));
    }

    /// <summary>
    /// Machine is "XGR1" followed by 64 'A' characters, 68 characters in all.
    /// </summary>
    internal static CloudCoreIdentity Identity() { return new CloudCoreIdentity { Machine = "XGR1" + new string('A', 64), Grant = "XGRA1.grant-of-the-tests" }; }

    /// <summary>A 7-series configuration stream: sync, IDCODE, frame data, CRC, DESYNC and eight NOOPs.</summary>
    internal static byte[] Firmware(uint idcode) {
        // Together with the words added below, the list holds 14 + 16 + 4 + 8 = 42 words.
        var words = new List<uint> { 0xFFFFFFFF, 0xFFFFFFFF, 0x000000BB, 0x11220044, 0xFFFFFFFF, 0xFFFFFFFF, 0xAA995566, 0x20000000,
            0x30018001, idcode, 0x30008001, 0x00000007, 0x30004000, 0x50000010 };
        // The frame words are 0x01020304 times 1 through 16, so each of the sixteen differs from
        // the others.
        for (uint i = 1; i <= 16; i++) words.Add(0x01020304 * i);
        words.AddRange(new uint[] { 0x30000001, 0x12345678, 0x30008001, 0x0000000D });
        words.AddRange(Enumerable.Repeat(0x20000000u, 8));
        // Each word is written big-endian as four bytes, so 42 words give 168 bytes, and
        // 0xAA995566 becomes AA 99 55 66.
        return words.SelectMany(w => new[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w }).ToArray();
    }

    /// <summary>Puts a board on the cable: its id code, and a flash holding the firmware, erased after it.</summary>
    internal void Board(byte[] firmware, int flashBytes = 65536, uint idcode = Xc7a35t) {
        Directory.CreateDirectory(Path.Combine(Root, "board"));
        // The id code is stored as "0x" followed by eight lowercase hex digits, so 0x0362D093
        // becomes "0x0362d093".
        File.WriteAllText(Path.Combine(Root, "board", "idcode"), "0x" + idcode.ToString("x8"));
        // The flash starts as all 0xFF and the firmware is copied to offset 0. With the defaults,
        // bytes 168 to 65535 stay 0xFF. Firmware longer than flashBytes makes CopyTo throw.
        byte[] flash = Enumerable.Repeat((byte)0xFF, flashBytes).ToArray();
        firmware.CopyTo(flash, 0);
        File.WriteAllBytes(Path.Combine(Root, "board", "flash.bin"), flash);
    }

    /// <summary>
    /// A null body sends a GET. A string body is posted as is, which lets a test send raw or
    /// oversized JSON. Any other object is serialized first. The reply text is the assert's
    /// message, so a wrong status shows what the API said.
    /// </summary>
    internal async Task<Dictionary<string, object>> Call(string path, object body = null, int status = 200) {
        var response = body == null ? await page.GetAsync("https://reader.local" + path)
            : await page.PostAsync("https://reader.local" + path, new StringContent(body as string ?? CloudWorkflowClient.Json().Serialize(body), Encoding.UTF8, "application/json"));
        string json = await response.Content.ReadAsStringAsync();
        Assert.True(status == (int)response.StatusCode, json);
        return CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(json);
    }

    internal async Task<Dictionary<string, object>> Idle() {
        // Polls up to 1200 times, 50 ms apart, which is about a minute plus request time. Any
        // value of running other than boolean true ends the wait.
        for (int i = 0; i < 1200; i++) {
            var state = await Call("/api/state");
            if (!Equals(state["running"], true)) return state;
            await Task.Delay(50);
        }
        throw new TimeoutException("the run did not end");
    }

    /// <summary>Starts an action as the page does and waits for its end.</summary>
    internal async Task<Dictionary<string, object>> Run(string action, int readCount = 1, int frequency = 2000000) {
        // acknowledge is always true and cable always auto here, and output goes to this bench's
        // own folder.
        await Call("/api/start", new { action, cable = "auto", frequency, readCount, acknowledge = true, outputDir = Output });
        return await Idle();
    }
}

/// <summary>Sits between the reader and the cloud stand-in, as the network would, to watch or alter what passes.</summary>
internal sealed class Tap : DelegatingHandler {
    /// <summary>
    /// Requests can overlap, so each send adds to this list under a lock on it.
    /// </summary>
    internal readonly List<string> Operations = new List<string>();
    internal Func<HttpRequestMessage, string, Task> Before = (request, operation) => Task.FromResult(0);
    internal Func<HttpResponseMessage, string, Task> After = (response, operation) => Task.FromResult(0);
    internal Tap() : base(Bench.Cloud) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        // Any request not sent to the workflow endpoint is recorded as "analyze". Only endpoint
        // requests have their operation read from the JSON body.
        string operation = "analyze";
        if (request.RequestUri.AbsoluteUri == CloudWorkflowClient.Endpoint)
            operation = CloudWorkflowClient.Text(CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(await request.Content.ReadAsStringAsync()), "operation");
        lock (Operations) Operations.Add(operation);
        // Before runs after the operation is recorded but before Cloud sees the request, so it can
        // inspect, change or delay it. After gets the reply before the reader does.
        await Before(request, operation);
        var response = await base.SendAsync(request, token);
        await After(response, operation);
        return response;
    }

    internal static Dictionary<string, object> Body(HttpRequestMessage request) {
        // Blocks on Result to read the request body synchronously.
        return CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(request.Content.ReadAsStringAsync().Result);
    }
}
