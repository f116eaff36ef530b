/*
 * Sets up a temporary root with two driver files under driver/ch347 and a manifest that maps their
 * relative paths to hashes, then builds a ReaderPortDrivers over hooks the tests control. The scan
 * hook returns the one mutable port. The installer hook records each command line and marks the
 * port ready only when exitCode is 0. The wait hook completes at once, and the signature hook
 * accepts only paths ending in CH341WDM.CAT. Each test changes the files, the port or exitCode,
 * then calls Ensure or the driver route and checks the error and the recorded installs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

/// <summary>The driver install, with the device's part (USB scan, elevated installer, signature check) played here.</summary>
public class DriverTests {
    private readonly string root = StartTests.TempFolder();
    private readonly List<string> installs = new List<string>();
    /// <summary>
    /// Tests change Key and Adapter in place, and the scan hook returns this same object, so the
    /// next scan sees the change.
    /// </summary>
    private readonly ReaderPortDevice port = new ReaderPortDevice { Key = "USB\\VID_1A86&PID_55DD\\5&1A2B3C&0&2", Adapter = "CH347" };
    /// <summary>
    /// Starts at 0, so installs succeed unless a test sets another value.
    /// </summary>
    private int exitCode;
    private readonly ReaderPortDrivers drivers;

    public DriverTests() {
        Directory.CreateDirectory(Path.Combine(root, "driver", "ch347"));
        var manifest = new Dictionary<string, string>();
        foreach (string name in new[] { "CH341WDM.CAT", "CH341WDM.INF" }) {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes("driver file " + name);
            File.WriteAllBytes(Path.Combine(root, "driver", "ch347", name), bytes);
            // Keys are relative paths with forward slashes, and values are hashes of the bytes
            // just written, so the files start out matching.
            manifest["driver/ch347/" + name] = FirmwareImage.Hash(bytes, bytes.Length);
        }
        File.WriteAllText(Path.Combine(root, "driver-manifest.json"), CloudWorkflowClient.Json().Serialize(manifest));
        drivers = new ReaderPortDrivers(root, () => new List<ReaderPortDevice> { port },
            (executable, arguments, interactive) => { installs.Add(executable + " " + arguments); port.Ready = exitCode == 0; return Task.FromResult(exitCode); },
            null, milliseconds => Task.FromResult(0), catalog => catalog.EndsWith("CH341WDM.CAT"));
    }

    [Fact]
    public async Task ManualInstallAddsTheVerifiedInfWithPnputil() {
        var api = new CloudWorkflowApi(root, new CloudWorkflowClient(Bench.Identity, Bench.Cloud.PublicKey), null, drivers, Path.Combine(root, "cache"));
        // The route reads the cable from the JSON body, here as a manual install for ch347_jtag.
        var reply = await api.Handle("/api/driver", "POST", "{\"cable\":\"ch347_jtag\"}");
        Assert.Equal(200, reply.Status);
        Assert.Contains("烧录口驱动安装完成，接口已就绪。", reply.Json);
        string inf = Path.Combine(root, "driver", "ch347", "CH341WDM.INF");
        // Exactly one install ran, and its command ends with pnputil adding the manifest-checked
        // INF by its full quoted path.
        Assert.EndsWith("pnputil.exe /add-driver \"" + inf + "\" /install", Assert.Single(installs));
        // The installer hook set Ready because exitCode is 0.
        Assert.True(port.Ready);
    }

    [Fact]
    public async Task ChangedDriverFileIsNeverInstalled() {
        // One appended line changes the INF's hash, so it no longer matches the manifest.
        File.AppendAllText(Path.Combine(root, "driver", "ch347", "CH341WDM.INF"), "\n; changed");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => drivers.Ensure("ch347_jtag", true));
        Assert.Equal("内置驱动校验失败，请重新下载读取器。", error.Message);
        // The hash check fails before the installer hook is reached.
        Assert.Empty(installs);
    }

    [Fact]
    public async Task UnsignedFt232hInstallerIsNeverRunEvenWithAMatchingManifest() {
        // The port now reports the other adapter's ids. The manifest below holds only the
        // installer's true hash, so the hash check passes and the signature hook, which sees a
        // path ending in .exe, is what rejects it.
        port.Key = "USB\\VID_0403&PID_6014\\FT1A2B3C"; port.Adapter = "FT232H";
        Directory.CreateDirectory(Path.Combine(root, "driver", "rs232"));
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes("ft232h installer");
        File.WriteAllBytes(Path.Combine(root, "driver", "rs232", "ft232h-auto.exe"), bytes);
        File.WriteAllText(Path.Combine(root, "driver-manifest.json"), CloudWorkflowClient.Json().Serialize(
            new Dictionary<string, string> { { "driver/rs232/ft232h-auto.exe", FirmwareImage.Hash(bytes, bytes.Length) } }));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => drivers.Ensure("ft232", true));
        Assert.Equal("内置驱动安装组件签名校验未通过，未安装驱动。", error.Message);
        Assert.Empty(installs);
    }

    [Fact]
    public async Task AutomaticInstallIsTriedOncePerAttachedDevice() {
        // The installer hook now returns 1 and leaves the port not ready.
        exitCode = 1;
        // The first automatic attempt runs the installer once and fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => drivers.Ensure("auto", false));
        // A second automatic attempt for the same device key is refused without running the
        // installer, so installs stays at one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => drivers.Ensure("auto", false));
        Assert.Single(installs);
        // A manual install is still allowed, and so is an automatic one after the board is plugged in again.
        await Assert.ThrowsAsync<IOException>(() => drivers.Ensure("auto", true));
        // A changed key makes the port look like a newly attached device.
        port.Key += "X";
        await Assert.ThrowsAsync<IOException>(() => drivers.Ensure("auto", false));
        // One install from the first automatic try, one from the manual call and one after the key
        // change.
        Assert.Equal(3, installs.Count);
    }
}
