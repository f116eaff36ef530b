using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class BackupTests {
    private static Dictionary<string, object> Obj(object value) { return CloudWorkflowClient.Obj(value); }

    [Fact]
    public async Task BackupSavesTheFirmwareWithOneAndWithTwoReads() {
        var bench = new Bench();
        byte[] firmware = Bench.Firmware(Bench.Xc7a35t);
        bench.Board(firmware);
        var state = await bench.Run("backup", 1);
        Assert.Equal("已保存固件 BIN", state["stage"]);
        var saved = Obj(Obj(state["result"])["firmware"]);
        Assert.Equal(Path.Combine(bench.Output, "XGT.bin"), saved["filePath"]);
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(bench.Output, "XGT.bin")));
        var progress = Obj(state["progress"]);
        Assert.Equal(100, Convert.ToDouble(progress["overall"]));

        state = await bench.Run("backup", 1);
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(bench.Output, "XGT_2.bin")));
        state = await bench.Run("backup", 2);
        Assert.Equal(2, Obj(state["result"])["pass"]);
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(bench.Output, "XGT_3.bin")));
        Assert.Equal(2, Obj(state["progress"])["pass"]);
    }
}
