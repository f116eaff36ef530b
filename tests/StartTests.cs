using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraLor;
using Xunit;

// Windows Forms under Mono wants one window-making test at a time.
[Collection("windows")]
public class StartTests {
    internal static string TempFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "reader-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public async Task NativeReaderStreamsLinesAndReportsFailures() {
        var reader = new ProcessNativeReader();
        var lines = new List<string>();
        string text = await reader.Run("/bin/sh", new[] { "-c", "echo 'Read flash : [==] 50.00%'; echo warn 1>&2" }, lines.Add, CancellationToken.None, 10000);
        Assert.Contains("Read flash : [==] 50.00%", text);
        Assert.Contains("warn", lines);
        await Assert.ThrowsAsync<IOException>(() => reader.Run("/bin/sh", new[] { "-c", "exit 3" }, lines.Add, CancellationToken.None, 10000));
        await Assert.ThrowsAsync<TimeoutException>(() => reader.Run("/bin/sh", new[] { "-c", "sleep 20" }, lines.Add, CancellationToken.None, 300));
        using (var cancel = new CancellationTokenSource(300))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reader.Run("/bin/sh", new[] { "-c", "sleep 20" }, lines.Add, cancel.Token, 60000));
    }

    [Fact]
    public void UnverifiedDownloadIsDeletedNotRunAndCountsAsAProblem() {
        string folder = TempFolder(), marker = Path.Combine(folder, "ran");
        string source = Path.Combine(folder, "offered.exe");
        File.WriteAllText(source, "#!/bin/sh\ntouch '" + marker + "'\n");
        var package = new Package { Id = "webview2", Name = "WebView2", Url = new Uri(source).AbsoluteUri, FileName = "setup.exe", Arguments = "" };
        string root = Path.Combine(folder, "repair");
        var error = Assert.Throws<AggregateException>(() => new Installer(root).Install(package, delegate { }, CancellationToken.None).Wait());
        Assert.IsType<InvalidDataException>(error.InnerException);
        Assert.False(File.Exists(Path.Combine(root, "setup.exe")));

        using (var repair = new RepairForm(new List<Package> { package }, root, true)) {
            repair.Show();
            for (int i = 0; i < 400 && !Directory.EnumerateFiles(root, "repair-*.log").Any(); i++) { Application.DoEvents(); Thread.Sleep(25); }
            string report = File.ReadAllText(Directory.EnumerateFiles(root, "repair-*.log").Single());
            Assert.Contains("有 1 项未完成", report);
            Assert.NotEqual(DialogResult.OK, repair.DialogResult);
        }
        Assert.False(File.Exists(marker));
    }

    private sealed class Reply : HttpMessageHandler {
        internal int Calls;
        private readonly HttpStatusCode status; private readonly string json;
        internal Reply(HttpStatusCode status, string json) { this.status = status; this.json = json; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task SignInRulesAndRefusals() {
        string hex = new string('a', 32);
        Assert.Equal("XGRR" + hex.ToUpperInvariant(), CloudLogin.NormalizeVoucher("兑换码： xgrr-" + hex));
        Assert.Equal("RABCDEFG", CloudLogin.NormalizeVoucher("rabc-defg"));
        foreach (string bad in new[] { "RABCDEFI", "XGRR" + hex + "0", "XGRX" + hex, null })
            Assert.Throws<ArgumentException>(() => CloudLogin.NormalizeVoucher(bad));
        string machine = LicenseCore.Display(new string('B', 64));
        Assert.Equal("XGR1" + new string('B', 64), CloudLogin.Machine(machine.ToLowerInvariant()));
        Assert.Throws<ArgumentException>(() => CloudLogin.Machine("XGR1" + new string('B', 63)));
        // A malformed code is refused before anything is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => CloudLogin.Login("XGRR-123", machine, Program.PublicKey, Path.Combine(TempFolder(), "l"), CancellationToken.None));
        // The service's own reason is what the user reads; unsafe or redirected answers get the fixed text.
        var refused = new Reply(HttpStatusCode.Forbidden, "{\"error\":\"兑换码已被使用。\"}");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CloudLogin.Request(CloudLogin.Api, new { voucher = "R" }, refused, CancellationToken.None));
        Assert.Equal("兑换码已被使用。", error.Message);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => CloudLogin.Request(CloudLogin.Api, new { }, new Reply(HttpStatusCode.Found, "{\"error\":\"去别处\"}"), CancellationToken.None));
        Assert.Equal("兑换码验证未通过，请检查兑换码、网络及授权状态。", error.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => CloudLogin.Request("https://elsewhere.example/login", new { }, refused, CancellationToken.None));
        Assert.Equal(1, refused.Calls);
        // Nothing signed by the program's issuer exists, so no saved licence passes.
        Assert.False(LicenseCore.Verify("XGRA1.AAAA.AAAA", machine, Program.PublicKey));
        Assert.Throws<UnauthorizedAccessException>(() => CloudLogin.CoreIdentity());
    }
}
