// Stand-in for the reader's two cloud services, which cannot be reached from this machine:
// the workflow service (CloudWorkflowClient.Endpoint), which commands this machine step by step,
// and the analysis service (CloudFirmwareAnalyzer.Endpoint), which finds the firmware in the
// uploaded readout. One HttpMessageHandler answers both and signs with an RSA-3072 key it makes in
// memory; PublicKey is what the reader is given to check them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal sealed class CloudServicesStub : HttpMessageHandler {
    private static readonly Dictionary<uint, string> Parts = new Dictionary<uint, string> {
        { 0x0362D093, "xc7a35t" }, { 0x03632093, "xc7a75t" }, { 0x03631093, "xc7a100t" } };
    private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false };
    private readonly Dictionary<string, string> bridges;
    private readonly Dictionary<string, Flow> flows = new Dictionary<string, Flow>();

    private sealed class Flow {
        internal string Action, Cable, Part, FirstRead, Receipt, ReceiptNonce, Stage = "云端已接收", Error = "";
        internal int Frequency, Reads, Bytes, Sequence, Step;
        internal bool Done, Failed;
        internal string[] Steps;
        internal Dictionary<string, object> Command, Device, Result, Firmware;
    }

    /// <param name="bridges">The SHA-256 of each bridge bitstream the service approves, by part.</param>
    internal CloudServicesStub(Dictionary<string, string> bridges) { this.bridges = bridges; PublicKey = key.ToXmlString(false); }
    // Read once here: the key pair is made on its first use, which must not race with signing.
    internal readonly string PublicKey;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        byte[] body = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        lock (flows) {
            try {
                return request.RequestUri.AbsoluteUri == CloudFirmwareAnalyzer.Endpoint ? Analyze(request, body) : Workflow(request, body);
            } catch (InvalidDataException error) {
                return Answer(HttpStatusCode.BadRequest, new { error = error.Message });
            }
        }
    }

    private static string Header(HttpRequestMessage request, string name) {
        IEnumerable<string> values;
        return request.Headers.TryGetValues(name, out values) ? values.First() : "";
    }
    private static string Digest(string text) { byte[] bytes = Encoding.ASCII.GetBytes(text); return FirmwareImage.Hash(bytes, bytes.Length); }
    private static string Encode(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    private string Signed(string tag, object payload) {
        byte[] bytes = Encoding.UTF8.GetBytes(CloudWorkflowClient.Json().Serialize(payload));
        return tag + "." + Encode(bytes) + "." + Encode(key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
    }
    private static HttpResponseMessage Answer(HttpStatusCode status, object value) {
        return new HttpResponseMessage(status) { Content = new StringContent(CloudWorkflowClient.Json().Serialize(value), Encoding.UTF8, "application/json") };
    }

    private HttpResponseMessage Workflow(HttpRequestMessage request, byte[] body) {
        var json = CloudWorkflowClient.Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
        string operation = CloudWorkflowClient.Text(json, "operation"), id = CloudWorkflowClient.Text(json, "workflow");
        Flow flow;
        if (operation == "start") {
            var config = CloudWorkflowClient.Obj(json["config"]);
            if (flows.ContainsKey(id) || !Regex.IsMatch(id, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("读取会话无效。");
            string action = CloudWorkflowClient.Text(config, "action");
            if (action == "backup" && !Equals(config["acknowledge"], true)) throw new InvalidDataException("请先确认目标板已上电并保持连接。");
            string cable = CloudWorkflowClient.Text(config, "cable");
            flow = flows[id] = new Flow {
                Action = action, Cable = cable == "auto" ? "ch347_jtag" : cable,
                Frequency = Convert.ToInt32(config["frequency"]), Reads = Convert.ToInt32(config["readCount"]),
                Steps = action == "diagnose" ? new[] { "help", "version", "scan" } : action == "detect" ? new[] { "version", "scan" }
                    : action == "probe" ? new[] { "version", "scan", "probe" } : new[] { "version", "scan", "probe", "dump" }
            };
            Advance(flow);
        } else if (!flows.TryGetValue(id, out flow)) {
            // A session this service no longer holds, such as one left behind by a closed reader, ends at once.
            if (operation != "cancel") throw new InvalidDataException("读取会话不存在。");
            flow = new Flow { Done = true, Stage = "已取消" };
        } else if (operation == "next") {
            if (flow.Done || flow.Command == null || Convert.ToInt32(json["sequence"]) != flow.Sequence) throw new InvalidDataException("调度步骤不一致。");
            flow.Sequence++;
            Follow(flow, CloudWorkflowClient.Obj(json["evidence"]));
        } else if (operation == "commit") {
            if (flow.Done || flow.Receipt == null || CloudWorkflowClient.Text(json, "receipt") != flow.Receipt) throw new InvalidDataException("提取回执无效。");
            flow.Done = true; flow.Stage = "云端已确认保存";
            flow.Result = new Dictionary<string, object> { { "status", "firmware_ready" }, { "firmware", flow.Firmware } };
        } else if (operation == "cancel") {
            if (!flow.Done) { flow.Done = true; flow.Command = null; flow.Stage = "已取消"; }
        } else if (operation != "analysis-result") throw new InvalidDataException("未知操作。");
        var plan = new Dictionary<string, object> {
            { "protocol", 2 }, { "nonce", Header(request, "X-XGR-Nonce") },
            { "grantSha256", Digest(Header(request, "X-XGR-Grant")) },
            { "workflow", id }, { "sequence", flow.Sequence }, { "done", flow.Done }, { "command", flow.Command },
            { "device", flow.Device }, { "result", flow.Result }, { "stage", flow.Stage }, { "error", flow.Error } };
        if (flow.Failed) plan["retryableHardware"] = true;
        if (operation == "analysis-result") {
            plan["analysisReceipt"] = flow.Receipt ?? ""; plan["analysisNonce"] = flow.ReceiptNonce ?? ""; plan["analysisPending"] = false;
        }
        return Answer(HttpStatusCode.OK, new { plan = Signed("XGRP2", plan) });
    }

    /// <summary>Sends the next step of the action, or ends the plan when none is left.</summary>
    private void Advance(Flow flow) {
        if (flow.Step >= flow.Steps.Length) {
            flow.Command = null;
            if (flow.Action == "backup") {
                flow.Stage = "读取完成，等待上传原件";
                flow.Result = new Dictionary<string, object> { { "status", flow.Reads == 1 ? "read_complete" : "two_reads_match" },
                    { "verificationReads", flow.Reads }, { "firstRead", new Dictionary<string, object> { { "sha256", flow.FirstRead } } } };
            } else {
                flow.Done = true; flow.Stage = flow.Action == "diagnose" ? "诊断完成" : flow.Action == "probe" ? "Flash 探测完成" : "检测完成";
                flow.Result = new Dictionary<string, object> { { "status", flow.Action + "_complete" } };
            }
            return;
        }
        string kind = flow.Steps[flow.Step];
        var command = new Dictionary<string, object> { { "kind", kind } };
        if (kind == "version" && bridges.Count > 0)
            command["bridges"] = bridges.ToDictionary(b => b.Key, b => (object)new Dictionary<string, object> { { "sha256", b.Value } });
        if (kind == "scan" || kind == "probe" || kind == "dump") { command["cable"] = flow.Cable; command["frequency"] = flow.Frequency; }
        if (kind == "probe" || kind == "dump") { command["part"] = flow.Part; command["bridgeSha256"] = bridges[flow.Part]; }
        if (kind == "dump") { command["bytes"] = flow.Bytes; command["passNumber"] = (flow.Command != null && CloudWorkflowClient.Text(flow.Command, "kind") == "dump" ? Convert.ToInt32(flow.Command["passNumber"]) : 0) + 1; }
        flow.Command = command;
        flow.Stage = kind == "dump" ? "正在读取 Flash（第 " + command["passNumber"] + " 次）" : kind == "scan" ? "正在检测芯片" : kind == "probe" ? "正在探测 Flash" : "正在核对读取组件";
    }

    private static void Fail(Flow flow, string error) {
        flow.Done = true; flow.Failed = true; flow.Command = null; flow.Error = error; flow.Stage = "读取未完成";
    }

    /// <summary>Reads the evidence of the step just run and decides the next one.</summary>
    private void Follow(Flow flow, Dictionary<string, object> evidence) {
        string kind = CloudWorkflowClient.Text(flow.Command, "kind"), text = CloudWorkflowClient.Text(evidence, "text");
        if (!Equals(evidence["success"], true)) { Fail(flow, "本机读取步骤失败（" + kind + "），请检查烧录口连接后重试。"); return; }
        if (kind == "scan") {
            Match idcode = Regex.Match(text, "idcode\\s+0x([0-9a-fA-F]{1,8})");
            uint value = idcode.Success ? Convert.ToUInt32(idcode.Groups[1].Value, 16) : 0;
            string part;
            if (!Parts.TryGetValue(value & 0x0fffffffu, out part)) { Fail(flow, "未检测到支持的 FPGA 芯片。"); return; }
            flow.Part = part;
            flow.Device = new Dictionary<string, object> { { "idcode", "0x" + value.ToString("x8") }, { "part", part } };
            if (flow.Action != "diagnose" && flow.Action != "detect" && !bridges.ContainsKey(part)) { Fail(flow, "没有该芯片的桥接文件。"); return; }
        } else if (kind == "probe") {
            Match capacity = Regex.Match(text, "memory capacity\\s*:\\s*([0-9a-fA-F]{2})");
            int exponent = capacity.Success ? Convert.ToInt32(capacity.Groups[1].Value, 16) : 0;
            if (exponent < 10 || exponent > 26) { Fail(flow, "未识别到 SPI Flash。"); return; }
            flow.Bytes = 1 << exponent;
            flow.Device["flashBytes"] = flow.Bytes;
        } else if (kind == "dump") {
            int pass = Convert.ToInt32(flow.Command["passNumber"]);
            string sha = CloudWorkflowClient.Text(evidence, "sha256");
            if (Convert.ToInt32(evidence["size"]) != flow.Bytes) { Fail(flow, "读取长度不完整。"); return; }
            if (Equals(evidence["uniform"], true)) { Fail(flow, "读取结果为空白，Flash 可能未连接。"); return; }
            if (pass == 1) flow.FirstRead = sha;
            else if (sha != flow.FirstRead) { Fail(flow, "两次读取结果不一致，请检查连接后重试。"); return; }
            if (pass < flow.Reads) { Advance(flow); return; }
        }
        flow.Step++;
        Advance(flow);
    }

    private HttpResponseMessage Analyze(HttpRequestMessage request, byte[] body) {
        string workflow = Header(request, "X-XGR-Workflow");
        Flow flow;
        if (!flows.TryGetValue(workflow, out flow) || flow.Done || flow.FirstRead == null || flow.Command != null) throw new InvalidDataException("读取会话尚未完成读取。");
        byte[] raw;
        using (var input = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
        using (var copy = new MemoryStream()) { input.CopyTo(copy); raw = copy.ToArray(); }
        string rawSha = FirmwareImage.Hash(raw, raw.Length);
        if (raw.Length.ToString() != Header(request, "X-XGR-Length") || rawSha != Header(request, "X-XGR-SHA256") || rawSha != flow.FirstRead)
            throw new InvalidDataException("原件与云端确认的读取结果不一致。");
        uint expected = Convert.ToUInt32(Header(request, "X-XGR-Idcode"), 16);
        var found = Bitstream.Find(raw);
        if ((found.Idcode & 0x0fffffffu) != (expected & 0x0fffffffu)) throw new InvalidDataException("固件属于另一型号的芯片。");
        string firmwareSha = FirmwareImage.Hash(raw, found.Length);
        long issued = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        string grant = Header(request, "X-XGR-Grant"), nonce = Header(request, "X-XGR-Nonce");
        flow.Receipt = Signed("XGRC1", new Dictionary<string, object> {
            { "protocol", 1 }, { "issued", issued }, { "expires", issued + 120 }, { "rawLength", raw.Length }, { "expectedId", expected },
            { "firmwareLength", found.Length }, { "syncOffset", found.Sync }, { "bitHeaderLength", found.BitHeader }, { "tailNoops", found.TailNoops },
            { "idcode", found.Idcode }, { "hasCrcWrite", found.CrcWrite }, { "workflow", workflow }, { "nonce", nonce }, { "rawSha256", rawSha },
            { "grantSha256", Digest(grant) }, { "firmwareSha256", firmwareSha } });
        flow.ReceiptNonce = nonce;
        flow.Firmware = new Dictionary<string, object> { { "firmwareLength", found.Length }, { "firmwareSha256", firmwareSha } };
        return Answer(HttpStatusCode.OK, new { receipt = flow.Receipt });
    }

    /// <summary>Finds a Xilinx 7-series configuration stream (UG470) at the start of a flash readout.</summary>
    private sealed class Bitstream {
        internal int Sync, BitHeader, Length, TailNoops;
        internal uint Idcode;
        internal bool CrcWrite;
        private static uint Word(byte[] raw, int at) { return (uint)(raw[at] << 24 | raw[at + 1] << 16 | raw[at + 2] << 8 | raw[at + 3]); }

        internal static Bitstream Find(byte[] raw) {
            var found = new Bitstream { BitHeader = BitHeaderLength(raw), Sync = -1 };
            for (int at = found.BitHeader; at + 4 <= raw.Length && found.Sync < 0; at++) if (Word(raw, at) == 0xAA995566) found.Sync = at;
            if (found.Sync < 0) throw new InvalidDataException("原件中没有找到 FPGA 固件。");
            bool idcode = false, desync = false;
            int register = -1, opcode = 0, next = found.Sync + 4;
            while (!desync && next + 4 <= raw.Length) {
                uint header = Word(raw, next); next += 4;
                long count;
                if (header >> 29 == 1) { opcode = (int)(header >> 27) & 3; register = (int)(header >> 13) & 0x3FFF; count = header & 0x7FF; }
                else if (header >> 29 == 2) count = header & 0x7FFFFFF;
                else throw new InvalidDataException("固件数据包无效。");
                if (next + count * 4 > raw.Length) throw new InvalidDataException("固件在原件末尾被截断。");
                if (opcode == 2 && count > 0) {
                    if (register == 0x0C) { found.Idcode = Word(raw, next); idcode = true; }
                    if (register == 0x00) found.CrcWrite = true;
                    if (register == 0x04 && Word(raw, next) == 0x0000000D) desync = true;
                }
                next += (int)count * 4;
            }
            while (next + 4 <= raw.Length && Word(raw, next) == 0x20000000) { found.TailNoops++; next += 4; }
            if (!idcode || !desync || found.TailNoops == 0) throw new InvalidDataException("原件中没有完整的 FPGA 固件。");
            found.Length = next;
            return found;
        }

        /// <summary>The length of a .bit file's header (fields a to d, then e and the stream length), or 0.</summary>
        private static int BitHeaderLength(byte[] raw) {
            byte[] magic = { 0x00, 0x09, 0x0F, 0xF0, 0x0F, 0xF0, 0x0F, 0xF0, 0x0F, 0xF0, 0x00, 0x00, 0x01 };
            if (raw.Length < magic.Length || !raw.Take(magic.Length).SequenceEqual(magic)) return 0;
            for (int at = magic.Length; at + 2 < raw.Length; at += 2 + (raw[at] << 8 | raw[at + 1]))
                if (raw[at++] == (byte)'e') return at + 4;
            throw new InvalidDataException(".bit 文件头无效。");
        }
    }
}
