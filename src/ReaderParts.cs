using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>One answer of the page API: the HTTP status and its JSON body.</summary>
internal sealed class ReaderReply {
    internal int Status { get; private set; }
    internal string Json { get; private set; }
    internal ReaderReply(int status, string json) { Status = status; Json = json; }
}

/// <summary>The attached programming ports that match the chosen cable.</summary>
internal sealed class ProgrammingPortSnapshot {
    internal List<ReaderPortDevice> Ports;
    internal bool Present;
    internal object PublicStatus() {
        return new { present = Present, ports = Ports.Select(p => new { adapter = p.Adapter, ready = p.Ready }).ToList() };
    }
}

internal static class ProgrammingPorts {
    internal static ProgrammingPortSnapshot Snapshot(string cable) {
        var ports = ReaderPortDrivers.Scan().Where(d => ReaderPortDrivers.Matches(d.Adapter, cable)).ToList();
        // FT2232 cables use the system's existing driver and have no adapter to look for here.
        return new ProgrammingPortSnapshot { Ports = ports, Present = ports.Count > 0 || cable == "ft2232" || cable == "ft2232_b" };
    }
}

/// <summary>The USB adapter and driver lines shown with the detect diagnostics.</summary>
internal static class UsbDriverDiagnostics {
    internal static List<string> Read() {
        var devices = ReaderPortDrivers.Scan();
        if (devices.Count == 0) return new List<string> { "USB 适配器：未发现 CH347 或 FT232H。" };
        return devices.Select(d => "USB 适配器：" + d.Adapter + (d.Ready ? "，驱动已就绪。" : "，驱动未就绪。")).ToList();
    }
}

/// <summary>Opens a folder in Windows Explorer.</summary>
internal static class FolderLauncher {
    internal static void Open(string directory) {
        using (Process.Start(new ProcessStartInfo("explorer.exe", "\"" + directory + "\"") { UseShellExecute = false })) { }
    }
}

/// <summary>Runs the native tool, streaming each output line to the log.</summary>
internal sealed class ProcessNativeReader : INativeReader {
    public async Task<string> Run(string executable, string[] arguments, Action<string> log, CancellationToken token, int timeoutMilliseconds) {
        token.ThrowIfCancellationRequested();
        var output = new StringBuilder();
        var info = new ProcessStartInfo(executable, string.Join(" ", arguments.Select(a => "\"" + a + "\""))) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(executable)
        };
        using (var process = new Process { StartInfo = info, EnableRaisingEvents = true }) {
            var exited = new TaskCompletionSource<bool>();
            process.Exited += delegate { exited.TrySetResult(true); };
            DataReceivedEventHandler receive = (sender, e) => {
                if (e.Data == null) return;
                lock (output) output.Append(e.Data).Append('\n');
                log(e.Data);
            };
            process.OutputDataReceived += receive; process.ErrorDataReceived += receive;
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
            var finished = await Task.WhenAny(exited.Task, Task.Delay(timeoutMilliseconds, token)).ConfigureAwait(false);
            if (finished != exited.Task) {
                try { process.Kill(); } catch (InvalidOperationException) { }
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("读取工具超过 " + timeoutMilliseconds / 1000 + " 秒没有结束，已停止。");
            }
            // Waits for the redirected streams to reach their end, so no late line is lost.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException("读取工具退出码：" + process.ExitCode + "。");
            lock (output) return output.ToString();
        }
    }
}
