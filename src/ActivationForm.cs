using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>First-run activation dialog for the redemption code.</summary>
internal class ActivationForm : Form {
  private TextBox input;
  private Label status;
  private Button enter;
  /// <summary>
  /// Cancelled when the form closes and passed to every cloud call, so a pending request can end;
  /// Verify also checks it after each await so a closed form is never given a result.
  /// </summary>
  private readonly CancellationTokenSource stop = new CancellationTokenSource();
  /// <summary>
  /// Guards Verify against re-entry: a second click or Enter press while a request is pending
  /// returns at once.
  /// </summary>
  private bool busy;

  /// <summary>
  /// machine, pub and path are passed unchanged to Verify; path is also the file that the Shown
  /// handler checks and loads at startup.
  /// </summary>
  public ActivationForm(string machine, string pub, string path) {
    // With scaling off, the fixed pixel positions below are used as-is inside the 420x330 client
    // area.
    AutoScaleMode = AutoScaleMode.None;
    MaximizeBox = false;
    MinimizeBox = false;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Microsoft YaHei UI", 10F);
    BackColor = Color.White;
    ForeColor = Color.FromArgb(28, 28, 28);
    ClientSize = new Size(420, 330);
    Text = "香菇头 · 读取器";
    // If the icon cannot be extracted, the form keeps its default icon; the logo below reuses
    // whatever Icon ends up holding.
    try {
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    } catch {}

    // First impression must be the product, not a blank native form.
    BackColor = Color.FromArgb(246, 249, 247);
    try {
      var logo = new PictureBox { Location = new Point(27, 28), Size = new Size(44, 44), SizeMode = PictureBoxSizeMode.Zoom };
      logo.Image = Icon.ToBitmap();
      Controls.Add(logo);
    } catch {}
    Controls.Add(new Label {
      Text = "香菇头读取器",
      Font = new Font(Font.FontFamily, 18, FontStyle.Bold),
      AutoSize = true,
      Location = new Point(82, 28),
      ForeColor = Color.FromArgb(21,43,34)
    });
    Controls.Add(new Label {
      Text = "输入兑换码，开始使用",
      AutoSize = true,
      Location = new Point(83, 61),
      ForeColor = Color.FromArgb(113,129,120),
      Font = new Font(Font.FontFamily, 9F)
    });

    Controls.Add(new Label { Text = "兑换码", AutoSize = true, Location = new Point(25, 112) });
    var reveal = new CheckBox { Text = "显示", AutoSize = true, Location = new Point(337, 111), TabIndex = 1 };
    Controls.Add(reveal);
    // The code is masked by default and only the reveal checkbox unmasks it; TabIndex 0 gives it
    // first focus, and MaxLength caps pasted text at 100 characters.
    input = new TextBox {
      Name = "redeem-code",
      UseSystemPasswordChar = true,
      AutoSize = false,
      MaxLength = 100,
      Location = new Point(27, 143),
      Size = new Size(366, 38),
      BorderStyle = BorderStyle.FixedSingle,
      TabIndex = 0,
    };
    Controls.Add(input);

    enter = new Button {
      Text = "验证并打开",
      Location = new Point(27, 201),
      Size = new Size(366, 45),
      FlatStyle = FlatStyle.Flat,
      BackColor = Color.FromArgb(7, 152, 93),
      ForeColor = Color.White,
      Cursor = Cursors.Hand,
      TabIndex = 2,
      Font = new Font(Font.FontFamily, 11F, FontStyle.Bold),
    };
    enter.FlatAppearance.BorderSize = 0;
    enter.FlatAppearance.MouseOverBackColor = Color.FromArgb(5,133,81);
    Controls.Add(enter);
    status = new Label {
      Text = "验证成功后，下次打开无需重复输入。",
      Location = new Point(27, 264),
      Size = new Size(366, 50),
      ForeColor = Color.FromArgb(113,129,120),
      Font = new Font(Font.FontFamily, 9F)
    };
    Controls.Add(status);

    reveal.CheckedChanged += delegate { input.UseSystemPasswordChar = !reveal.Checked; };
    // A button click always takes the typed-code path (resume false), which sends input.Text to
    // CloudLogin.Login.
    enter.Click += async delegate { await Verify(machine, pub, path, false); };
    // Enter in the text box clicks this button, so keyboard submits go through the same busy guard
    // as clicks.
    AcceptButton = enter;
    // At startup, a saved file that passes the local LicenseCore check is sent for a cloud resume
    // without waiting for input; a missing or failing file, or any exception while loading, falls
    // through to focusing the input.
    Shown += async delegate {
      try {
        if (File.Exists(path)) {
          var saved = CloudLogin.Load(path);
          if (LicenseCore.Verify(saved, machine, pub)) {
            // Do not leave a trusted machine on a dead screen while we check the cloud.
            await Verify(machine, pub, path, true);
            // Skipping the focus here is fine because Verify refocuses the input when a resume
            // finishes without closing the form.
            return;
          }
        }
      } catch {}
      input.Focus();
    };
    // Cancelling first lets an in-flight Verify see the request as abandoned; clearing the box
    // drops the typed code from the control.
    FormClosed += delegate {
      stop.Cancel();
      input.Clear();
    };
  }

