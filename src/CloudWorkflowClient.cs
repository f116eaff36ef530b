/*
 * Sends workflow requests to a cloud service and accepts a reply only after verifying it. Request
 * wraps RequestOnce in a 30-second overall budget and retries once on HttpRequestException.
 * RequestOnce resolves an identity and posts the JSON body with machine, grant and a new nonce as
 * headers. It then checks the status, an RSA signature over the signed "plan" payload, the
 * required receipt fields, and that the receipt echoes this request's nonce, grant hash, workflow
 * and sequence. Analyzer builds an analyzer whose identities carry a fixed workflow and whose
 * recovery call reuses Request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
internal sealed class CloudWorkflowClient {
    internal const string Endpoint = "https://flashtool.example/reader/core/v2/workflow";
    private readonly Func<CloudCoreIdentity> identity;
    private readonly string key;
    private readonly HttpMessageHandler handler;
    /// <summary>
    /// When set, this takes precedence over the synchronous identity delegate in ResolveIdentity.
    /// </summary>
    private readonly Func<CancellationToken, Task<CloudCoreIdentity>> freshIdentity;
    internal CloudWorkflowClient(Func<CloudCoreIdentity> identity, string key, HttpMessageHandler handler = null,
        Func<CancellationToken, Task<CloudCoreIdentity>> freshIdentity = null) { this.identity = identity; this.key = key; this.handler = handler; this.freshIdentity = freshIdentity; }
    internal static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object>; }
    /// <summary>
    /// Returns "" for a null object or a missing key, so callers compare strings without null
    /// checks.
    /// </summary>
    internal static string Text(Dictionary<string, object> o, string k) { object v; return o != null && o.TryGetValue(k, out v) ? Convert.ToString(v) : ""; }
    internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 24 }; }
    /// <summary>
    /// RequestOnce calls this on each attempt, so a retry never reuses a nonce.
    /// </summary>
    internal static string Nonce() { using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { byte[] value = new byte[32]; random.GetBytes(value); return FirmwareImage.Hex(value); } }
    internal Task<CloudCoreIdentity> ResolveIdentity(CancellationToken token) {
        token.ThrowIfCancellationRequested();
        return freshIdentity != null ? freshIdentity(token) : Task.FromResult(identity());
    }
    internal async Task<Dictionary<string, object>> Request(Dictionary<string, object> body, CancellationToken token) {
        // One 30-second limit covers both attempts and the 200 ms pause between them.
        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token)) { linked.CancelAfter(30000);
            // A cancelled caller token is rethrown as is; a cancellation caused only by the linked
            // limit becomes a TimeoutException.
            try {
                // Attempt 0 failing with HttpRequestException waits 200 ms and tries again, and a
                // failure at attempt 1 is rethrown, so there are at most two sends. Validation
                // failures (IOException) are never retried.
                for (int attempt = 0; ; attempt++) {
                    try { return await RequestOnce(body, linked.Token).ConfigureAwait(false); }
                    catch (HttpRequestException) { if (attempt >= 1) throw; }
                    await Task.Delay(200, linked.Token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { if (token.IsCancellationRequested) throw; throw new TimeoutException("云端调度超时，原始读取文件仍保留。"); }
        }
    }
    private async Task<Dictionary<string, object>> RequestOnce(Dictionary<string, object> body, CancellationToken token) {
        CloudCoreIdentity id = await ResolveIdentity(token).ConfigureAwait(false);
        string nonce = Nonce();
        Stopwatch timer = Stopwatch.StartNew();
        // This ORs TLS 1.2 into the process-wide setting and leaves the other enabled protocols in
        // place.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Without a handler the shared client is used and not disposed, because the using
        // statement receives null. With a handler, a new client is created with disposeHandler
        // false, so disposing it leaves the handler usable.
        HttpClient client = handler == null ? CloudFirmwareAnalyzer.SharedClient : new HttpClient(handler, false) { Timeout = Timeout.InfiniteTimeSpan };
        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
        using (handler == null ? null : client) {
            linked.CancelAfter(30000);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Endpoint)) {
                request.Headers.ExpectContinue = false;
                request.Headers.Add("X-XGR-Machine", id.Machine);
                request.Headers.Add("X-XGR-Grant", id.Grant);
                request.Headers.Add("X-XGR-Nonce", nonce);
                request.Content = new StringContent(Json().Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false)) {
                    // The body is read before the status checks so that a failed response can
                    // still supply an error text.
                    byte[] raw = await CloudNetwork.ReadResponse(response, 32768, linked.Token).ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        throw new IOException("云端读取接口不可用（HTTP 404），请检查服务是否已部署。");
                    Dictionary<string, object> external = null;
                    // The strict UTF-8 decoder throws on invalid bytes. Parse errors are swallowed
                    // only for non-success statuses; on success they propagate.
                    try { external = Json().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(raw)); }
                    catch (Exception) when (!response.IsSuccessStatusCode) { }
                    if (!response.IsSuccessStatusCode) { string error = Text(external, "error");
                        // A server error text is shown only if it is 1 to 300 characters long with
                        // no control characters; otherwise, and for an error body that is not
                        // JSON, a fixed message is used.
                        throw new IOException(error.Length > 0 && error.Length <= 300 && !Regex.IsMatch(error, "[\\x00-\\x1f]") ? error : "云端调度不可用，原始读取文件仍保留。"); }
                    // The plan must be "XGRP2.payload.signature". A missing plan yields "", which
                    // splits into one part and fails the check.
                    string[] parts = Text(external, "plan").Split('.');
                    if (parts.Length != 3 || parts[0] != "XGRP2") throw new IOException("调度回执格式无效。");
                    byte[] payload = CloudFirmwareAnalyzer.Decode(parts[1], 24000);
                    byte[] signature = CloudFirmwareAnalyzer.Decode(parts[2], 2048);
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
                        // The key must be at least 3072 bits, and the signature is checked as
                        // SHA-256 over the decoded payload bytes before the payload is parsed.
                        if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("调度回执签名未通过。"); }
                    Dictionary<string, object> receipt = Json().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
                    // "done" must be a bool, "sequence" an integer, and "stage" and "error"
                    // strings. "command", "device" and "result" need only be present.
                    if (receipt == null || !receipt.ContainsKey("done") || !(receipt["done"] is bool) ||
                        !receipt.ContainsKey("sequence") || !CloudFirmwareAnalyzer.Integer(receipt["sequence"]) ||
                        !receipt.ContainsKey("command") || !receipt.ContainsKey("device") || !receipt.ContainsKey("result") ||
                        !receipt.ContainsKey("stage") || !(receipt["stage"] is string) || !receipt.ContainsKey("error") || !(receipt["error"] is string)) throw new IOException("调度回执字段无效。");
                    string grant;
                    // The receipt must carry the hex SHA-256 of the ASCII grant, which binds it to
                    // the grant that was sent.
                    using (SHA256 hash = SHA256.Create()) grant = FirmwareImage.Hex(hash.ComputeHash(Encoding.ASCII.GetBytes(id.Grant)));
                    // The timer started before identity resolution, so the 30 seconds include the
                    // whole round trip.
                    if (timer.ElapsedMilliseconds > 30000 || Text(receipt, "protocol") != "2" || Text(receipt, "nonce") != nonce ||
                        Text(receipt, "grantSha256") != grant) throw new IOException("调度回执与本次授权请求不匹配。");
                    string operation = Text(body, "operation");
                    // A "start" reply must return a workflow id of exactly 64 lowercase hex
                    // characters.
                    if (operation == "start" && !Regex.IsMatch(Text(receipt, "workflow"), "\\A[0-9a-f]{64}\\z")) throw new IOException("读取会话无效。");
                    if (body.ContainsKey("workflow") && Text(receipt, "workflow") != Text(body, "workflow")) throw new IOException("读取会话发生变化。");
                    // For example, a body sequence of 4 with operation "next" requires a receipt
                    // sequence of 5; any other operation requires 4.
                    if (body.ContainsKey("sequence") && Convert.ToInt32(receipt["sequence"]) != Convert.ToInt32(body["sequence"]) + (operation == "next" ? 1 : 0)) throw new IOException("调度步骤不一致。");
                    // This final check keeps a cancelled call from returning a receipt it has
                    // already verified.
                    token.ThrowIfCancellationRequested();
                    return receipt;
                }
            }
        }
    }
    /// <summary>
    /// Both identity sources are wrapped so that every identity is stamped with this workflow. A
    /// null freshIdentity stays null.
    /// </summary>
    internal ICloudFirmwareAnalyzer Analyzer(string workflow) {
        return new CloudFirmwareAnalyzer(
            () => { CloudCoreIdentity id = identity(); return new CloudCoreIdentity { Machine = id.Machine, Grant = id.Grant, Workflow = workflow }; },
            key, handler, freshIdentity == null ? (Func<CancellationToken, Task<CloudCoreIdentity>>)null : async token => {
                CloudCoreIdentity id = await freshIdentity(token).ConfigureAwait(false);
                return new CloudCoreIdentity { Machine = id.Machine, Grant = id.Grant, Workflow = workflow };
            },
            async token => {
                Dictionary<string, object> receipt = await Request(new Dictionary<string, object> { { "operation", "analysis-result" }, { "workflow", workflow } }, token).ConfigureAwait(false);
                // Missing receipt or nonce fields become "". Pending is set only when the value is
                // the boolean true, not a string or a number.
                return new CloudAnalysisRecovery { Receipt = Text(receipt, "analysisReceipt"), Nonce = Text(receipt, "analysisNonce"), Pending = receipt.ContainsKey("analysisPending") && Equals(receipt["analysisPending"], true) };
            });
    }
}
