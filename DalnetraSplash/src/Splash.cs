/*
 * Shows a borderless animated splash window for the game process whose id is the only argument,
 * until that process exits, the named event for that id is signalled, ten minutes pass, or the
 * user clicks or presses Escape. A background thread copies each nonblank line from standard input
 * into a shared volatile status string, which the paint routine draws as a caption. A UI timer
 * checks the close conditions roughly thirty times a second, keeps the window topmost only while a
 * game window has focus, and requests a repaint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Dalnetra.Startup;

internal sealed class Splash : Form {

	private readonly Process game;
	private readonly EventWaitHandle ready;
	private readonly Stopwatch elapsed = Stopwatch.StartNew();
	private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
	private readonly Bitmap backdrop;
	/// <summary>
	/// Written by the reader thread and read during painting on the UI thread, so it is volatile.
	/// </summary>
	private volatile string status = "Iniciando BepInEx…";

	private static readonly Color Brass = Color.FromArgb(0xDC, 0xC1, 0x8A);

	private static readonly Color Forest = Color.FromArgb(0x15, 0x28, 0x23);

	[DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
	[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

	private Splash(Process owner, EventWaitHandle signal) {
		this.game = owner;
		this.ready = signal;
		// The backdrop is copied into a new Bitmap, so it stays valid after the stream and the
		// source image are disposed.
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("fjord.jpg"))
		using (var image = Image.FromStream(stream))
			backdrop = new Bitmap(image);
		Text = "Dalnetra MMO"; BackColor = Forest; ClientSize = new Size(768, 432);
		FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen; DoubleBuffered = true;
		// Background thread, so a blocked read of standard input never keeps the process alive
		// after the form closes.
		var reader = new Thread(ReadLog) { IsBackground = true }; reader.Start();
		timer.Interval = 33;
		timer.Tick += (s, e) => {
			// WaitOne(0) polls the event without blocking the UI thread.
			if (game.HasExited || ready.WaitOne(0) || elapsed.Elapsed.TotalMinutes > 10) { Close(); return; }
			GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
			var gameInFront = pid == (uint)game.Id;
			// TopMost is only assigned when it changes, so the window is not restyled on every
			// tick.
			if (TopMost != gameInFront) TopMost = gameInFront;
			Invalidate();
		};
		timer.Start();
		MouseClick += (s, e) => Close();
		KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
	}

	private void ReadLog() {
		try {
			// The loop ends when input is closed, and the last nonblank line stays as the status.
			using (var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8)) {
				string line;
				while ((line = input.ReadLine()) != null) if (!string.IsNullOrWhiteSpace(line)) status = line;
			}
		} catch (IOException) {}
	}

	protected override bool ShowWithoutActivation => true;
	protected override CreateParams CreateParams {
		get {
			var p = base.CreateParams;
			// Sets an extended window style bit alongside ShowWithoutActivation.
			p.ExStyle |= 0x08000000;
			return p;
		}
	}

	protected override void OnPaint(PaintEventArgs e) {
		var graphics = e.Graphics;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		var seconds = elapsed.Elapsed.TotalSeconds;
		var width = ClientSize.Width; var height = ClientSize.Height;
		// The sine keeps scale between 1.002 and 1.038; at width 768 the image is at most 797
		// wide, drawn about 14 pixels left of the edge so it stays centred.
		var scale = 1.02f + 0.018f * (float)Math.Sin(seconds * 0.23);
		var title = new Font("Georgia", 33F, FontStyle.Regular);
		try {
		using var caption = new Font("Segoe UI", 10F);
		var imageWidth = (int)(width * scale);
		var imageHeight = (int)(height * scale);
		graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
		graphics.DrawImage(backdrop, (width - imageWidth) / 2, (height - imageHeight) / 2, imageWidth, imageHeight);
		var bottom = new Rectangle(0, height / 2, width, height - height / 2);
		using (var fade = new LinearGradientBrush(bottom, Color.Transparent, Color.FromArgb(226, 4, 14, 19), 90f))
			graphics.FillRectangle(fade, bottom);
		for (var i = 0; i < 24; i++) {
			var x = (float)((i * 131 + 9 * Math.Sin(seconds * 0.4 + i)) % width);
			// Each mote rises at 3 to 6 pixels per second and wraps back to the bottom.
			var y = height - (float)((i * 47 + seconds * (3 + i % 4)) % height);
			var alpha = (int)(45 + 54 * (0.5 + 0.5 * Math.Sin(seconds + i)));
			using (var dust = new SolidBrush(Color.FromArgb(alpha, 230, 213, 159)))
				graphics.FillEllipse(dust, x, y, 2F, 2F);
		}
		TextRenderer.DrawText(graphics, "A R A N T E L", title, new Rectangle(0, 263, width, 76), Brass,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		using (SolidBrush shadow = new SolidBrush(Color.FromArgb(94, 180, 159, 105)), line = new SolidBrush(Brass)) {
			graphics.FillRectangle(shadow, width / 2 - 114, 359, 228, 2);
			// Movement runs from 0 to 184, which equals the 228-wide track minus the 44-wide bar,
			// so the bar sweeps within the track.
			var movement = (float)((1.0 - Math.Cos(seconds * 1.35)) * 0.5) * 184F;
			graphics.FillRectangle(line, width / 2 - 114 + movement, 359F, 44F, 2F);
		}
		TextRenderer.DrawText(graphics, status, caption, new Rectangle(26, 372, width - 52, 29), Color.Gainsboro,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
			TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
		base.OnPaint(e);
		} finally { title.Dispose(); }
	}

	protected override void Dispose(bool disposing) {
		// game and ready are owned by Main's using blocks, so they are not disposed here.
		if (disposing) { timer.Dispose(); backdrop.Dispose(); }
		base.Dispose(disposing);
	}

	[STAThread]
	private static void Main(string[] args) {
		// A missing or non-integer argument exits without showing anything.
		if (args.Length != 1 || !int.TryParse(args[0], out var pid)) return;
		try {
			using (var owner = Process.GetProcessById(pid))
			using (var signal = new EventWaitHandle(false, EventResetMode.ManualReset, $"Local\\DalnetraReady-{pid}")) {
				Application.EnableVisualStyles();
				using (var splash = new Splash(owner, signal)) Application.Run(splash);
			}
		} catch (ArgumentException) {}
	}
}
