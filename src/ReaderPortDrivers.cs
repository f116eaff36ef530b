/*
 * Detects one supported USB programming adapter and, when its driver is not running, installs the
 * bundled driver after hash and signature checks. Ensure drives the flow: it scans through the
 * scan delegate (Scan by default, which queries SetupAPI and the configuration manager), requires
 * exactly one matching adapter, verifies the package, rescans, runs the installer through the
 * elevate delegate and then polls until the device reports ready. With the built-in verifier, the
 * package files listed in the manifest stay open for the whole attempt. The gate semaphore runs
 * Ensure calls one at a time, and the tried set, shared across calls, limits automatic attempts to
 * one per connected device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class ReaderPortDrivers : IReaderPortDrivers, IReaderPortPresence
{
    private readonly string root;
    private readonly Func<List<ReaderPortDevice>> scan;
    /// <summary>
    /// Takes program, arguments and an interactive flag and yields the process exit code;
    /// RunElevated by default.
    /// </summary>
    private readonly Func<string, string, bool, Task<int>> elevate;
    /// <summary>
    /// Maps a manifest-relative path to an absolute path after hash checks; VerifyPackage by
    /// default.
    /// </summary>
    private readonly Func<string, string> verify;
    private readonly Func<int, Task> delay;
    private readonly Func<string, bool> trusted;
    /// <summary>
    /// True only when no verify delegate was passed; Ensure then also holds the package files open
    /// with HoldPackage.
    /// </summary>
    private readonly bool ownVerifier;
    /// <summary>
    /// Device keys that already had an automatic install attempt, compared case-insensitively like
    /// scan keys; a key is dropped once its device is no longer seen, so reconnecting allows
    /// another automatic attempt.
    /// </summary>
    private readonly HashSet<string> tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One permit, so Ensure calls never overlap; it is released in Ensure's finally block.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    public ReaderPortDrivers(string root) : this(
        root,
        Scan,
        RunElevated,
        null,
        Task.Delay)
    {
    }

    public Task<ProgrammingPortSnapshot> Observe(string cable)
    {
        return Task.Run(() => ProgrammingPorts.Snapshot(cable));
    }

    internal ReaderPortDrivers(
        string root,
        Func<List<ReaderPortDevice>> scan,
        Func<string, string, bool, Task<int>> elevate,
        Func<string, string> verify,
        Func<int, Task> delay,
        Func<string, bool> trusted = null)
    {
        // Made absolute because HoldPackage and VerifyPackage compare full file paths against this
        // prefix.
        this.root = Path.GetFullPath(root);
        this.scan = scan;
        this.elevate = elevate;
        ownVerifier = verify == null;
        this.verify = verify ?? VerifyPackage;
        this.delay = delay;
        this.trusted = trusted ?? WelraLor.MicrosoftSignature.Trusted;
    }

    /// <summary>
    /// For example "FT232H" with "ft232" or "auto" is true, "CH347" with "ft232" is false, and any
    /// other adapter, including null, never matches.
    /// </summary>
    internal static bool Matches(string adapter, string cable)
    {
        return (adapter == "CH347" && (cable == "auto" || cable == "ch347_jtag"))
            || (adapter == "FT232H" && (cable == "auto" || cable == "ft232"));
    }

    /// <summary>
    /// Null ids are treated as empty and return null. The trailing group requires '&amp;', '\' or
    /// the end after the product id, so "USB\VID_1A86&amp;PID_55DD&amp;MI_02\..." gives "CH347"
    /// while a longer product id gives null.
    /// </summary>
    internal static string Adapter(string id)
    {
        var value = (id ?? "").ToUpperInvariant();
        if (!value.StartsWith("USB\\")) return null;
        if (Regex.IsMatch(value, @"^USB\\VID_1A86&PID_55DD(?:&|\\|$)")) return "CH347";
        if (Regex.IsMatch(value, @"^USB\\VID_0403&PID_6014(?:&|\\|$)")) return "FT232H";
        return null;
    }

    public async Task<List<string>> Ensure(string cable, bool manual)
    {
        // Any other cable value throws before the gate is taken or any scan runs.
        if (!new[] { "auto", "ch347_jtag", "ft2232", "ft2232_b", "ft232" }.Contains(cable))
            throw new InvalidDataException("烧录接口选择无效。");
        if (cable == "ft2232" || cable == "ft2232_b")
            return new List<string> { "当前接口使用现有驱动。" };
        await gate.WaitAsync();
        var packages = new List<FileStream>();
        try
        {
            Func<ReaderPortDevice, bool> matches = d => Matches(d.Adapter, cable);
            var initial = await Task.Run(scan);
            // Forget attempts for devices absent from this scan, so unplugging and replugging
            // re-enables one automatic install.
            tried.RemoveWhere(key => !initial.Any(d => string.Equals(key, d.Key, StringComparison.OrdinalIgnoreCase)));
            var devices = initial.Where(matches).ToList();
            // No matching adapter is reported as a message, not an error.
            if (devices.Count == 0) return new List<string> { "烧录口：未连接。" };
            if (devices.Count != 1)
                throw new InvalidOperationException("检测到多个烧录口，请只连接一块目标板卡。");
            var target = devices[0];
            var messages = new List<string> { "烧录口：" + target.Adapter };
            if (target.Ready) { messages.Add("烧录口驱动已就绪。 "); return messages; }
            var d2xx = target.Adapter == "FT232H";
            if (ownVerifier)
            {
                var prefix = d2xx ? "driver/rs232/" : "driver/ch347/";
                packages = HoldPackage(prefix);
            }
            // For FT232H the verified file is the installer itself; for CH347 it is the catalog.
            // Each verify call rehashes every manifest entry under the same prefix.
            var executable = verify(d2xx ? "driver/rs232/ft232h-auto.exe" : "driver/ch347/CH341WDM.CAT");
            // The manifest hash alone does not vouch for the files, so the FT232H executable and
            // the CH347 catalog must both pass the signature check.
            if (!trusted(executable))
                throw new InvalidDataException("内置驱动安装组件签名校验未通过，未安装驱动。");
            // Automatic calls throw when this key was already tried; manual calls proceed
            // regardless.
            if (!manual && !tried.Add(target.Key))
                throw new InvalidOperationException("本次连接已尝试自动安装驱动；请检查 Windows 提示，重新接入后会再次检测。");
            tried.Add(target.Key);
            // CH347 needs its INF for pnputil; for FT232H this variable holds the installer path.
            var inf = d2xx ? executable : verify("driver/ch347/CH341WDM.INF");
            // Rescan after verification and install only if exactly one matching device remains
            // with the same key as the first scan.
            var after = await Task.Run(scan);
            var targetAfter = after.Where(matches).ToList();
            if (targetAfter.Count != 1 || !string.Equals(
                targetAfter[0].Key,
                target.Key,
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("烧录口连接已变化，未安装驱动。");
            // The device became ready meanwhile; this returns a new list, so the adapter line
            // gathered in messages is not included.
            if (targetAfter[0].Ready) return new List<string> { "烧录口驱动已就绪。" };
            var program = d2xx ? inf : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            var args = "/add-driver \"" + inf + "\" /install";
            if (d2xx)
            {
                // The key must be an FT232H parent instance path with no quote, CR or LF, so
                // wrapping it in quotes below keeps it a single argument.
                if (!Regex.IsMatch(target.Key, @"^USB\\VID_0403&PID_6014\\[^\""\r\n]+$", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("FT232H 设备路径无效。");
                // Each attempt gets a new directory under local application data, named by a
                // dash-free GUID, passed as the installer's second argument.
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var log = Path.Combine(
                    appData,
                    "CalrolinReader",
                    "PortDrivers",
                    Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(log);
                args = "\"" + target.Key + "\" \"" + log + "\"";
            }
            try
            {
                // Passing false hides the installer's window.
                var exit = await elevate(program, args, false);
                // Exit code 3010 means a restart is needed; it is raised as an error, so the
                // device is never reported ready here.
                if (exit == 3010) throw new IOException("驱动已安装，需要重启电脑后重新打开读取器。");
                if (exit != 0) throw new IOException("驱动安装未完成，退出码：" + exit + "。请保留此信息，重新接入后再次检测。");
            }
            catch (Win32Exception ex)
            {
                // 1223 is the Win32 cancelled code, raised when the elevation prompt is declined;
                // other Win32 errors propagate unchanged.
                if (ex.NativeErrorCode == 1223)
                    throw new IOException("已取消驱动安装；重新接入后会再次自动检测。");
                throw;
            }
            // Up to 8 polls 650 ms apart, about 5.2 seconds; a changed or missing device throws at
            // once, and never becoming ready throws after the last poll.
            for (var wait = 0; wait < 8; wait++)
            {
                await delay(650);
                var scanned = await Task.Run(scan);
                var installed = scanned.Where(d => Matches(d.Adapter, cable)).ToList();
                if (installed.Count != 1 || !string.Equals(
                    installed[0].Key,
                    target.Key,
                    StringComparison.OrdinalIgnoreCase))
                    throw new IOException("烧录口连接已变化，请重新插入目标板卡。");
                if (installed[0].Ready) { messages.Add("烧录口驱动安装完成，接口已就绪。"); return messages; }
            }
            throw new IOException("驱动安装程序已退出，但烧录口尚未就绪。请重新接入同一块板卡后重试。");
        }
        finally
        {
            // Runs on every exit path, including early returns, so held files are closed and the
            // gate is always released.
            foreach (var package in packages) package.Dispose();
            gate.Release();
        }
    }

    /// <summary>
    /// Layout passed to SetupAPI; Size must be set to the struct size before each enumeration call.
    /// </summary>
    private struct DeviceInfo { public uint Size; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr SetupDiGetClassDevs(IntPtr guid, string enumerator, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref DeviceInfo info, StringBuilder id, uint size, out uint need);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref DeviceInfo info, uint property, out uint type, byte[] bytes, uint length, out uint need);
    [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_Parent(out uint parent, uint child, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] static extern uint CM_Get_Device_ID(uint dev, StringBuilder id, uint size, uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint dev, uint flags);

    /// <summary>
    /// Keys devices by instance id; an interface node ("&amp;MI_") is keyed by its parent, and only
    /// non-interface nodes become entries.
    /// </summary>
    internal static List<ReaderPortDevice> Scan()
    {
        var devices = new Dictionary<string, ReaderPortDevice>(StringComparer.OrdinalIgnoreCase);
        var ready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Flags 0x06 ask for present devices of all classes, limited to the USB enumerator; -1 is
        // the invalid-handle result.
        var set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, 0x06);
        if (set == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法检测烧录口。");
        try
        {
            for (uint i = 0; ; i++)
            {
                var info = new DeviceInfo { Size = (uint)Marshal.SizeOf(typeof(DeviceInfo)) };
                if (!SetupDiEnumDeviceInfo(set, i, ref info))
                {
                    var error = Marshal.GetLastWin32Error();
                    // 259 is the no-more-items code that ends enumeration; any other failure
                    // throws.
                    if (error == 259) break;
                    throw new Win32Exception(error);
                }
                var id = new StringBuilder(1024);
                uint need;
                // Devices whose id cannot be read are skipped rather than failing the scan.
                if (!SetupDiGetDeviceInstanceId(set, ref info, id, 1024, out need)) continue;
                var value = id.ToString().ToUpperInvariant();
                var adapter = Adapter(value);
                if (adapter == null) continue;
                var key = value;
                var multiInterface = value.Contains("&MI_");
                if (multiInterface)
                {
                    uint parent;
                    var instance = new StringBuilder(1024);
                    // If the parent cannot be resolved the interface is skipped, since it cannot
                    // be tied to a device key.
                    if (CM_Get_Parent(out parent, info.DevInst, 0) != 0 || CM_Get_Device_ID(parent, instance, 1024, 0) != 0) continue;
                    key = instance.ToString().ToUpperInvariant();
                }
                var bytes = new byte[2048];
                var service = "";
                uint type;
                // Property 0x4 is read as the service name, decoded as UTF-16 up to the returned
                // size capped at the buffer, with trailing NULs trimmed; on failure the service
                // stays empty and the device counts as not installed.
                if (SetupDiGetDeviceRegistryProperty(set, ref info, 0x4, out type, bytes, (uint)bytes.Length, out need))
                    service = Encoding.Unicode.GetString(bytes, 0, (int)Math.Min(need, bytes.Length)).TrimEnd('\0');
                uint status, problem;
                // Started requires a successful status query, no problem code and status bit 0x8
                // set.
                var started = CM_Get_DevNode_Status(out status, out problem, info.DevInst, 0) == 0 && problem == 0 && (status & 0x8) != 0;
                var installed = adapter == "CH347"
                    ? service.IndexOf("CH341", StringComparison.OrdinalIgnoreCase) >= 0 || service.IndexOf("CH347", StringComparison.OrdinalIgnoreCase) >= 0
                    : service.Equals("WinUSB", StringComparison.OrdinalIgnoreCase);
                // Only one interface counts: for a CH347 the "&MI_02" interface bound to a
                // CH341/CH347 service marks its parent key ready; a plain single-interface node
                // counts by itself.
                if (started && installed && (!multiInterface || value.Contains(adapter == "CH347" ? "&MI_02" : "&MI_00")))
                    ready.Add(key);
                // Later nodes with the same key overwrite earlier ones.
                if (!multiInterface) devices[key] = new ReaderPortDevice { Key = key, Adapter = adapter };
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        // Readiness is applied after the loop because an interface may be enumerated before or
        // after its parent.
        foreach (var entry in devices.Values) entry.Ready = ready.Contains(entry.Key);
        return devices.Values.ToList();
    }

    /// <summary>
    /// Opens the manifest and every listed file under the prefix for reading with read-only
    /// sharing, so other opens for writing fail while the streams are held; the caller owns and
    /// disposes the returned streams.
    /// </summary>
    private List<FileStream> HoldPackage(string prefix)
    {
        var held = new List<FileStream>();
        try
        {
            var manifestPath = Path.Combine(root, "driver-manifest.json");
            var manifestStream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            held.Add(manifestStream);
            // Manifests over 1 MiB (1048576 bytes) are rejected before parsing.
            if (manifestStream.Length > 1048576)
                throw new InvalidDataException("驱动清单超出范围。");
            Dictionary<string, string> manifest;
            // leaveOpen is true so the manifest stream stays held after reading.
            using (var reader = new StreamReader(manifestStream, Encoding.UTF8, true, 1024, true))
                manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
            if (manifest == null)
                throw new InvalidDataException("驱动清单无效。");
            foreach (var file in manifest.Keys.Where(n => n.StartsWith(prefix, StringComparison.Ordinal)))
            {
                var path = Path.GetFullPath(Path.Combine(root, file.Replace('/', Path.DirectorySeparatorChar)));
                // Resolved paths must stay under root plus a separator; with root C:\App, an entry
                // "driver/../../x" resolves to C:\x and is rejected.
                if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("驱动路径无效。");
                held.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            return held;
        }
        catch
        {
            // On any failure, close everything opened so far before rethrowing.
            foreach (var file in held) file.Dispose();
            throw;
        }
    }

    private string VerifyPackage(string relative)
    {
        // The prefix follows the requested path; anything not under the rs232 folder must be under
        // the ch347 folder, so "driver/other/x" is rejected next.
        var expectedPrefix = relative.StartsWith("driver/rs232/", StringComparison.Ordinal)
            ? "driver/rs232/"
            : "driver/ch347/";
        if (!relative.StartsWith(expectedPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("驱动类型无效。");
        // The manifest is read again from disk on every call and must list the requested path.
        var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "driver-manifest.json")));
        if (manifest == null || !manifest.ContainsKey(relative))
            throw new InvalidDataException("内置驱动清单不完整，请重新下载读取器。");
        foreach (var file in manifest.Where(x => x.Key.StartsWith(
            expectedPrefix,
            StringComparison.Ordinal)))
        {
            var path = Path.GetFullPath(Path.Combine(root, file.Key.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("驱动路径无效。");
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // Lowercase hex without dashes, compared exactly, so a manifest hash in uppercase
                // would not match.
                var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (hash != file.Value) throw new InvalidDataException("内置驱动校验失败，请重新下载读取器。");
            }
        }
        // Returns the absolute path of the requested file once every file under its prefix has
        // matched.
        return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Shell execution with the "runas" verb asks Windows for elevation; declining surfaces as a
    /// Win32Exception, which Ensure handles, and the task blocks a pool thread until the process
    /// exits.
    /// </summary>
    private static Task<int> RunElevated(string executable, string args, bool interactive)
    {
        return Task.Run(() =>
        {
            using (var process = Process.Start(new ProcessStartInfo(executable, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(executable),
                WindowStyle = interactive ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
            }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        });
    }
}