  /// <summary>
  /// Locks the inputs, runs either Resume (reloading the saved file) or Login (typed code), and on
  /// success sets DialogResult to OK, which closes the dialog when it is shown modally; any failure
  /// is shown in the status label instead.
  /// </summary>
  private async Task Verify(string machine, string pub, string path, bool resume) {
    // Handlers can still fire after the form is closed and disposed, so this returns before
    // touching disposed controls.
    if (busy || IsDisposed) return;
    busy = true;
    enter.Enabled = false;
    input.Enabled = false;
    status.Text = resume ? "正在云端验证已保存的授权…" : "正在云端验证兑换码…";
    try {
      if (resume) await CloudLogin.Resume(CloudLogin.Load(path), machine, pub, path, stop.Token);
      else await CloudLogin.Login(input.Text, machine, pub, path, stop.Token);
      // After the await the user may already have closed the form; then no result is set.
      if (!IsDisposed && !stop.IsCancellationRequested) {
        input.Clear();
        status.Text = "兑换码验证成功，正在进入…";
        DialogResult = DialogResult.OK;
      }
    } catch (OperationCanceledException) {
      // A cancellation that was not caused by closing the form is reported as a timeout; one
      // caused by closing shows nothing.
      if (!IsDisposed && !stop.IsCancellationRequested) status.Text = "连接超时，请检查网络后重试。";
    } catch (Exception error) {
      // Network failures get a fixed connection message; any other exception's own Message is
      // shown as-is.
      if (!IsDisposed) status.Text = error is System.Net.Http.HttpRequestException
        ? "无法连接官网，请检查网络后重试。" : error.Message;
    } finally {
      // On a disposed form busy stays true, which keeps any later Verify call returning early.
      if (!IsDisposed) {
        busy = false; enter.Enabled = true; input.Enabled = true;
        // After a failed resume the user is left at the code box to type a code by hand.
        if (resume) input.Focus();
      }
    }
  }

