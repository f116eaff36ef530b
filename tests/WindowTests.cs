using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[Collection("windows")]
public class WindowTests {
    [Fact]
    public async Task PageRequestsAreAnsweredInProcess() {
        string root = StartTests.TempFolder();
        var api = new CloudWorkflowApi(root, new CloudWorkflowClient(null, WelraLor.Program.PublicKey), null, null, Path.Combine(root, "cache"));
        using (var page = new HttpClient(new CloudApiTransport(api))) {
            var info = await page.GetAsync("https://reader.local/api/info");
            Assert.Equal(HttpStatusCode.OK, info.StatusCode);
            Assert.Contains("\"reader\":\"0.4.29\"", await info.Content.ReadAsStringAsync());
            var install = await page.PostAsync("https://reader.local/api/start", new StringContent("{\"action\":\"install\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, install.StatusCode);
            Assert.Contains("读取组件已经内置", await install.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await page.GetAsync("https://reader.local/api/start")).StatusCode);
        }
    }

    [Fact]
    public void MinigameOpensOncePerOwnerAndKeepsTheBestDistance() {
        string score = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "香菇头小游戏", "地狱纪录.txt");
        if (File.Exists(score)) File.Delete(score);
        using (var owner = new Form()) {
            owner.Show();
            Form game = ActivationForm.OpenRelief(owner);
            Assert.Same(game, ActivationForm.OpenRelief(owner));
            // One tap starts a run; with no jump the runner meets the first obstacle and the run ends.
            Control scene = game.Controls["relief-scene"];
            scene.GetType().GetMethod("Jump", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scene, null);
            for (int i = 0; i < 600 && !File.Exists(score); i++) { Application.DoEvents(); Thread.Sleep(20); }
            int best = int.Parse(File.ReadAllText(score));
            Assert.True(best > 0);
            game.Close();
            Form again = ActivationForm.OpenRelief(owner);
            Assert.NotSame(game, again);
            Control next = again.Controls["relief-scene"];
            Assert.Equal(best, next.GetType().GetField("bestDistance", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(next));
        }
    }
}
