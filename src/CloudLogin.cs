/*
 * Obtains and keeps an online admission for a reader license. A voucher (Login) or a stored grant
 * (Resume) is posted with the normalized machine code and a fresh random nonce to a fixed
 * endpoint, and the reply must carry a license and a signed permit. Complete checks both, writes
 * the license to disk encrypted for the current Windows user, then Admit stores machine, grant,
 * permit, nonce and a stopwatch in static fields guarded by sync. Authorized and CoreIdentity read
 * that state, and EnsureFresh runs refreshes one at a time, reusing an admission younger than 1200
 * seconds. Load reads the saved grant back for later Resume calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class CloudLogin
{
    /// <summary>
    /// Prefix must equal the first dot-separated segment of a permit, and App is embedded in the
    /// permit payload.
    /// </summary>
    internal const string Product = "reader", App = "VALRAVIK-READER", Prefix = "XGRO1";
    internal const string MachinePrefix = "XGR1", VoucherPrefix = "XGRR", ShortPrefix = "R";
    internal const string Api = "https://alletra.example/reader/api/login";
    private static readonly object sync = new object();
    private static readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Null before the first Admit and after Clear, so Age returns positive infinity and every age
    /// check fails.
    /// </summary>
    private static System.Diagnostics.Stopwatch admissionAge;
    private static double Age() { return admissionAge != null ? admissionAge.Elapsed.TotalSeconds : double.PositiveInfinity; }
    private static string admittedMachine, admittedGrant, admittedPermit, admittedNonce;

    /// <summary>
    /// The same fixed extra entropy is passed to Protect and Unprotect; changing it makes earlier
    /// saved files undecryptable, so Load returns null for them.
    /// </summary>
    private static byte[] Entropy { get { return Encoding.UTF8.GetBytes("GARVIFEN-CLOUD-REDEEM-1|reader"); } }

    internal static string NormalizeVoucher(string raw)
    {
        if (raw == null || raw.Length > 100) throw new ArgumentException("请输入完整的本产品兑换码。");
        // Strips an optional leading label ending in a half- or full-width colon, then all
        // whitespace and hyphens, and uppercases; for example "r-abc d234" becomes "RABCD234".
        string v = Regex.Replace(Regex.Replace(raw, "\\A\\s*兑换码\\s*[:：]\\s*", ""), "[\\s-]", "").ToUpperInvariant();
        // The long form is the prefix plus 32 hex digits; the short form is R plus seven
        // characters that exclude I, O, 0 and 1.
        if (!Regex.IsMatch(v, "\\A(?:" + VoucherPrefix + "[0-9A-F]{32}|" + ShortPrefix + "[A-HJ-NP-Z2-9]{7})\\z")) throw new ArgumentException("兑换码格式不正确，请检查是否属于本产品。");
        return v;
    }

    internal static string Machine(string raw)
    {
        if (raw == null || raw.Length > 160) throw new ArgumentException("机器码无效，请重新打开软件。");
        string v = Regex.Replace(raw, "[\\s-]", "").ToUpperInvariant();
        // A valid result is exactly 68 characters, the four-character prefix plus 64 uppercase hex
        // digits, which is why VerifyPermit drops the first four characters.
        if (!Regex.IsMatch(v, "\\A" + MachinePrefix + "[0-9A-F]{64}\\z")) throw new ArgumentException("机器码无效，请重新打开软件。");
        return v;
    }

    internal static string NewNonce()
    {
        byte[] b = new byte[32];
        using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return Hex(b);
    }

    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Lowercase hex SHA-256 of the grant, matched against the GRANT line of a permit payload.
    /// </summary>
    private static string Digest(string value) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.ASCII.GetBytes(value))); }

    private static byte[] Decode(string value)
    {
        // Only unpadded base64url text is accepted; anything else throws before conversion.
        if (value == null || value.Length > 4096 || !Regex.IsMatch(value, "\\A[A-Za-z0-9_-]+\\z")) throw new InvalidDataException();
        value = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four, e.g. a 43-character value gets one '='.
        return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
    }

    internal static bool VerifyPermit(string permit, string grant, string machine, string nonce, string publicKey)
    {
        try
        {
            // The nonce must be 64 lowercase hex characters, the exact form NewNonce produces from
            // 32 random bytes.
            if (string.IsNullOrEmpty(permit) || permit.Length > 8192 || string.IsNullOrEmpty(grant) || grant.Length > 4096 || !Regex.IsMatch(nonce ?? "", "\\A[0-9a-f]{64}\\z")) return false;
            string[] part = permit.Split('.');
            if (part.Length != 3 || part[0] != Prefix) return false;
            // A permit is prefix, base64url payload and base64url signature over the raw payload
            // bytes.
            byte[] payload = Decode(part[1]);
            string text = new UTF8Encoding(false, true).GetString(payload);
            // The payload must consist of exactly these lines in this order, each ending in a
            // newline, so a permit is bound to one app, one machine, one request nonce and,
            // through its digest, one grant.
            string expected = "\\AXGT-ONLINE-1\\nAPP=" + App + "\\nMACHINE=" + Machine(machine).Substring(4) + "\\nNONCE=" + nonce + "\\nISSUED=([0-9]{10})\\nEXPIRES=([0-9]{10})\\nGRANT=" + Digest(grant) + "\\n\\z";
            Match m = Regex.Match(text, expected, RegexOptions.CultureInvariant);
            long issued, expiry;
            // Both timestamps are ten digits, the lifetime must be exactly 1800 seconds and issued
            // must not fall below a fixed lower bound; they are not compared with the current
            // clock, as freshness comes from admissionAge.
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out issued) || !long.TryParse(m.Groups[2].Value, out expiry) || expiry - issued != 1800 || issued < 1577836800) return false;
            // The key arrives as XML and must be at least 3072 bits; any exception from decoding,
            // Machine or key parsing is caught and yields false.
            using (var rsa = LicenseCore.Rsa()) { rsa.FromXmlString(publicKey); return rsa.KeySize >= 3072 && rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Decode(part[2])); }
        }
        catch { return false; }
    }

    internal static string Load(string path)
    {
        try
        {
            FileInfo file = new FileInfo(path);
            // A missing file or one over 32768 bytes yields null instead of an exception.
            if (!file.Exists || file.Length > 32768) return null;
            string raw = File.ReadAllText(path, Encoding.UTF8).Trim();
            // Saved files hold a marker plus base64 of a DPAPI blob; any other content is returned
            // as trimmed plain text.
            if (raw.StartsWith("XGTDP1:", StringComparison.Ordinal))
            {
                byte[] p = ProtectedData.Unprotect(Convert.FromBase64String(raw.Substring(7)), Entropy, DataProtectionScope.CurrentUser);
                try { return new UTF8Encoding(false, true).GetString(p); } finally { Array.Clear(p, 0, p.Length); }
            }
            return raw;
        }
        catch { return null; }
    }

    private static void Save(string path, string grant)
    {
        byte[] p = Encoding.UTF8.GetBytes(grant), e;
        // The plaintext bytes are cleared whether or not protection succeeds.
        try { e = ProtectedData.Protect(p, Entropy, DataProtectionScope.CurrentUser); }
        finally { Array.Clear(p, 0, p.Length); }
        string full = Path.GetFullPath(path);
        string dir = Path.GetDirectoryName(full);
        Directory.CreateDirectory(dir);
        // Writing to a unique temp file in the same directory and then replacing or moving it
        // keeps the target from being left half written; the finally block removes the temp file
        // if it was not moved.
        string tmp = Path.Combine(dir, ".cloud-login-" + Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllText(tmp, "XGTDP1:" + Convert.ToBase64String(e), new UTF8Encoding(false)); if (File.Exists(full)) File.Replace(tmp, full, null); else File.Move(tmp, full); }
        finally { Array.Clear(e, 0, e.Length); if (File.Exists(tmp)) File.Delete(tmp); }
    }

    internal static CloudCoreIdentity CoreIdentity()
    {
        lock (sync)
        {
            // Throws until Admit has succeeded and again after Clear.
            if (string.IsNullOrEmpty(admittedGrant) || string.IsNullOrEmpty(admittedMachine)) throw new UnauthorizedAccessException("请先验证读取器兑换码。");
            return new CloudCoreIdentity { Machine = admittedMachine, Grant = admittedGrant };
        }
    }

    internal static void Clear()
    {
        lock (sync) { admittedMachine = admittedGrant = admittedPermit = admittedNonce = null; admissionAge = null; }
    }

    internal static bool Authorized(string machine, string publicKey)
    {
        // The admission counts for 1800 seconds after Admit, matching the permit lifetime, and
        // both signatures are verified again on every call.
        lock (sync) return Age() < 1800 && admittedMachine == Machine(machine) && !string.IsNullOrEmpty(admittedGrant)
            && LicenseCore.Verify(admittedGrant, machine, publicKey) && VerifyPermit(admittedPermit, admittedGrant, machine, admittedNonce, publicKey);
    }

    private static void Admit(string machine, string grant, string permit, string nonce, string publicKey)
    {
        // Verification runs outside the lock, so the stored state changes only after both checks
        // pass.
        if (!LicenseCore.Verify(grant, machine, publicKey) || !VerifyPermit(permit, grant, machine, nonce, publicKey)) throw new InvalidOperationException("云端授权签名校验失败，请重试。");
        lock (sync) { admittedMachine = Machine(machine); admittedGrant = grant; admittedPermit = permit; admittedNonce = nonce; admissionAge = System.Diagnostics.Stopwatch.StartNew(); }
    }

    internal static async Task EnsureFresh(string grant, string machine, string publicKey, string path, CancellationToken cancel)
    {
        // A second caller waits here and usually finds the admission just refreshed by the first,
        // skipping the network.
        await refreshLock.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            cancel.ThrowIfCancellationRequested();
            bool reuse;
            // Reuse needs the same grant and an age under 1200 seconds, leaving at least 600
            // seconds before Authorized fails; an admission 1300 seconds old triggers Resume.
            lock (sync) reuse = admittedGrant == grant && Age() < 1200 && Authorized(machine, publicKey);
            if (!reuse) await Resume(grant, machine, publicKey, path, cancel).ConfigureAwait(false);
        }
        finally { refreshLock.Release(); }
    }

    internal static async Task Login(string voucher, string machine, string publicKey, string path, CancellationToken cancel)
    {
        // A new nonce per request means a permit replayed from an earlier request fails
        // VerifyPermit.
        string v = NormalizeVoucher(voucher), n = NewNonce();
        var data = await Request(Api, new { voucher = v, machine = Machine(machine), nonce = n }, null, cancel).ConfigureAwait(false);
        Complete(data, machine, publicKey, path, n, cancel);
    }

    internal static async Task Resume(string grant, string machine, string publicKey, string path, CancellationToken cancel)
    {
        // The stored grant is checked locally before the server is contacted.
        if (!LicenseCore.Verify(grant, machine, publicKey)) throw new InvalidOperationException("请重新输入兑换码登录。");
        string n = NewNonce();
        var data = await Request("https://alletra.example/reader/api/login/refresh", new { grant = grant, machine = Machine(machine), nonce = n }, null, cancel).ConfigureAwait(false);
        Complete(data, machine, publicKey, path, n, cancel);
    }

    private static void Complete(Dictionary<string, object> data, string machine, string publicKey, string path, string nonce, CancellationToken cancel)
    {
        object l, p;
        // The reply needs string "license" and "permit" values; the license must verify for this
        // machine and the permit must bind it to this request's nonce.
        if (data == null || !data.TryGetValue("license", out l) || !data.TryGetValue("permit", out p) || !(l is string lic) || !(p is string permit) || !LicenseCore.Verify(lic, machine, publicKey) || !VerifyPermit(permit, lic, machine, nonce, publicKey)) throw new InvalidOperationException("云端授权校验失败，请重新验证兑换码。");
        cancel.ThrowIfCancellationRequested();
        // Saving precedes Admit, so cancellation between them leaves the file updated but the
        // in-memory admission unchanged.
        Save(path, lic);
        cancel.ThrowIfCancellationRequested();
        Admit(machine, lic, permit, nonce, publicKey);
    }

    internal static async Task<Dictionary<string, object>> Request(string endpoint, object body, HttpMessageHandler testHandler, CancellationToken cancel)
    {
        if (endpoint != Api && endpoint != "https://alletra.example/reader/api/login/refresh") throw new InvalidOperationException("授权服务地址无效。");
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // The linked source adds a 20-second limit to the caller's token; the client disposes the
        // handler only when it created one itself, with redirects and cookies off, and a supplied
        // test handler stays with the caller.
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        using (var hc = testHandler == null ? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false } : null)
        using (var http = new HttpClient(testHandler ?? hc, testHandler == null)) { cts.CancelAfter(TimeSpan.FromSeconds(20)); http.Timeout = TimeSpan.FromSeconds(20);
        using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint)) { 
            req.Headers.Add("Origin", "https://alletra.example");
            req.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
            using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
            {
                // A declared length over 16384 bytes is rejected before reading.
                if (resp.Content == null || resp.Content.Headers.ContentLength > 16384) throw new InvalidOperationException("授权服务响应异常，请稍后重试。");
                using (Stream s = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    // The buffer is one byte larger than the limit and the loop stops when it is
                    // full, so reaching 16385 bytes proves the body too long without reading the
                    // rest.
                    byte[] body8 = new byte[16385];
                    int total = 0, read;
                    while (total < body8.Length && (read = await s.ReadAsync(body8, total, body8.Length - total, cts.Token).ConfigureAwait(false)) > 0) total += read;
                    if (total > 16384) throw new InvalidOperationException("授权服务响应异常，请稍后重试。");
                    var json = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 16 };
                    Dictionary<string, object> parsed;
                    // Parsing precedes the status check so an error response can supply its own
                    // message.
                    try { parsed = json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(body8, 0, total)); }
                    catch { throw new InvalidOperationException("授权服务响应格式不正确。"); }
                    // The server's error text is shown only if it is a string of at most 160
                    // characters with no control characters and the status is not a redirect;
                    // otherwise a generic message is used.
                    if (!resp.IsSuccessStatusCode) { object e; string error = parsed != null && parsed.TryGetValue("error", out e) ? e as string : null; int code = (int)resp.StatusCode; if (code >= 300 && code < 400) error = null; throw new InvalidOperationException(error != null && error.Length <= 160 && !Regex.IsMatch(error, "[\\r\\n\\x00-\\x1f]") ? error : "兑换码验证未通过，请检查兑换码、网络及授权状态。"); }
                    // A JSON null body parses to null and is rejected here.
                    if (parsed == null) throw new InvalidOperationException("授权服务响应格式不正确。"); return parsed;
                }
            }
        }}
    }
}