  /// <summary>A small, locally drawn jumping minigame.</summary>
  private sealed class ReliefScene : Control {
    /// <summary>
    /// The tick only triggers Advance; motion is computed from clock time, so uneven tick spacing
    /// does not change game speed.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 10 };
    private readonly Font captionFont = new Font("Microsoft YaHei UI", 8F);
    private readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// A GUID-based seed differs even between scenes created at the same instant.
    /// </summary>
    private readonly Random random = new Random(Guid.NewGuid().GetHashCode());
    /// <summary>
    /// Ground specks: X (0..371) is a scroll phase and Y (4..14) the depth below the ground line.
    /// </summary>
    private readonly Point[] flecks = new Point[20];
    /// <summary>
    /// Static so background saves from every scene in the process are serialized.
    /// </summary>
    private static readonly object scoreSync = new object();
    private string scorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "香菇头小游戏", "地狱纪录.txt");
    private int bestDistance;
    /// <summary>
    /// jumpQueuedUntil is the game time until which an early tap still fires a jump; failedAt is
    /// the clock time of the last crash, or -1.
    /// </summary>
    private double runDistance, runSeconds, jumpQueuedUntil = -1, failedAt = -1;
    private bool playing, gameOver;
    private long frameCount;
    /// <summary>
    /// last is the previous frame's clock time, elapsed is scaled game time, offset is total scroll
    /// distance, and obstacle X values are control pixels.
    /// </summary>
    private double last, elapsed, offset, jumpTime = -1, jumpLength = 1.1, jumpHeight = 52, obstacleX = 290, nextObstacleX = 500, speed = 160;
    private double blinkAt = 2, blinkUntil;
    /// <summary>
    /// Kinds 0..3 select the shape in DrawObstacle; kind 3 is a pair of blocks 70 px apart.
    /// </summary>
    private int obstacleKind, obstacleHeight = 14, nextObstacleKind = 1, nextObstacleHeight = 12;
    /// <summary>
    /// Double buffering with user paint avoids flicker, and Selectable lets the scene take focus so
    /// it receives Space.
    /// </summary>
    public ReliefScene() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
        ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.White; TabStop = false; Cursor = Cursors.Hand;
      AccessibleName = "小蘑菇跳一跳，点击也能跳";
      bestDistance = ReadBest(scorePath);
      for (int i = 0; i < flecks.Length; i++)
        flecks[i] = new Point(random.Next(372), random.Next(4, 15));
      timer.Tick += delegate { Advance(); };
      // last is reset before restarting, so time spent hidden is not fed into the next frame's dt.
      VisibleChanged += delegate {
        if (Visible) { last = clock.Elapsed.TotalSeconds; clock.Start(); timer.Start(); }
        else { timer.Stop(); clock.Stop(); }
      };
      MouseDown += delegate { Focus(); Jump(); };
    }
    /// <summary>
    /// Starts the clock, and the timer if already visible, resetting last the same way as
    /// VisibleChanged does.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      last = clock.Elapsed.TotalSeconds; clock.Start();
      if (Visible) timer.Start();
    }
    /// <summary>
    /// While idle or after a crash, a tap only starts a fresh run; during a run it jumps if
    /// grounded, or otherwise queues a jump for 0.16 game seconds.
    /// </summary>
    internal void Jump() {
      if (!playing || gameOver) {
        playing = true; gameOver = false; // Opening the window is not, by itself, a jump.
        runDistance = 0; runSeconds = 0; speed = 186; obstacleX = Width + 50;
        // E.g. with Width 372: obstacleX is 422, speed*1.35 is 251, so the next obstacle lands at
        // 673..702.
        nextObstacleX = obstacleX + (int)(speed * 1.35) + random.Next(30);
        obstacleHeight = 34; nextObstacleHeight = 36;
        obstacleKind = 0; nextObstacleKind = 1;
        jumpTime = -1; jumpQueuedUntil = -1;
        return;
      }
      if (jumpTime < 0) { jumpTime = 0; jumpLength = 0.94; jumpHeight = 54; } // fast enough to land clearly
      else jumpQueuedUntil = elapsed + 0.16; // short early-tap window
    }
    /// <summary>
    /// Marking Space as an input key makes it reach OnKeyDown instead of being preprocessed.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) { return (keyData & Keys.KeyCode) == Keys.Space || base.IsInputKey(keyData); }
    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.KeyCode == Keys.Space) { Jump(); e.SuppressKeyPress = true; }
      base.OnKeyDown(e);
    }
    /// <summary>
    /// A missing, unreadable, non-numeric or negative file yields 0; larger values are clamped to
    /// 100000000.
    /// </summary>
    private static int ReadBest(string path) {
      try { int value; return int.TryParse(File.ReadAllText(path), out value) && value >= 0
        ? Math.Min(value, 100000000) : 0; } catch { return 0; }
    }
    /// <summary>
    /// The in-memory best is updated at once; the disk write happens on a worker thread and only
    /// when the run beats the previous best.
    /// </summary>
    private void SaveBest() {
      int candidate = Math.Max(bestDistance, (int)Math.Min(runDistance, 100000000));
      if (candidate <= bestDistance) return;
      bestDistance = candidate;
      string path = scorePath;
      // Never block painting or close behind a slow/locked profile volume. The
      // best-effort UI already has the new value; this worker only tries to
      // merge into an existing larger file and persist it.
      Task.Run(delegate {
        lock (scoreSync) {
          // The temporary file sits next to the target so File.Replace and File.Move stay on one
          // volume.
          string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
          try {
            // Re-reading the file means a larger record written by another process is never
            // overwritten with a smaller one.
            int onDisk = ReadBest(path);
            if (onDisk >= candidate) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(temporary, candidate.ToString(CultureInfo.InvariantCulture));
            // File.Replace needs an existing destination, so a first save uses Move instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
          } catch {
            // Best record may stay session-local; that never blocks the task.
          } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch {} }
        }
      });
    }
    private void Advance() {
      frameCount++;
      // Each frame advances by measured time, not by a fixed step.
      double now = clock.Elapsed.TotalSeconds;
      // Slightly speed the content only; every frame uses elapsed time.
      double dt = Math.Min(0.06, now - last) * 1.4; last = now; elapsed += dt;
      // The 3-second wait uses real clock time, matching the countdown in OnPaint; afterwards the
      // scene falls back to the slower demo with low obstacles.
      if (gameOver && failedAt >= 0 && now - failedAt >= 3) {
        gameOver = false; playing = false; runDistance = 0; runSeconds = 0; speed = 160;
        obstacleX = Width + 40; nextObstacleX = obstacleX + 215; obstacleHeight = 14;
        nextObstacleHeight = 12;
        obstacleKind = random.Next(3); nextObstacleKind = random.Next(3);
        jumpTime = -1; jumpQueuedUntil = -1; failedAt = -1;
      }
      if (!gameOver) {
        if (playing) {
          runSeconds += dt;
          // Speed climbs 18 px/s per run second from 186 and caps at 260 after about 4.1 s.
          speed = 186 + Math.Min(74, runSeconds * 18);
          // 20 px count as one metre, e.g. 9.3 m per game second at 186 px/s.
          runDistance += speed * dt / 20.0;
        }
        offset += speed * dt; obstacleX -= speed * dt; nextObstacleX -= speed * dt;
        // Once the front obstacle is 90 px past the left edge, the queued one moves to the front
        // and a new one is generated behind it.
        if (obstacleX < -90) {
          obstacleX = nextObstacleX; obstacleHeight = nextObstacleHeight; obstacleKind = nextObstacleKind;
          // E.g. at speed 260 after 3 run seconds: 351 - 36 = 315 px plus 0..35; the demo always
          // uses 215.
          int gap = playing ? (int)(speed * 1.35) - (int)Math.Min(36, runSeconds * 12) : 215;
          nextObstacleX = obstacleX + gap + random.Next(36);
          // Pairs (kind 3) appear only in play; heights are 34..40 in play, 10..17 in the demo,
          // and pairs are always 24.
          nextObstacleKind = random.Next(playing ? 4 : 3);
          nextObstacleHeight = nextObstacleKind == 3 ? 24 : random.Next(playing ? 34 : 10, playing ? 41 : 18);
          if (!playing) speed = 156 + random.Next(15);
        }
        // In the demo, hop automatically a little before reaching the obstacle,
        // with slightly randomized motion.
        if (!playing && jumpTime < 0 && obstacleX < 94 && obstacleX > 58) {
          jumpTime = 0; jumpLength = 0.88 + random.NextDouble() * .10; jumpHeight = 49 + random.NextDouble() * 5;
        }
      }
      if (jumpTime >= 0) { jumpTime += dt; if (jumpTime >= jumpLength) jumpTime = -1; }
      // An early tap made within 0.16 game seconds before landing starts the next jump on the
      // landing frame.
      if (playing && !gameOver && jumpTime < 0 && elapsed < jumpQueuedUntil) {
        jumpTime = 0; jumpQueuedUntil = -1; jumpLength = 0.94; jumpHeight = 54;
      }
      // The runner occupies x 52..80; each block counts as 15 px wide, and a pair's second block
      // is tested at +70.
      bool overlapping = obstacleX < 80 && obstacleX + 15 > 52;
      if (obstacleKind == 3) overlapping = overlapping || (obstacleX + 70 < 80 && obstacleX + 85 > 52);
      if (playing && !gameOver && overlapping) {
        double normalized = jumpTime < 0 ? 0 : jumpTime / jumpLength;
        // Parabolic height peaking at jumpHeight when normalized is 0.5; e.g. h 54, n 0.25 gives
        // 40.5, which clears a 36 px obstacle whose threshold is 35.
        double height = jumpTime < 0 ? 0 : 4 * jumpHeight * normalized * (1 - normalized);
        if (height < Math.Max(6, obstacleHeight - 1)) {
          gameOver = true; failedAt = now; SaveBest();
        }
      }
      // Blinks last 0.12 game seconds and recur every 2..6 seconds.
      if (elapsed > blinkAt) { blinkUntil = elapsed + 0.12; blinkAt = elapsed + 2 + random.NextDouble() * 4; }
      Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.None;
      // The ground line is 14 px above the bottom edge; the specks are drawn in that strip below
      // it.
      int ground = Height - 14;
      using (Pen pen = new Pen(Color.FromArgb(28, 28, 28), 2)) {
        g.DrawLine(pen, 0, ground, Width, ground);
        foreach (Point fleck in flecks) {
          // Specks scroll at 0.72 of the obstacle speed; the C# remainder can be negative, so
          // Width is added back.
          int x = (int)((fleck.X - offset * .72) % Width); if (x < 0) x += Width;
          g.FillRectangle(Brushes.Black, x, ground + fleck.Y, 2 + fleck.X % 6, 1);
        }
        DrawObstacle(g, pen, (int)obstacleX, ground, obstacleHeight, obstacleKind);
        DrawObstacle(g, pen, (int)nextObstacleX, ground, nextObstacleHeight, nextObstacleKind);

        // Original, non-branded runner: a solid body and a one-pixel eye blink.
        double t = jumpTime < 0 ? 0 : jumpTime / jumpLength;
        // Uses the same parabola as the collision test, so the drawn height matches the hit check.
        int bodyY = jumpTime < 0 ? 0 : (int)(4 * jumpHeight * t * (1 - t));
        int dy = ground - 28 - bodyY;
        int bx = 49;
        int spriteBob = jumpTime < 0 ? (int)(Math.Sin(elapsed * 12) * 1.2) : 0;
        dy += spriteBob;
        // Body, then the mushroom-cap silhouette.
        g.FillRectangle(Brushes.White, bx + 8, dy + 15, 15, 11);
        g.DrawRectangle(pen, bx + 8, dy + 15, 15, 11);
        Point[] cap = { new Point(bx, dy + 16), new Point(bx + 2, dy + 8), new Point(bx + 8, dy + 2),
          new Point(bx + 16, dy), new Point(bx + 25, dy + 3), new Point(bx + 31, dy + 10),
          new Point(bx + 32, dy + 16) };
        g.FillPolygon(Brushes.White, cap); g.DrawPolygon(pen, cap);
        g.FillRectangle(Brushes.Black, bx + 8, dy + 8, 4, 3);
        g.FillRectangle(Brushes.Black, bx + 20, dy + 5, 3, 4);
        if (elapsed < blinkUntil) {
          g.DrawLine(pen, bx + 12, dy + 20, bx + 15, dy + 20);
          g.DrawLine(pen, bx + 19, dy + 20, bx + 22, dy + 20);
        } else {
          g.FillRectangle(Brushes.Black, bx + 12, dy + 19, 2, 3);
          g.FillRectangle(Brushes.Black, bx + 19, dy + 19, 2, 3);
        }
        // Legs alternate every eighth of a game second while running and stay spread during a
        // jump.
        int legFrame = jumpTime >= 0 ? 3 : (((int)(elapsed * 8)) % 2 == 0 ? 0 : 3);
        g.DrawLine(pen, bx + 10, dy + 28, bx + 14 - legFrame, dy + 28); // tiny running legs
        g.DrawLine(pen, bx + 20, dy + 28, bx + 24 + legFrame, dy + 28);
        if (jumpTime >= 0 && t < .18) { // short puff after takeoff
          g.DrawLine(pen, 37, ground - 1, 41, ground - 4);
          g.DrawLine(pen, 33, ground - 7, 37, ground - 7);
        }
      }

      TextRenderer.DrawText(g, playing ? "地狱 · 本次 " + (int)runDistance + " m" : "地狱 · 点击 / 空格开始", captionFont, new Point(0, 2), Color.FromArgb(100, 100, 100), Color.White);
      // Showing the larger of the stored best and the current run lets the record rise live before
      // SaveBest runs.
      TextRenderer.DrawText(g, "最远 " + Math.Max(bestDistance, (int)runDistance) + " m", captionFont,
        new Rectangle(Width - 115, 1, 115, 18), Color.FromArgb(100, 100, 100), TextFormatFlags.Right);
      if (gameOver) TextRenderer.DrawText(g, "点击/空格重开 · " +
        Math.Max(0, (int)Math.Ceiling(3 - (clock.Elapsed.TotalSeconds - failedAt))) + " 秒后演示", captionFont,
        new Rectangle(118, 40, Width - 120, 24), Color.Black, Color.White,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    /// <summary>
    /// Kind 3 draws two blocks, 0 a spiked block, 1 a rock and any other value a branch; only kinds
    /// 0 and 3 use the full height, and kind 1 is drawn 17 px wide although collision counts 15.
    /// </summary>
    private static void DrawObstacle(Graphics g, Pen pen, int x, int ground, int height, int kind) {
      if (kind == 3) { // paired short cacti, still within jump range
        g.DrawRectangle(pen, x, ground - height, 13, height);
        g.DrawRectangle(pen, x + 70, ground - height, 13, height);
        return;
      }
      if (kind == 0) { // tough cactus with a spike
        g.DrawRectangle(pen, x, ground - height, 13, height);
        g.DrawLine(pen, x + 5, ground - height + 5, x + 9, ground - height + 5);
      } else if (kind == 1) { // rock, wider but as jumpable as the cactus
        g.DrawLines(pen, new[] { new Point(x, ground), new Point(x + 2, ground - height + 5),
          new Point(x + 9, ground - height), new Point(x + 17, ground - 5), new Point(x + 17, ground) });
      } else { // dead branch
        g.DrawLine(pen, x + 8, ground, x + 8, ground - height);
        g.DrawLines(pen, new[] { new Point(x + 2, ground - 8), new Point(x + 2, ground - 14),
          new Point(x + 8, ground - 10), new Point(x + 14, ground - 16), new Point(x + 14, ground - 10) });
      }
    }
    protected override void Dispose(bool disposing) {
      // Saving on dispose records a run still in progress when the window closes.
      if (disposing) { timer.Stop(); timer.Dispose(); clock.Stop(); captionFont.Dispose(); SaveBest(); }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// An existing undisposed window with the same Name among the owner's forms is reused, so
  /// repeated calls never stack windows.
  /// </summary>
  internal static Form OpenRelief(Form owner) {
    foreach (Form open in owner.OwnedForms)
      if (open.Name == "shroom-relief" && !open.IsDisposed) { open.Show(); open.BringToFront(); return open; }
    var window = new Form {
      Name = "shroom-relief", Text = "香菇头 · 玩一会儿", ClientSize = new Size(420, 258),
      BackColor = Color.White, ForeColor = Color.FromArgb(28, 28, 28),
      Font = new Font("Microsoft YaHei UI", 10F), AutoScaleMode = AutoScaleMode.None,
      FormBorderStyle = FormBorderStyle.FixedToolWindow, MaximizeBox = false, MinimizeBox = false,
      ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, KeyPreview = true,
      Icon = owner.Icon,
    };
    var scene = new ReliefScene { Name = "relief-scene", Location = new Point(24, 70), Size = new Size(372, 118) };
    window.Controls.Add(new Label { Text = "歇一会儿，跳两下", Font = new Font(window.Font.FontFamily, 18, FontStyle.Bold), AutoSize = true, Location = new Point(22, 20) });
    window.Controls.Add(scene);
    window.Controls.Add(new Label { Text = "点击或空格开始 / 跳跃，关闭小窗不影响任务。", Font = new Font(window.Font.FontFamily, 9F), ForeColor = Color.DimGray, Location = new Point(22, 210), Size = new Size(376, 40) });
    // With KeyPreview on, Space reaches this handler whichever control has focus.
    window.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Space) { scene.Jump(); e.SuppressKeyPress = true; } };
    // The window goes 8 px right of the owner; if that overflows, it is pinned 12 px inside the
    // working area's right edge, and its top is clamped to the area.
    var area = Screen.FromControl(owner).WorkingArea;
    int left = owner.Right + 8;
    if (left + window.Width > area.Right) left = area.Right - window.Width - 12;
    window.Location = new Point(Math.Max(area.Left, left), Math.Max(area.Top + 8, Math.Min(owner.Top + 20, area.Bottom - window.Height)));
    window.Opacity = owner.Opacity;
    // Showing with an owner puts the window in OwnedForms, where the reuse check above finds it.
    window.Show(owner);
    return window;
  }
}
