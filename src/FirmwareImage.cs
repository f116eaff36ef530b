/*
 * Holds firmware image metadata and cloud-upload statistics, plus helpers that bound and time
 * network transfers. ReadResponse reads a body into a buffer one byte larger than the limit,
 * restarting a 25-second idle timer after each chunk; a stall disposes the response and surfaces
 * as TimeoutException. UploadContent streams a request body in 16 KiB chunks against a
 * caller-supplied idle source, restarting the same timer per chunk and finally widening it to 60
 * seconds for the reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class FirmwareImage
{
    public int Length, SyncOffset, TailNoops, BitHeaderLength;
    public uint Idcode;
    public bool HasCrcWrite;
    public string FirmwareSha256, Receipt;
    public long RawBytes, CompressedBytes;
    public double CompressionMilliseconds, NetworkMilliseconds;
    public int UploadRequests;
    public bool ReusedCloudReceipt;
    /// <summary>
    /// Hashes only the first count bytes and returns lowercase hex with no separators.
    /// </summary>
    public static string Hash(byte[] bytes, int count) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes, 0, count)); }
    internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
}
internal sealed class CloudCoreIdentity { public string Machine, Grant, Workflow; }
internal sealed class CloudAnalysisRecovery
{
    internal string Receipt, Nonce;
    internal bool Pending;
}
internal static class CloudNetwork
{
    internal const int IdleMilliseconds = 25000;
    internal const int ResponseMilliseconds = 60000;
    /// <summary>
    /// Allows 60 seconds plus one second per started 128 KiB, clamped to 120..660; for example 10
    /// MiB gives 60 + 80 = 140 seconds.
    /// </summary>
    internal static int UploadSeconds(long bytes) { return (int)Math.Max(120, Math.Min(660L, 60 + ((bytes + 131071) / 131072))); }
    internal static async Task<byte[]> ReadResponse(HttpResponseMessage response, int limit, CancellationToken token)
    {
        // A declared length above limit is rejected before reading; a body with no declared length
        // is checked after reading instead.
        if (response.Content == null || response.Content.Headers.ContentLength > limit) throw new InvalidDataException("云端响应超出范围。");
        using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token))
        using (idle.Token.Register(response.Dispose))
        {
            idle.CancelAfter(IdleMilliseconds);
            try
            {
                using (System.IO.Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    // The extra byte lets a body longer than limit be detected without reading all
                    // of it.
                    byte[] data = new byte[limit + 1];
                    int length = 0;
                    while (length < data.Length)
                    {
                        int count = await input.ReadAsync(data, length, data.Length - length, idle.Token).ConfigureAwait(false);
                        idle.Token.ThrowIfCancellationRequested();
                        if (count == 0) break;
                        length += count;
                        // Each chunk resets the deadline, so only 25 seconds with no data times
                        // out, not a long total transfer.
                        idle.CancelAfter(IdleMilliseconds);
                    }
                    if (length > limit) throw new InvalidDataException("云端响应超出范围。");
                    // Fewer bytes than the declared length means the connection closed early.
                    if (response.Content.Headers.ContentLength.HasValue && length != response.Content.Headers.ContentLength.Value)
                        throw new HttpRequestException("云端响应在传输中断开。");
                    Array.Resize(ref data, length);
                    return data;
                }
            }
            catch (Exception error)
            {
                // Caller cancellation is rethrown as is; otherwise an idle cancel becomes
                // TimeoutException and IO errors become HttpRequestException.
                token.ThrowIfCancellationRequested();
                if (idle.IsCancellationRequested) throw new TimeoutException("云端响应长时间没有数据，原始读取文件仍保留。", error);
                if (error is IOException && !(error is InvalidDataException)) throw new HttpRequestException("云端响应在传输中断开。", error);
                throw;
            }
        }
    }
    internal sealed class UploadContent : HttpContent
    {
        private readonly System.IO.Stream input;
        private readonly CancellationTokenSource idle;
        /// <summary>
        /// The input stream must report Length, since it fixes the declared content length.
        /// </summary>
        internal UploadContent(System.IO.Stream input, CancellationTokenSource idle) { this.input = input; this.idle = idle; Headers.ContentLength = input.Length; }
        protected override bool TryComputeLength(out long length) { length = input.Length; return true; }
        protected override async Task SerializeToStreamAsync(System.IO.Stream output, TransportContext context)
        {
            byte[] bytes = new byte[16384]; int count;
            while ((count = await input.ReadAsync(bytes, 0, bytes.Length, idle.Token).ConfigureAwait(false)) > 0)
            {
                idle.CancelAfter(IdleMilliseconds);
                await output.WriteAsync(bytes, 0, count, idle.Token).ConfigureAwait(false);
                idle.Token.ThrowIfCancellationRequested();
            }
            // Once the body is sent, the shared timer is widened so the server has 60 seconds to
            // answer.
            idle.CancelAfter(ResponseMilliseconds);
        }
    }
}
