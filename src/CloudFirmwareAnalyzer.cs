/*
 * Compresses a raw firmware read file with gzip, uploads it to a cloud analysis service and turns
 * the signed receipt that comes back into a FirmwareImage. AnalyzeFile writes the compressed copy
 * to a temporary file beside the source and calls SendPacked. SendPacked posts that file with
 * identity headers and a fresh nonce, then hands the returned receipt to Verify. Verify checks an
 * RSA SHA-256 signature and binds the receipt's JSON fields to this read before building the
 * image. After a network error, an optional recovery callback is polled for a receipt the server
 * may already hold, and a finally block removes the temporary file once it has been created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class CloudFirmwareAnalyzer : ICloudFirmwareAnalyzer {
    internal const string Endpoint = "https://firmware-cloud.example/reader/core/v1/analyze";
    /// <summary>
    /// Built once with no redirects, no cookies and an infinite timeout, so time limits come only
    /// from the linked cancellation sources in AnalyzeFile and SendPacked.
    /// </summary>
    internal static readonly HttpClient SharedClient = CreateSharedClient();
    /// <summary>
    /// Called synchronously for the caller identity, but only when freshIdentity is null.
    /// </summary>
    private readonly Func<CloudCoreIdentity> identity;
    private readonly Func<CancellationToken, Task<CloudCoreIdentity>>
        freshIdentity;
    /// <summary>
    /// Polled after a failed upload to ask whether the server already holds a receipt or is still
    /// processing the file.
    /// </summary>
    private readonly Func<CancellationToken, Task<CloudAnalysisRecovery>>
        recover;
    /// <summary>
    /// An RSA public key in XML form that Verify uses; a key under 3072 bits makes every receipt
    /// fail.
    /// </summary>
    private readonly string publicKey;
    /// <summary>
    /// When set, SendPacked builds a per-request HttpClient over this handler and disposes the
    /// client but not the handler.
    /// </summary>
    private readonly HttpMessageHandler testHandler;
    /// <summary>
    /// Accepts only values boxed as int or long, so strings, booleans and fractional numbers in
    /// numeric receipt fields are rejected.
    /// </summary>
    internal static bool Integer(object value) {
        return value is int || value is long;
    }
    internal CloudFirmwareAnalyzer(Func<CloudCoreIdentity> identity,
                                   string publicKey,
                                   HttpMessageHandler testHandler = null,
                                   Func<CancellationToken, Task<CloudCoreIdentity>>
                                       freshIdentity = null,
                                   Func<CancellationToken, Task<CloudAnalysisRecovery>>
                                       recover = null) {
        this.identity = identity;
        this.publicKey = publicKey;
        this.testHandler = testHandler;
        this.freshIdentity = freshIdentity;
        this.recover = recover;
    }
    /// <summary>
    /// Decodes unpadded base64url after rejecting null input, input longer than max, and any
    /// character outside the alphabet. A 6-character value pads to (6+3)/4*4 = 8 characters with
    /// two '='. A length of 1 mod 4 cannot be valid base64, so Convert.FromBase64String throws
    /// FormatException.
    /// </summary>
    internal static byte[] Decode(string value, int max) {
        if (value == null || value.Length > max ||
            !Regex.IsMatch(value, "\\A[A-Za-z0-9_-]+\\z")) {
            throw new InvalidDataException("云端回执格式无效。");
        }
        value = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(
            value.PadRight(((value.Length + 3) / 4) * 4, '='));
    }
    /// <summary>
    /// A receipt is three dot-separated parts: a fixed prefix, the base64url JSON payload and the
    /// base64url signature over the raw payload bytes.
    /// </summary>
    internal static FirmwareImage Verify(string receipt, string nonce,
                                         string grant, string hash,
                                         long rawLength, uint id,
                                         string key, string workflow = null) {
        if (receipt == null || receipt.Length > 16384) {
            throw new InvalidDataException("云端回执无效。");
        }
        string[] parts = receipt.Split('.');
        if (parts.Length != 3 || parts[0] != "XGRC1") {
            throw new InvalidDataException("云端回执无效。");
        }
        // The payload and signature get separate character caps, both inside the 16384-character
        // limit on the whole receipt.
        byte[] payload = Decode(parts[1], 12000);
        byte[] signature = Decode(parts[2], 2048);
        // PersistKeyInCsp is false so the imported key is not kept in a key container, and the
        // finally block disposes the provider even when verification throws.
        var rsa = new RSACryptoServiceProvider();
        try {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key);
            if (rsa.KeySize < 3072 ||
                !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
                throw new InvalidDataException("云端回执签名未通过。");
            }
        } finally {
            rsa.Dispose();
        }
        // The strict UTF8Encoding throws on malformed bytes instead of substituting characters,
        // and the serializer limits cap size and nesting.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16384,
                                                    RecursionLimit = 8 };
        Dictionary<string, object> data = serializer.Deserialize
            <Dictionary<string, object>>(
            new UTF8Encoding(false, true).GetString(payload));
        if (data == null) {
            throw new InvalidDataException("云端回执字段无效。");
        }
        // All ten numeric fields must be present as integers before any Convert call below, so
        // those conversions never see missing or non-numeric values.
        foreach (string name in new[] { "protocol", "issued", "expires",
                "rawLength", "expectedId", "firmwareLength",
                "syncOffset", "bitHeaderLength", "tailNoops", "idcode" }) {
            if (!data.ContainsKey(name) || !Integer(data[name])) {
                throw new InvalidDataException("云端回执数值字段无效。");
            }
        }
        if (!data.ContainsKey("hasCrcWrite") ||
            !(data["hasCrcWrite"] is bool)) {
            throw new InvalidDataException("云端回执字段无效。");
        }
        // Missing fields read as an empty string. Convert.ToString renders the integer protocol
        // field, so it compares equal to "1".
        Func<string, string> text = delegate(string name) {
            return data.ContainsKey(name)
                ? Convert.ToString(data[name]) : "";
        };
        // The workflow field is checked only when the caller passes a workflow.
        if (workflow != null && text("workflow") != workflow) {
            throw new InvalidDataException("提取回执与读取会话不一致。");
        }
        long issued = Convert.ToInt64(data["issued"]);
        long expires = Convert.ToInt64(data["expires"]);
        string grantHash;
        // The grant is hashed as ASCII with SHA-256 and hex-formatted by FirmwareImage.Hex; the
        // result must match grantSha256 exactly as a string.
        using (var sha = SHA256.Create()) {
            grantHash = FirmwareImage.Hex(
                sha.ComputeHash(Encoding.ASCII.GetBytes(grant)));
        }
        // These checks tie the receipt to this request's nonce, raw hash, grant, raw length and
        // expected id. The receipt's validity window must be exactly 120, and issued must be at
        // least 1700000000.
        if (text("protocol") != "1" || text("nonce") != nonce ||
            text("rawSha256") != hash || text("grantSha256") != grantHash ||
            Convert.ToInt64(data["rawLength"]) != rawLength ||
            Convert.ToUInt32(data["expectedId"]) != id ||
            expires - issued != 120L || issued < 1700000000L) {
            throw new InvalidDataException("云端回执与本次读取不匹配。");
        }
        // Convert.ToInt32 throws OverflowException for a long outside the int range.
        int length = Convert.ToInt32(data["firmwareLength"]);
        int sync = Convert.ToInt32(data["syncOffset"]);
        int bit = Convert.ToInt32(data["bitHeaderLength"]);
        int tail = Convert.ToInt32(data["tailNoops"]);
        uint code = Convert.ToUInt32(data["idcode"]);
        // Range example: with length 1000 and rawLength 5000, sync must lie in 0..999, bit may not
        // exceed sync, and tail must be 1..250. The idcode comparison ignores the top four bits,
        // so idcode 0xF234ABCD matches id 0x0234ABCD.
        if (length < 4 || length > rawLength || sync < 0 || sync >= length ||
            bit < 0 || bit > sync || tail < 1 || tail > length / 4 ||
            (code & 0x0fffffffu) != (id & 0x0fffffffu) ||
            !Regex.IsMatch(text("firmwareSha256"), "\\A[0-9a-f]{64}\\z")) {
            throw new InvalidDataException("云端返回的固件范围无效。");
        }
        return new FirmwareImage {
            Length = length,
            SyncOffset = sync,
            BitHeaderLength = bit,
            TailNoops = tail,
            Idcode = code,
            HasCrcWrite = Convert.ToBoolean(data["hasCrcWrite"]),
            FirmwareSha256 = text("firmwareSha256"),
            Receipt = receipt
        };
    }
    public async Task<FirmwareImage> AnalyzeFile(string path,
                                                 uint expectedId,
                                                 string expectedHash,
                                                 CancellationToken cancel) {
        // Cancellation is checked before the identity is fetched, which may involve an awaited
        // call.
        cancel.ThrowIfCancellationRequested();
        CloudCoreIdentity who = freshIdentity == null
            ? identity()
            : await freshIdentity(cancel).ConfigureAwait(false);
        var source = new FileInfo(path);
        // Accepts files of 4 bytes up to 64 MiB and an expected hash of exactly 64 lowercase hex
        // digits; a null hash is tested as empty and fails.
        if (!source.Exists || source.Length < 4 ||
            source.Length > 64L * 1024 * 1024 ||
            !Regex.IsMatch(expectedHash ?? "", "\\A[0-9a-f]{64}\\z")) {
            throw new InvalidDataException("原始读取文件无效。");
        }
        long rawBytes = source.Length;
        // The temporary name uses a 32-hex-digit GUID in the source directory. The file is opened
        // with CreateNew, so an existing file causes a throw and is never overwritten.
        string packed = Path.Combine(Path.GetDirectoryName(path),
            ".cloud-" + Guid.NewGuid().ToString("N") + ".gz");
        bool startedPack = false;
        Stopwatch compression = Stopwatch.StartNew();
        try {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.Read, 65536, true))
            using (var output = new FileStream(packed, FileMode.CreateNew,
                                               FileAccess.Write, FileShare.None,
                                               65536, true)) {
                // Set only after the output file exists, so the finally block never deletes a file
                // this call did not create.
                startedPack = true;
                // Disposing the GZipStream writes the gzip trailer and closes the output, so the
                // length read after these blocks covers the complete compressed file.
                using (var gzip = new GZipStream(output,
                                                 CompressionLevel.Fastest,
                                                 false)) {
                    await input.CopyToAsync(gzip, 65536, cancel).ConfigureAwait(false);
                }
            }
            compression.Stop();
            long compressedBytes = new FileInfo(packed).Length;
            Stopwatch network = Stopwatch.StartNew();
            cancel.ThrowIfCancellationRequested();
            // ORs TLS 1.2 into the process-wide protocol setting and leaves any protocols already
            // enabled in place.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var cancelRequest = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                // One deadline covers every upload attempt and recovery poll: the seconds
                // CloudNetwork.UploadSeconds gives for the compressed size, plus 60.
                cancelRequest.CancelAfter(TimeSpan.FromSeconds(CloudNetwork.UploadSeconds(compressedBytes) + 60));
                try {
                    // SendPacked runs at most twice. Only an HttpRequestException on the first
                    // attempt leads to recovery or a retry; any other exception, or any exception
                    // on the second attempt, propagates.
                    for (int attempt = 0; ; ++attempt) {
                        FirmwareImage uploaded = null;
                        try {
                            uploaded = await SendPacked(packed, who, expectedId,
                                                        expectedHash, rawBytes,
                                                        cancelRequest.Token)
                                .ConfigureAwait(false);
                        } catch (HttpRequestException) {
                            if (attempt >= 1) throw;
                        }
                        if (uploaded != null) {
                            uploaded.RawBytes = rawBytes;
                            uploaded.CompressedBytes = compressedBytes;
                            // Counts requests actually sent, so a success on the retry reports 2.
                            uploaded.UploadRequests = attempt + 1;
                            uploaded.CompressionMilliseconds =
                                compression.Elapsed.TotalMilliseconds;
                            uploaded.NetworkMilliseconds =
                                network.Elapsed.TotalMilliseconds;
                            return uploaded;
                        }
                        // Polls up to six times, waiting 500, 1000, 2000, 4000 and 4000 ms between
                        // calls (500 shifted by the interval, capped at 4000). Polling stops early
                        // once a receipt arrives or the server reports it is no longer pending.
                        if (recover != null) {
                            CloudAnalysisRecovery held = null;
                            for (int interval = 0; interval < 6; ++interval) {
                                held = await recover(cancelRequest.Token)
                                    .ConfigureAwait(false);
                                if (!string.IsNullOrEmpty(held.Receipt)) break;
                                if (!held.Pending) break;
                                if (interval < 5) {
                                    await Task.Delay(
                                        Math.Min(4000, 500 * (1 << interval)),
                                        cancelRequest.Token).ConfigureAwait(false);
                                }
                            }
                            if (held != null && !string.IsNullOrEmpty(held.Receipt)) {
                                // A recovered receipt is verified against the nonce the server
                                // returns, but it must still match this grant, hash, raw length,
                                // id and workflow.
                                FirmwareImage recovered = Verify(
                                    held.Receipt, held.Nonce, who.Grant, expectedHash,
                                    rawBytes, expectedId, publicKey, who.Workflow);
                                recovered.RawBytes = rawBytes;
                                recovered.CompressedBytes = compressedBytes;
                                recovered.UploadRequests = attempt + 1;
                                recovered.CompressionMilliseconds =
                                    compression.Elapsed.TotalMilliseconds;
                                recovered.NetworkMilliseconds =
                                    network.Elapsed.TotalMilliseconds;
                                recovered.ReusedCloudReceipt = true;
                                return recovered;
                            }
                            // If the file is still pending after all six polls, the method throws
                            // instead of uploading the same file a second time.
                            if (held != null && held.Pending) {
                                throw new IOException("云端仍在处理本次原件，已停止重复上传；原始读取文件仍保留。");
                            }
                        }
                        // Reached without recovery, or when recovery reported neither a receipt
                        // nor pending work; the loop pauses briefly and sends the second attempt.
                        await Task.Delay(300, cancelRequest.Token)
                            .ConfigureAwait(false);
                    }
                } catch (OperationCanceledException) {
                    if (cancel.IsCancellationRequested) throw;
                    throw new TimeoutException("云端校验超时，原始读取文件仍保留。");
                }
            }
        } finally {
            if (startedPack) {
                // Delete failures are swallowed so cleanup cannot replace the exception or result
                // already in flight.
                try { File.Delete(packed); }
                catch (IOException) {}
                catch (UnauthorizedAccessException) {}
            }
        }
    }
    private async Task<FirmwareImage> SendPacked(string packed,
                                                 CloudCoreIdentity who,
                                                 uint expectedId,
                                                 string expectedHash,
                                                 long length,
                                                 CancellationToken token) {
        // Each attempt gets its own nonce, so a receipt is accepted only for the request that
        // carried that nonce.
        string nonce = CloudWorkflowClient.Nonce();
        var client = testHandler == null ? SharedClient : new HttpClient(testHandler, false) {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Disposes the per-request client only in test mode; the using statement accepts null, and
        // SharedClient is left alive.
        using (var _owned = testHandler == null ? null : client)
        using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
        using (var cancelRequest = CancellationTokenSource.CreateLinkedTokenSource(token))
        using (var source = new FileStream(packed, FileMode.Open,
            FileAccess.Read, FileShare.Read, 65536, true)) {
            // Each request gets its own 25-second limit on top of the outer deadline; the same
            // source is handed to UploadContent.
            cancelRequest.CancelAfter(TimeSpan.FromSeconds(25));
            // With ExpectContinue off, the body is sent at once instead of waiting for a
            // 100-continue response.
            request.Headers.ExpectContinue = false;
            request.Headers.Add("X-XGR-Machine", who.Machine);
            request.Headers.Add("X-XGR-Grant", who.Grant);
            request.Headers.Add("X-XGR-Nonce", nonce);
            request.Headers.Add("X-XGR-SHA256", expectedHash);
            if (who.Workflow != null) request.Headers.Add("X-XGR-Workflow", who.Workflow);
            // The id is sent as eight lowercase hex digits (0x1234ABCD becomes "1234abcd"). The
            // length is the raw, uncompressed byte count that Verify compares.
            request.Headers.Add("X-XGR-Idcode", expectedId.ToString("x8"));
            request.Headers.Add("X-XGR-Length",
                length.ToString(CultureInfo.InvariantCulture));
            request.Content = new CloudNetwork.UploadContent(source, cancelRequest);
            request.Content.Headers.ContentEncoding.Add("gzip");
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/octet-stream");
            try {
                // Only the headers are awaited before the body is read, with 16384 passed to
                // ReadResponse as the size limit.
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelRequest.Token).ConfigureAwait(false)) {
                    byte[] responseBytes = await CloudNetwork.ReadResponse(
                            response, 16384, cancelRequest.Token)
                        .ConfigureAwait(false);
                    var deserializer = new JavaScriptSerializer {
                        MaxJsonLength = 16384, RecursionLimit = 8 };
                    Dictionary<string, object> result = null;
                    // A body that fails to parse is ignored only for error statuses; on a success
                    // status the parse error propagates.
                    try {
                        result = deserializer.Deserialize
                            <Dictionary<string, object>>(
                            new UTF8Encoding(false, true).GetString(responseBytes));
                    } catch (Exception) when (!response.IsSuccessStatusCode) {}
                    if (!response.IsSuccessStatusCode) {
                        // A server error text is shown only if it is at most 300 characters with
                        // no control characters. Otherwise, and for an error body that is not
                        // JSON, a fixed message is used.
                        object message = result != null && result.TryGetValue(
                            "error", out object value) ? value as string : null;
                        // With a message of up to 300 characters and no control characters, the
                        // server's own text becomes the IOException message.
                        throw new IOException(
                            message is string text && text.Length <= 300 &&
                                !Regex.IsMatch(text, "[\\x00-\\x1f]")
                                ? text : "云端校验暂不可用，原始读取文件仍保留。");
                    }
                    // A response that completes after the caller cancelled or the outer deadline
                    // passed is dropped with an OperationCanceledException.
                    token.ThrowIfCancellationRequested();
                    if (result == null || !result.ContainsKey("receipt")) {
                        throw new InvalidDataException("云端回执缺失。");
                    }
                    return Verify(Convert.ToString(result["receipt"]), nonce,
                        who.Grant, expectedHash, length, expectedId, publicKey, who.Workflow);
                }
            } catch (OperationCanceledException) {
                token.ThrowIfCancellationRequested();
                throw new TimeoutException(
                    "云端传输长时间没有进展，原始读取文件仍保留。");
            }
        }
    }
    private static HttpClient CreateSharedClient() {
        // With redirects off, a 3xx response comes back as a non-success status and takes the
        // error path in SendPacked.
        var handler = new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        return new HttpClient(handler) {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }
}
