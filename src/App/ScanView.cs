/*
 * Draws a full-window animated screen with two phases: a timed intro where lines are revealed and
 * typed, then a scan dashboard with a radar gauge, a list of per-row check results, a note card
 * and purchase or fault controls. A Stopwatch drives every animation, and a 33 ms Windows Forms
 * timer invalidates the control so OnPaint can redraw from the elapsed time. The intro ends when
 * its scripted duration runs out, when the user clicks, or when Finish is called. The owner
 * changes the public fields and then calls UpdateState or SetMode so that child-control visibility
 * and layout are recomputed. Background bitmaps are cached per size and rebuilt lazily after a
 * resize.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// Owner-drawn control. All painting happens in OnPaint, and the embedded child controls are
	/// only shown, hidden and positioned by UpdateState and LayoutControls.
	/// </summary>
	internal sealed class ScanView : System.Windows.Forms.Control
	{
		/// <summary>
		/// Per-row result state. It picks the row's dot and detail colour in PaintScan: Pending is
		/// drawn muted with a placeholder detail, Busy blinks every 500 ms, and rows in any state
		/// other than Pending feed the ticker.
		/// </summary>
		public enum Mark
		{
			Pending,
			Busy,
			Ok,
			Warn,
			Bad,
			Info
		}

		/// <summary>
		/// Screen mode after the intro. It selects the mode chip text, the headline colour, the
		/// ticker label and alert colour, and which buttons UpdateState shows.
		/// </summary>
		public enum Mode
		{
			Scan,
			Fault,
			Buy,
			Granted,
			Unsupported
		}

		/// <summary>
		/// One check line in the rows card. The owner mutates its fields directly, and the next
		/// timer-driven repaint picks the change up.
		/// </summary>
		public sealed class Row
		{
			public string Title;

			public ScanView.Mark State;

			public string Detail = Localization.Strings.J();

			/// <summary>
			/// PaintScan reveals Detail gradually over 320 ms after this time. With the default
			/// MinValue, the elapsed time is huge, so the full text shows at once.
			/// </summary>
			public DateTime StartedAt = DateTime.MinValue;
		}

		/// <summary>
		/// Built once from the constructor titles. The row count fixes the height of the rows card,
		/// which is 42 plus 30 per row plus 8.
		/// </summary>
		public readonly ScanView.Row[] Rows;

		public string Headline;

		public Color HeadlineColor;

		public string Note;

		public Color NoteColor;

		public bool IsFlagged;

		public bool IsFailed;

		public string GaugeLabel;

		/// <summary>
		/// Assigning this directly skips UpdateState, so use SetMode when button visibility must
		/// follow.
		/// </summary>
		public ScanView.Mode CurrentMode;

		private static readonly Color CardFill;

		private static readonly Color PanelBack;

		private static readonly Color BorderColor;

		private static readonly Color BorderStrong;

		private static readonly Color BuyButtonBack;

		private static readonly Color BuyButtonText;

		public readonly CodeEntryBox CodeBox;

		public readonly RoundButton PrimaryButton;

		public readonly RoundButton SecondaryButton;

		public readonly RoundButton TertiaryButton;

		public readonly RoundButton FaultButton;

		public readonly Label HintLabel;

		/// <summary>
		/// Both line sets are filled in the static constructor. Their lengths drive the intro
		/// timing computed in IntroDuration and TotalIntroDuration.
		/// </summary>
		private static readonly string[] IntroLines;

		private static readonly string[] TypedLines;

		private readonly System.Windows.Forms.Timer animationTimer;

		private readonly Stopwatch clock;

		/// <summary>
		/// 0 while the intro plays and 1 after CompleteIntro; no other value is ever assigned.
		/// </summary>
		private int phase;

		/// <summary>
		/// Stopwatch seconds at which the intro completed; ElapsedSinceFinished measures from here.
		/// </summary>
		private double finishedAt;

		/// <summary>
		/// Milliseconds per revealed character. The three delays are fixed in the constructor and
		/// differ only by the fast flag.
		/// </summary>
		private readonly double introCharDelay;

		private readonly double typeCharDelay;

		private readonly double typeHoldDelay;

		private readonly string versionText;

		/// <summary>
		/// The fault button is shown only when this is set and the mode is Fault.
		/// </summary>
		private bool faultAllowed;

		/// <summary>
		/// Hit-test area for the mode chip. PaintScan rewrites it on every paint, and it stays
		/// empty in Granted mode so clicks there raise nothing.
		/// </summary>
		private Rectangle modeChipBounds;

		/// <summary>
		/// Cached full-size backgrounds, rebuilt in OnPaint after OnResize disposes them.
		/// </summary>
		private Bitmap introBackground;

		private Bitmap scanBackground;

		/// <summary>
		/// Static, so the image resources are loaded only by the first instance and then shared by
		/// all later ones.
		/// </summary>
		private static Image introImage;

		private static Image scanImage;

		private readonly Font brandFont;

		private readonly Font taglineFont;

		private readonly Font sectionFont;

		private readonly Font introFont;

		private readonly Font headlineFont;

		private readonly Font blurbFont;

		private readonly Font monoFont;

		private readonly Font chipFont;

		private readonly Font featureTitleFont;

		private readonly Font smallFont;

		private readonly Font rowTitleFont;

		private readonly Font rowDetailFont;

		private readonly Font noteFont;

		private readonly Font tickerFont;

		private readonly Font tickerLabelFont;

		private readonly Font dialFont;

		public event Action Finished;

		public event Action Clicked;

		/// <summary>
		/// True while the intro is still playing.
		/// </summary>
		public bool IsIntroPlaying
		{
			get
			{
				return this.phase == 0;
			}
		}

		/// <summary>
		/// Creates and styles the child controls, one font per text role and one Row per title.
		/// When fast is set, the intro timings shrink, for example from 55 to 30 ms per intro
		/// character.
		/// </summary>
		public ScanView(string[] titles, bool fast)
		{
			this.Headline = Localization.Strings.af();
			this.HeadlineColor = UiTheme.AccentGreen;
			this.Note = Localization.Strings.J();
			this.NoteColor = UiTheme.TextSecondary;
			this.GaugeLabel = Localization.Strings.J();
			this.CodeBox = new CodeEntryBox(8, 4);
			RoundButton primary = new RoundButton();
			primary.Text = Localization.Strings.aG();
			primary.IsPrimary = true;
			primary.CornerRadius = 12f;
			this.PrimaryButton = primary;
			RoundButton secondary = new RoundButton();
			secondary.Text = Localization.Strings.ag();
			secondary.BackColorOverride = BuyButtonBack;
			secondary.ForeColorOverride = BuyButtonText;
			secondary.CornerRadius = 12f;
			this.SecondaryButton = secondary;
			RoundButton tertiary = new RoundButton();
			tertiary.Text = Localization.Strings.aH();
			tertiary.BackColorOverride = BuyButtonBack;
			tertiary.ForeColorOverride = BuyButtonText;
			tertiary.CornerRadius = 12f;
			this.TertiaryButton = tertiary;
			this.FaultButton = new RoundButton
			{
				Text = Localization.Strings.ah(),
				CornerRadius = 12f
			};
			this.HintLabel = new Label();
			this.animationTimer = new System.Windows.Forms.Timer
			{
				Interval = 33
			};
			// Started here, so all intro timing counts from construction, not from when the
			// control is first shown.
			this.clock = Stopwatch.StartNew();
			this.brandFont = UiTheme.CreateSymbolFont(36f);
			this.taglineFont = UiTheme.CreateFontFromFamily(13f, true);
			this.sectionFont = UiTheme.CreateFontFromFamily(11.5f, true);
			this.introFont = UiTheme.CreateSymbolFont(92f);
			this.headlineFont = UiTheme.CreateSymbolFont(64f);
			this.blurbFont = UiTheme.CreateFontFromFamily(15f, false);
			this.monoFont = UiTheme.CreateFontFromFamily(12f, true);
			this.chipFont = UiTheme.CreateFontFromFamily(11.5f, true);
			this.featureTitleFont = UiTheme.CreateSymbolFont(28f);
			this.smallFont = UiTheme.CreateFontFromFamily(10f, true);
			this.rowTitleFont = UiTheme.CreateFontFromFamily(11f, true);
			this.rowDetailFont = UiTheme.CreateFontFromFamily(12f, true);
			this.noteFont = UiTheme.CreateFontFromFamily(14f, false);
			this.tickerFont = UiTheme.CreateFontFromFamily(11.5f, true);
			this.tickerLabelFont = UiTheme.CreateFontFromFamily(11f, true);
			this.dialFont = UiTheme.CreateFontFromFamily(9f, true);
			// Double buffering together with full user painting stops the 30 fps redraw from
			// flickering.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			base.BackColor = PanelBack;
			base.ForeColor = UiTheme.TextPrimary;
			this.Rows = (from title in titles
				select new Row
				{
					Title = title
				}).ToArray();
			this.introCharDelay = ((!fast) ? 55 : 30);
			this.typeCharDelay = ((!fast) ? 28 : 16);
			this.typeHoldDelay = ((!fast) ? 520 : 300);
			// Takes only the first three version parts, for example 1.4.2 out of 1.4.2.0.
			this.versionText = Localization.Strings.aI() + typeof(ScanView).Assembly.GetName().Version.ToString(3);
			if (introImage == null)
			{
				introImage = UiTheme.LoadImageResource(Localization.Strings.ai());
				scanImage = UiTheme.LoadImageResource(Localization.Strings.aJ());
			}
			this.CodeBox.BackColor = PanelBack;
			this.HintLabel.ForeColor = UiTheme.TextMuted;
			this.HintLabel.BackColor = PanelBack;
			this.HintLabel.Font = UiTheme.CreateFontFromFamily(12f, false);
			this.HintLabel.AutoSize = false;
			RoundButton[] buttons = new RoundButton[4]
			{
				this.SecondaryButton,
				this.TertiaryButton,
				this.FaultButton,
				this.PrimaryButton
			};
			foreach (RoundButton button in buttons)
			{
				button.Font = UiTheme.CreateFontFromFamily(12.5f, true);
			}
			Controls.AddRange(new Control[6]
			{
				this.CodeBox,
				this.PrimaryButton,
				this.SecondaryButton,
				this.TertiaryButton,
				this.FaultButton,
				this.HintLabel
			});
			// Runs before the timer starts, so during the intro every purchase, fault and tertiary
			// control starts hidden.
			this.UpdateState();
			this.animationTimer.Tick += OnTimerTick;
			this.animationTimer.Start();
		}

		/// <summary>
		/// Releases the timer, the cached per-instance bitmaps and the fonts made for this view. The
		/// static images are shared and are left alone.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.animationTimer.Stop();
				this.animationTimer.Dispose();
				this.introBackground?.Dispose();
				this.scanBackground?.Dispose();
				foreach (Font font in new[] { brandFont, taglineFont, sectionFont, introFont, headlineFont, blurbFont, monoFont, chipFont, featureTitleFont, smallFont, rowTitleFont, rowDetailFont, noteFont, tickerFont, tickerLabelFont, dialFont, HintLabel.Font, PrimaryButton.Font, SecondaryButton.Font, TertiaryButton.Font, FaultButton.Font })
				{
					font.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lets the owner skip the intro. Calling it again does nothing, because CompleteIntro
		/// checks the phase.
		/// </summary>
		public void Finish()
		{
			CompleteIntro();
		}

		/// <summary>
		/// Switches to the scan phase exactly once. The order matters: the phase and finish time
		/// are set first and UpdateState runs next, so Finished handlers already see the scan
		/// controls.
		/// </summary>
		private void CompleteIntro()
		{
			if (this.phase == 0)
			{
				this.phase = 1;
				this.finishedAt = this.clock.Elapsed.TotalSeconds;
				UpdateState();
				this.Finished?.Invoke();
			}
		}

		/// <summary>
		/// Returns 0 during the intro. The tertiary button's 20-second delay in Scan mode relies on
		/// this value.
		/// </summary>
		public double ElapsedSinceFinished
		{
			get
			{
				if (this.phase == 0)
				{
					return 0.0;
				}
				return this.clock.Elapsed.TotalSeconds - this.finishedAt;
			}
		}

		/// <summary>
		/// Milliseconds until the last intro line is fully shown: a 300 ms lead, then per line its
		/// length times the char delay plus a 180 ms pause. For example, a 10-character line at 55
		/// ms takes 730 ms.
		/// </summary>
		private double IntroDuration()
		{
			double duration = 300.0;
			string[] lines = ScanView.IntroLines;
			foreach (string line in lines)
			{
				duration += line.Length * this.introCharDelay + 180.0;
			}
			return duration;
		}

		/// <summary>
		/// Adds each typed line's type time and hold time, plus an erase at 10 ms per character for
		/// every line except the last, which stays on screen.
		/// </summary>
		private double TotalIntroDuration()
		{
			double duration = this.IntroDuration();
			for (int i = 0; i < ScanView.TypedLines.Length; i++)
			{
				// Example: a 20-character line that is not the last, at the slow speed, adds 20×28
				// + 520 + 200 = 1280 ms.
				duration += ScanView.TypedLines[i].Length * this.typeCharDelay + this.typeHoldDelay + ((i < ScanView.TypedLines.Length - 1) ? (ScanView.TypedLines[i].Length * 10) : 0);
			}
			return duration;
		}

		/// <summary>
		/// Sets the mode and immediately recomputes visibility and layout.
		/// </summary>
		public void SetMode(ScanView.Mode mode)
		{
			this.CurrentMode = mode;
			UpdateState();
		}

		/// <summary>
		/// Re-lays out only when the value actually changes.
		/// </summary>
		public void SetFault(bool allowed)
		{
			if (this.faultAllowed != allowed)
			{
				this.faultAllowed = allowed;
				UpdateState();
			}
		}

		/// <summary>
		/// Recomputes which child controls are visible, then lays them out and repaints. Everything
		/// stays hidden until the intro is finished.
		/// </summary>
		public void UpdateState()
		{
			bool finished = this.phase == 1;
			bool purchase = finished && this.CurrentMode == ScanView.Mode.Buy;
			// The purchase controls (secondary button, hint, code entry box and primary button)
			// are shown only in Buy mode.
			this.SecondaryButton.Visible = (this.HintLabel.Visible = purchase);
			this.PrimaryButton.Visible = (this.CodeBox.Visible = purchase);
			this.FaultButton.Visible = finished && (this.faultAllowed && this.CurrentMode == ScanView.Mode.Fault);
			// Fills the default hint only while the label is empty, so a message the owner has set
			// is not overwritten.
			if (purchase && this.HintLabel.Text.Length == 0)
			{
				this.HintLabel.ForeColor = UiTheme.TextMuted;
				this.HintLabel.Text = Localization.Strings.aj();
			}
			// In Scan mode this depends on the elapsed time, which is checked only when
			// UpdateState runs; the timer tick itself does not call UpdateState.
			this.TertiaryButton.Visible = finished && (this.CurrentMode == ScanView.Mode.Fault || (this.CurrentMode == ScanView.Mode.Scan && this.ElapsedSinceFinished > 20.0) || this.CurrentMode == ScanView.Mode.Unsupported);
			LayoutControls();
			Invalidate();
		}

		/// <summary>
		/// About 40.5% of the width, clamped to 400–560. For example, a width of 1200 gives 486,
		/// 800 gives 400, and 1600 gives 560.
		/// </summary>
		private int LeftColumnWidth
		{
			get
			{
				return Math.Max(400, Math.Min(560, (int)(base.Width * 0.405)));
			}
		}

		/// <summary>
		/// Starts below the headline at y=222 and stops 88 px above the bottom for the ticker, with
		/// at least 200 px of height. A height of 700 gives 390.
		/// </summary>
		private Rectangle GaugeBounds()
		{
			return new Rectangle(40, 222, LeftColumnWidth, Math.Max(200, base.Height - 88 - 222));
		}

		/// <summary>
		/// Begins 24 px to the right of the left column. For example, at a width of 1200 the left
		/// edge is 40+486+24=550 and the width is 610.
		/// </summary>
		private Rectangle RightColumnBounds()
		{
			int left = 40 + LeftColumnWidth + 24;
			return new Rectangle(left, 104, Math.Max(200, base.Width - 40 - left), Math.Max(200, base.Height - 88 - 104));
		}

		/// <summary>
		/// Sized to hold exactly the rows: a 42 px header, 30 px per row and 8 px of padding. Five
		/// rows give 200.
		/// </summary>
		private Rectangle RowsBounds()
		{
			Rectangle column = RightColumnBounds();
			return new Rectangle(column.X, column.Y, column.Width, 42 + this.Rows.Length * 30 + 8);
		}

		/// <summary>
		/// Fills the rest of the right column, starting 16 px below the rows card, and is never
		/// less than 80 px tall.
		/// </summary>
		private Rectangle NoteBounds()
		{
			Rectangle column = RightColumnBounds();
			Rectangle rows = RowsBounds();
			return new Rectangle(column.X, rows.Bottom + 16, column.Width, Math.Max(80, column.Bottom - rows.Bottom - 16));
		}

		/// <summary>
		/// Returns 0 for an empty note, which moves the buttons placed below it upward.
		/// </summary>
		private int NoteHeight()
		{
			Rectangle note = NoteBounds();
			if (string.IsNullOrEmpty(this.Note))
			{
				return 0;
			}
			// The width here (26 px padding on each side plus the 14 px gap after the accent bar)
			// matches the rectangle PaintScan draws into, so measured and painted text wrap the
			// same way.
			return TextRenderer.MeasureText(this.Note, this.noteFont, new Size(note.Width - 52 - 14, 1000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
		}

		/// <summary>
		/// Stacks the controls under the note text. The fault and tertiary buttons share one row
		/// starting at the left edge.
		/// </summary>
		private void LayoutControls()
		{
			// Skips layout at very small widths, where the size calculations would leave no usable
			// room.
			if (base.Width < 300)
			{
				return;
			}
			Rectangle note = NoteBounds();
			int left = note.X + 26;
			// 20 px of card padding above the note text and 16 px of gap below it.
			int top = note.Y + 20 + NoteHeight() + 16;
			if (this.CodeBox.Visible)
			{
				this.SecondaryButton.SetBounds(left, top, Math.Min(250, note.Width - 52), 44);
				top += 78;
				// The 134 px kept in reserve holds the 12 px gap and the 120 px primary button
				// placed to the right of the code entry box.
				this.CodeBox.SetBounds(left, top, this.CodeBox.FitWidth(note.Width - 52 - 134), 46);
				this.PrimaryButton.SetBounds(this.CodeBox.Right + 12, top, 120, 46);
				this.HintLabel.SetBounds(left, top + 46 + 8, note.Width - 52, 20);
			}
			// The code box and these buttons never show together: CodeBox needs Buy mode, while the
			// fault and tertiary buttons need other modes, so reusing the same top does not
			// overlap.
			int x = left;
			if (this.FaultButton.Visible)
			{
				this.FaultButton.SetBounds(x, top, 220, 44);
				x = this.FaultButton.Right + 16;
			}
			if (this.TertiaryButton.Visible)
			{
				this.TertiaryButton.SetBounds(x, top, 190, 44);
			}
		}

		/// <summary>
		/// Drops the cached backgrounds because they are sized to the old client area; OnPaint
		/// rebuilds them on demand.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			this.introBackground?.Dispose();
			this.introBackground = null;
			this.scanBackground?.Dispose();
			this.scanBackground = null;
			LayoutControls();
		}

		/// <summary>
		/// During the intro the whole surface acts as a click-to-skip target, so the hand cursor is
		/// shown everywhere.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			Cursor = ((this.modeChipBounds.Contains(e.Location) || this.phase == 0) ? Cursors.Hand : Cursors.Default);
			base.OnMouseMove(e);
		}

		/// <summary>
		/// During the intro any click skips it. Afterwards only a click on the mode chip raises
		/// Clicked.
		/// </summary>
		protected override void OnMouseClick(MouseEventArgs e)
		{
			if (this.phase == 0)
			{
				CompleteIntro();
			}
			else if (this.modeChipBounds.Contains(e.Location))
			{
				this.Clicked?.Invoke();
			}
			base.OnMouseClick(e);
		}

		/// <summary>
		/// Clamps alpha to 0–255, so computed fades never throw.
		/// </summary>
		private static Color WithAlpha(Color color, int alpha)
		{
			return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color);
		}

		/// <summary>
		/// Renders one background bitmap the size of the control: the image scaled to cover, a
		/// horizontal darkening gradient, and then a darker band at the bottom.
		/// </summary>
		private Bitmap RenderBackground(Image image, float alignX, float alignY, bool scanLayout)
		{
			Bitmap bitmap = new Bitmap(Math.Max(1, base.Width), Math.Max(1, base.Height));
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.Clear(UiTheme.DarkBack);
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				if (image != null)
				{
					// A cover fit: the larger scale fills both dimensions. For example, a
					// 1920×1080 image on a 1200×700 control scales by 0.648 to about 1244×700.
					float scale = Math.Max((float)base.Width / image.Width, (float)base.Height / image.Height);
					float width = image.Width * scale;
					float height = image.Height * scale;
					// The align values choose which part of the overflow is cropped. With 0.5 the
					// example above shifts left by about 22 px, centring the image.
					graphics.DrawImage(image, (base.Width - width) * alignX, (base.Height - height) * alignY, width, height);
				}
				Rectangle rect = new Rectangle(0, 0, base.Width, base.Height);
				// Darkest at the left, where text sits. The scan variant stays darker across the
				// whole width than the intro variant.
				using (LinearGradientBrush linearGradientBrush = new LinearGradientBrush(rect, Color.Black, Color.Black, 0f))
				{
					linearGradientBrush.InterpolationColors = ((!scanLayout) ? new ColorBlend
					{
						Colors = new Color[4]
						{
							Color.FromArgb(245, 3, 7, 5),
							Color.FromArgb(209, 3, 7, 5),
							Color.FromArgb(64, 3, 7, 5),
							Color.FromArgb(26, 3, 7, 5)
						},
						Positions = new float[4]
						{
							0f,
							0.34f,
							0.62f,
							1f
						}
					} : new ColorBlend
					{
						Colors = new Color[3]
						{
							Color.FromArgb(247, 3, 7, 5),
							Color.FromArgb(230, 3, 7, 5),
							Color.FromArgb(178, 3, 7, 5)
						},
						Positions = new float[3]
						{
							0f,
							0.45f,
							1f
						}
					});
					graphics.FillRectangle(linearGradientBrush, rect);
				}
				// Covers the bottom 26% and fades from transparent to dark downwards, behind the
				// feature cards and the ticker.
				Rectangle bottom = new Rectangle(0, (int)(base.Height * 0.74f), base.Width, base.Height - (int)(base.Height * 0.74f) + 1);
				using (LinearGradientBrush brush = new LinearGradientBrush(bottom, Color.FromArgb(0, 3, 7, 5), Color.FromArgb(217, 3, 7, 5), 90f))
				{
					graphics.FillRectangle(brush, bottom);
					return bitmap;
				}
			}
		}

		/// <summary>
		/// Offsets the path by half a pixel and shrinks it by one, so the 1 px border falls on
		/// whole pixels inside the bounds.
		/// </summary>
		private static void DrawCard(Graphics g, Rectangle bounds, Color fill, int radius = 16)
		{
			using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1, bounds.Height - 1), radius))
			{
				using (SolidBrush brush = new SolidBrush(fill))
				{
					using (Pen pen = new Pen(ScanView.BorderColor))
					{
						g.FillPath(brush, path);
						g.DrawPath(pen, path);
					}
				}
			}
		}

		/// <summary>
		/// Draws a 30 px pill whose right edge is at right, and returns its width so callers can
		/// lay chips out leftward.
		/// </summary>
		private int DrawChip(Graphics g, int right, int top, string text, Color color, bool dot, Color? fill = default(Color?), Color? textColor = default(Color?), bool measureOnly = false)
		{
			// Width is the spaced text width plus 28 px of padding, plus 15 px when a dot precedes
			// the text.
			int width = UiTheme.MeasureSpacedWidth(g, text, this.chipFont, 0.9f) + 28 + (dot ? 15 : 0);
			// The measure-only path lets PaintScan learn the width and record the hit area before
			// drawing.
			if (measureOnly)
			{
				return width;
			}
			Rectangle chip = new Rectangle(right - width, top, width, 30);
			using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(chip.X + 0.5f, chip.Y + 0.5f, chip.Width - 1, chip.Height - 1), 15f))
			{
				using (SolidBrush brush = new SolidBrush(fill ?? ScanView.CardFill))
				{
					using (Pen pen = new Pen(fill ?? ScanView.BorderStrong))
					{
						g.FillPath(brush, path);
						g.DrawPath(pen, path);
					}
				}
			}
			int x = chip.X + 14;
			if (dot)
			{
				using (SolidBrush dotBrush = new SolidBrush(color))
				{
					g.FillEllipse(dotBrush, x, top + 11.5f, 7f, 7f);
				}
				x += 15;
			}
			UiTheme.DrawSpacedText(g, text, this.chipFont, textColor ?? color, x, top + 8, 0.9f);
			return width;
		}

		/// <summary>
		/// Logo, name and tagline at fixed positions, shared by both phases.
		/// </summary>
		private void DrawBrand(Graphics g)
		{
			if (UiTheme.LogoImage != null)
			{
				g.DrawImage(UiTheme.LogoImage, new Rectangle(40, 28, 44, 52));
			}
			TextRenderer.DrawText(g, Localization.Strings.aK(), this.brandFont, new Point(98, 30), UiTheme.TextPrimary, TextFormatFlags.NoPadding);
			UiTheme.DrawSpacedText(g, Localization.Strings.ak(), this.taglineFont, UiTheme.TextSecondary, 99, 64, 3f);
		}

		/// <summary>
		/// Orange ring with a filled centre, then spaced text followed by a suffix placed after the
		/// measured text width.
		/// </summary>
		private void DrawSectionLabel(Graphics g, int x, int y, string text)
		{
			using (Pen pen = new Pen(UiTheme.AccentOrange, 1.5f))
			{
				g.DrawEllipse(pen, x + 0.75f, y + 0.75f, 16.5f, 16.5f);
			}
			using (SolidBrush brush = new SolidBrush(UiTheme.AccentOrange))
			{
				g.FillEllipse(brush, x + 6f, y + 6f, 6f, 6f);
			}
			int width = UiTheme.DrawSpacedText(g, text, this.sectionFont, UiTheme.TextSecondary, x + 28, y + 2, 2.2f);
			TextRenderer.DrawText(g, Localization.Strings.aL(), this.sectionFont, new Point(x + 28 + width + 6, y + 1), UiTheme.AccentOrange, TextFormatFlags.NoPadding);
		}

		/// <summary>
		/// Pill-shaped bottom bar: a coloured label on the left, a footnote on the right, and the
		/// items scrolling between them at 40 px per second.
		/// </summary>
		private void DrawTicker(Graphics g, double ms, string label, bool alert, string[] items)
		{
			Rectangle bar = new Rectangle(40, base.Height - 72, base.Width - 80, 44);
			using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(bar.X + 0.5f, bar.Y + 0.5f, bar.Width - 1, bar.Height - 1), 22f))
			{
				using (SolidBrush brush = new SolidBrush(ScanView.CardFill))
				{
					using (Pen pen = new Pen(ScanView.BorderColor))
					{
						g.FillPath(brush, path);
						g.DrawPath(pen, path);
					}
				}
			}
			// The label pill is red with white text for alerts, otherwise cyan.
			int labelWidth = UiTheme.MeasureSpacedWidth(g, label, this.tickerLabelFont, 1.8f) + 32;
			Rectangle labelRect = new Rectangle(bar.X + 7, bar.Y + 7, labelWidth, 30);
			using (GraphicsPath labelPath = UiTheme.CreateRoundedRectPath(new RectangleF(labelRect.X, labelRect.Y, labelRect.Width, labelRect.Height), 15f))
			{
				using (SolidBrush labelBrush = new SolidBrush(alert ? UiTheme.AccentRed : UiTheme.AccentCyan))
				{
					g.FillPath(labelBrush, labelPath);
				}
			}
			UiTheme.DrawSpacedText(g, label, this.tickerLabelFont, alert ? Color.White : UiTheme.CyanShade, labelRect.X + 16, labelRect.Y + 8, 1.8f);
			// The footnote is measured first so the scroll area can end 30 px before it.
			Size footnoteSize = TextRenderer.MeasureText(g, Localization.Strings.al(), Fonts.Footnote, Size.Empty, TextFormatFlags.NoPadding);
			int footnoteX = bar.Right - 18 - footnoteSize.Width;
			using (Pen divider = new Pen(ScanView.BorderStrong))
			{
				g.DrawLine(divider, footnoteX - 16, bar.Y + 8, footnoteX - 16, bar.Bottom - 8);
			}
			TextRenderer.DrawText(g, Localization.Strings.al(), Fonts.Footnote, new Point(footnoteX, bar.Y + (bar.Height - footnoteSize.Height) / 2), UiTheme.AccentGreen, TextFormatFlags.NoPadding);
			Rectangle scroll = new Rectangle(labelRect.Right + 14, bar.Y, footnoteX - 30 - (labelRect.Right + 14), bar.Height);
			// Returns before Save and SetClip, so nothing needs restoring when the space is too
			// narrow or there are no items.
			if (scroll.Width < 40 || items.Length == 0)
			{
				return;
			}
			// Saving the state and clipping keeps scrolled text from drawing over the label or the
			// footnote.
			GraphicsState state = g.Save();
			g.SetClip(scroll);
			int[] widths = items.Select((string item) => UiTheme.MeasureSpacedWidth(g, item, this.tickerFont, 1.6f)).ToArray();
			int separatorWidth = UiTheme.MeasureSpacedWidth(g, Localization.Strings.aM(), this.tickerFont, 0f) + 28;
			// One cycle is the pixel length of all items together with their separators, and the
			// scroll position repeats every cycle.
			int cycle = widths.Sum() + separatorWidth * items.Length;
			// For example, with a 600 px cycle, at 20 000 ms the offset is 800 % 600 = 200. The
			// Max guard avoids a modulo by zero.
			int offset = (int)(ms / 1000.0 * 40.0) % Math.Max(1, cycle);
			// Copies are laid end to end until the band is full, so the wrap point never leaves a
			// gap when the cycle is shorter than the visible width.
			for (int i = 0; ; i++)
			{
				int x = scroll.X - offset + i * cycle;
				if (x > scroll.Right)
				{
					break;
				}
				for (int j = 0; j < items.Length; j++)
				{
					// Items are skipped when wholly outside the clip (with 10 px of slack on the
					// left), which saves draw calls.
					if (x + widths[j] > scroll.X - 10 && x < scroll.Right)
					{
						UiTheme.DrawSpacedText(g, items[j], this.tickerFont, UiTheme.TextSecondary, x, bar.Y + 14, 1.6f);
					}
					x += widths[j] + 14;
					if (x < scroll.Right)
					{
						TextRenderer.DrawText(g, Localization.Strings.aM(), this.tickerFont, new Point(x, bar.Y + 14), UiTheme.AccentOrange, TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
					}
					x += separatorWidth - 14;
				}
			}
			// Restores the clip so later painting in the same pass is not limited to the ticker
			// band.
			g.Restore(state);
		}

		/// <summary>
		/// Chooses the phase painter. The cached background is built lazily and blitted unscaled,
		/// which is cheaper on every 33 ms frame.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			double ms = this.clock.Elapsed.TotalMilliseconds;
			if (this.phase == 0)
			{
				if (this.introBackground == null)
				{
					this.introBackground = this.RenderBackground(ScanView.introImage, 0.5f, 0.5f, false);
				}
				graphics.DrawImageUnscaled(this.introBackground, 0, 0);
				UiTheme.ApplyHighQualityRendering(graphics);
				this.PaintIntro(graphics, ms);
			}
			else
			{
				if (this.scanBackground == null)
				{
					this.scanBackground = this.RenderBackground(ScanView.scanImage, 0.75f, 0.3f, true);
				}
				graphics.DrawImageUnscaled(this.scanBackground, 0, 0);
				UiTheme.ApplyHighQualityRendering(graphics);
				this.PaintScan(graphics, ms);
			}
		}

		/// <summary>
		/// Everything here is a pure function of the elapsed time, so redraws are stateless and any
		/// frame can be painted directly.
		/// </summary>
		private void PaintIntro(Graphics g, double ms)
		{
			DrawBrand(g);
			int right = base.Width - 40;
			// Chips are placed from the right edge: the version chip first, then the next one 10
			// px to its left.
			right -= DrawChip(g, right, 39, versionText, UiTheme.TextSecondary, false) + 10;
			DrawChip(g, right, 39, Localization.Strings.am(), UiTheme.AccentCyan, true);
			DrawSectionLabel(g, 40, 126, Localization.Strings.aN());
			// The 300 ms lead matches the one in IntroDuration.
			double remaining = ms - 300.0;
			int lineY = 162;
			for (int i = 0; i < ScanView.IntroLines.Length; i++)
			{
				string line = ScanView.IntroLines[i];
				// Characters shown equal the time left divided by the char delay, capped at the
				// line length. For example, at 55 ms and 850 ms elapsed, 10 characters of the
				// first line show.
				int shown = ((!(remaining <= 0.0)) ? Math.Min(line.Length, (int)(remaining / this.introCharDelay)) : 0);
				if (shown > 0)
				{
					TextRenderer.DrawText(g, line.Substring(0, shown), this.introFont, new Point(36, lineY), (i == ScanView.IntroLines.Length - 1) ? UiTheme.AccentCyan : UiTheme.TextPrimary, TextFormatFlags.NoPadding);
				}
				// Subtracts this line's full slot, including the 180 ms pause, so the next line
				// starts only after the pause.
				remaining -= line.Length * this.introCharDelay + 180.0;
				lineY += 85;
			}
			TextRenderer.DrawText(g, Localization.Strings.an(), this.blurbFont, new Rectangle(40, 437, 430, 48), UiTheme.TextSecondary, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
			// The typed line begins when the revealed lines finish. The loop walks the lines'
			// type, hold and erase slots to find what to show.
			double typed = ms - this.IntroDuration();
			string current = Localization.Strings.J();
			double progress = 0.0;
			// Stops at once while typed is negative, so before its start nothing is typed and
			// progress stays 0.
			for (int i = 0; i < ScanView.TypedLines.Length && !(typed < 0.0); i++)
			{
				string line = ScanView.TypedLines[i];
				double typeTime = line.Length * this.typeCharDelay;
				double eraseTime = ((i < ScanView.TypedLines.Length - 1) ? (line.Length * 10) : 0);
				// Typing: the prefix length grows at typeCharDelay. Progress counts whole lines
				// plus this line's fraction; halfway through the second of three lines gives 0.5.
				if (typed < typeTime)
				{
					current = line.Substring(0, (int)(typed / this.typeCharDelay));
					progress = (i + typed / typeTime) / ScanView.TypedLines.Length;
					break;
				}
				// The hold keeps the full line. The last line has no erase, so it stays here
				// permanently once typed.
				if (typed < typeTime + this.typeHoldDelay || eraseTime == 0.0)
				{
					current = line;
					progress = (double)(i + 1) / ScanView.TypedLines.Length;
					if (eraseTime == 0.0 || typed < typeTime + this.typeHoldDelay)
					{
						break;
					}
				}
				// Erasing removes one character every 10 ms from the end; Math.Max keeps the
				// substring length from going negative.
				if (typed < typeTime + this.typeHoldDelay + eraseTime)
				{
					current = line.Substring(0, Math.Max(0, line.Length - (int)((typed - typeTime - this.typeHoldDelay) / 10.0)));
					progress = (double)(i + 1) / ScanView.TypedLines.Length;
					break;
				}
				// The line has passed through all its slots, so its time is deducted and the next
				// line is checked.
				typed -= typeTime + this.typeHoldDelay + eraseTime;
				progress = (double)(i + 1) / ScanView.TypedLines.Length;
			}
			int typedWidth = UiTheme.DrawSpacedText(g, current, this.monoFont, UiTheme.TextPrimary, 40, 508, 2.4f);
			// The cursor shows on even half-second intervals, giving a 1 s blink cycle.
			if ((int)(ms / 500.0) % 2 == 0)
			{
				using (SolidBrush cursorBrush = new SolidBrush(UiTheme.AccentCyan))
				{
					g.FillRectangle(cursorBrush, 40 + typedWidth + 4, 509, 8, 14);
				}
			}
			using (GraphicsPath track = UiTheme.CreateRoundedRectPath(new RectangleF(40f, 538f, 420f, 6f), 3f))
			{
				using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
				{
					g.FillPath(trackBrush, track);
				}
			}
			// The bar is skipped at near-zero progress, where the rounded path would be too narrow
			// to draw.
			if (progress > 0.01)
			{
				using (GraphicsPath bar = UiTheme.CreateRoundedRectPath(new RectangleF(40f, 538f, (float)(420.0 * Math.Min(1.0, progress)), 6f), 3f))
				{
					using (LinearGradientBrush barBrush = new LinearGradientBrush(new RectangleF(40f, 538f, 420f, 6f), UiTheme.AccentCyan, Color.FromArgb(126, 234, 248), 0f))
					{
						g.FillPath(barBrush, bar);
					}
				}
			}
			int cardX = 40;
			int cardY = base.Height - 138;
			(UiTheme.Ico, string, string)[] features = new (UiTheme.Ico, string, string)[3]
			{
				(UiTheme.Ico.Map, Localization.Strings.aO(), Localization.Strings.ao()),
				(UiTheme.Ico.Watch, Localization.Strings.aP(), Localization.Strings.ap()),
				(UiTheme.Ico.Shield, Localization.Strings.aQ(), Localization.Strings.aq())
			};
			foreach ((UiTheme.Ico icon, string title, string caption) in features)
			{
				// Card width is 47 px for the icon area, the wider of title and caption, and 14 px
				// of padding. Cards flow left to right with 8 px gaps.
				int width = 47 + Math.Max(TextRenderer.MeasureText(g, title, this.featureTitleFont, Size.Empty, TextFormatFlags.NoPadding).Width, UiTheme.MeasureSpacedWidth(g, caption, this.smallFont, 1.4f)) + 14;
				ScanView.DrawCard(g, new Rectangle(cardX, cardY, width, 46), ScanView.CardFill, 12);
				using (GraphicsPath iconPath = UiTheme.CreateRoundedRectPath(new RectangleF(cardX + 8f, cardY + 8f, 30f, 30f), 8f))
				{
					using (SolidBrush iconBrush = new SolidBrush(UiTheme.TealShade))
					{
						g.FillPath(iconBrush, iconPath);
					}
				}
				UiTheme.DrawIcon(g, icon, new RectangleF(cardX + 15.5f, cardY + 15.5f, 15f, 15f), UiTheme.AccentCyan, 1.8f);
				TextRenderer.DrawText(g, title, this.featureTitleFont, new Point(cardX + 48, cardY + 2), UiTheme.TextPrimary, TextFormatFlags.NoPadding);
				UiTheme.DrawSpacedText(g, caption, this.smallFont, UiTheme.TextSecondary, cardX + 48, cardY + 31, 1.4f);
				cardX += width + 8;
			}
			DrawTicker(g, ms, Localization.Strings.aR(), false, new string[6]
			{
				Localization.Strings.ar(),
				Localization.Strings.aS(),
				Localization.Strings.@as(),
				Localization.Strings.aT(),
				Localization.Strings.at(),
				Localization.Strings.aU()
			});
		}

		/// <summary>
		/// Dashboard painter: chips, clock and headline, the gauge card, the rows card, the
		/// optional note card and the ticker, drawn back to front.
		/// </summary>
		private void PaintScan(Graphics g, double ms)
		{
			DrawBrand(g);
			int right = base.Width - 40;
			// Reset before each paint, so a chip hit area never outlives a mode that no longer
			// draws the chip.
			modeChipBounds = Rectangle.Empty;
			if (this.CurrentMode != ScanView.Mode.Granted)
			{
				string modeText = ((this.CurrentMode == ScanView.Mode.Buy) ? Localization.Strings.av() : ((this.CurrentMode == ScanView.Mode.Unsupported) ? Localization.Strings.aV() : Localization.Strings.au()));
				// Measured first so the hit rectangle matches the drawn chip exactly.
				int modeWidth = DrawChip(g, right, 39, modeText, UiTheme.TextPrimary, false, null, null, true);
				modeChipBounds = new Rectangle(right - modeWidth, 39, modeWidth, 30);
				DrawChip(g, right, 39, modeText, UiTheme.TextPrimary, false);
				right -= modeWidth + 10;
			}
			string statusText = (this.IsFailed ? Localization.Strings.aX() : (this.IsFlagged ? Localization.Strings.aw() : Localization.Strings.aW()));
			// The status chip sits 10 px left of the mode chip, and the time text ends 16 px
			// before it.
			right -= DrawChip(g, right, 39, statusText, this.IsFailed ? UiTheme.AccentRed : (this.IsFlagged ? UiTheme.AccentGreen : UiTheme.TextSecondary), true) + 16;
			string timeText = Localization.Strings.ax() + DateTime.Now.ToString(Localization.Strings.aY());
			UiTheme.DrawSpacedText(g, timeText, this.monoFont, UiTheme.TextSecondary, right - UiTheme.MeasureSpacedWidth(g, timeText, this.monoFont, 1.4f), 47, 1.4f);
			DrawSectionLabel(g, 40, 104, Localization.Strings.ay());
			// The headline colour is fixed by mode. Only Fault, the remaining case, uses
			// HeadlineColor; Buy turns green only when Headline equals one particular string.
			Color headlineColor = ((this.CurrentMode == ScanView.Mode.Scan) ? UiTheme.TextPrimary : ((this.CurrentMode == ScanView.Mode.Buy) ? ((this.Headline == Localization.Strings.aZ()) ? UiTheme.AccentGreen : UiTheme.AccentCyan) : ((this.CurrentMode == ScanView.Mode.Granted) ? UiTheme.AccentGreen : ((this.CurrentMode != ScanView.Mode.Unsupported) ? this.HeadlineColor : UiTheme.AccentRed))));
			TextRenderer.DrawText(g, this.Headline, this.headlineFont, new Point(37, 130), headlineColor, TextFormatFlags.NoPadding);
			Rectangle gauge = GaugeBounds();
			ScanView.DrawCard(g, gauge, ScanView.CardFill);
			DrawGauge(g, gauge, ms);
			Rectangle rowsBox = RowsBounds();
			ScanView.DrawCard(g, rowsBox, ScanView.CardFill);
			UiTheme.DrawSpacedText(g, Localization.Strings.az(), this.rowTitleFont, UiTheme.TextMuted, rowsBox.X + 26, rowsBox.Y + 18, 2.2f);
			int rowY = rowsBox.Y + 42;
			for (int i = 0; i < this.Rows.Length; i++)
			{
				Row row = this.Rows[i];
				if (i > 0)
				{
					using (Pen pen = new Pen(ScanView.BorderColor))
					{
						g.DrawLine(pen, rowsBox.X + 26, rowY, rowsBox.Right - 26, rowY);
					}
				}
				Color stateColor = ((row.State == Mark.Ok) ? UiTheme.AccentGreen : ((row.State == Mark.Warn) ? UiTheme.AccentYellow : ((row.State == Mark.Bad) ? UiTheme.AccentRed : ((row.State == Mark.Busy) ? UiTheme.AccentCyan : ((row.State == Mark.Info) ? UiTheme.TextPrimary : UiTheme.TextMuted)))));
				// Busy dots go dim on odd half-seconds to blink.
				bool blinkOff = row.State == Mark.Busy && (int)(ms / 500.0) % 2 == 1;
				using (SolidBrush dotBrush = new SolidBrush((row.State == Mark.Pending || blinkOff) ? WithAlpha(UiTheme.TextMuted, 110) : stateColor))
				{
					g.FillEllipse(dotBrush, rowsBox.X + 26, rowY + 11, 8, 8);
				}
				UiTheme.DrawSpacedText(g, row.Title, this.rowTitleFont, UiTheme.AccentSand, rowsBox.X + 46, rowY + 8, 1.5f);
				// Pending rows always show a placeholder, whatever Detail holds.
				string detail = ((row.State != Mark.Pending) ? (row.Detail ?? Localization.Strings.J()) : Localization.Strings.BA());
				double sinceStart = (DateTime.UtcNow - row.StartedAt).TotalMilliseconds;
				// Reveals the detail proportionally over 320 ms after StartedAt. For example, 16
				// characters at 160 ms show 8; at least one character is always shown.
				if (sinceStart < 320.0 && detail.Length > 0)
				{
					detail = detail.Substring(0, Math.Max(1, (int)(detail.Length * sinceStart / 320.0)));
				}
				int detailWidth = UiTheme.MeasureSpacedWidth(g, detail, this.rowDetailFont, 0.7f);
				UiTheme.DrawSpacedText(g, detail, this.rowDetailFont, (row.State != Mark.Pending) ? stateColor : UiTheme.TextMuted, rowsBox.Right - 26 - detailWidth, rowY + 7, 0.7f);
				rowY += 30;
			}
			if (!string.IsNullOrEmpty(this.Note))
			{
				Rectangle noteBox = NoteBounds();
				ScanView.DrawCard(g, noteBox, ScanView.PanelBack);
				int noteHeight = NoteHeight();
				// The accent bar matches the note colour, except that the default secondary colour
				// is swapped for cyan.
				using (SolidBrush accentBrush = new SolidBrush((this.NoteColor == UiTheme.TextSecondary) ? UiTheme.AccentCyan : this.NoteColor))
				{
					g.FillRectangle(accentBrush, noteBox.X + 26, noteBox.Y + 20, 3, noteHeight);
				}
				TextRenderer.DrawText(g, this.Note, this.noteFont, new Rectangle(noteBox.X + 26 + 14, noteBox.Y + 20, noteBox.Width - 52 - 14, noteHeight + 4), UiTheme.TextPrimary, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
				if (this.CodeBox.Visible)
				{
					UiTheme.DrawSpacedText(g, Localization.Strings.Ba(), this.smallFont, UiTheme.TextMuted, this.CodeBox.Left, this.CodeBox.Top - 18, 1.8f);
				}
			}
			// The ticker lists only rows that have started; when none have, a single fallback item
			// is shown instead.
			string[] tickerItems = (from row in this.Rows
				where row.State != ScanView.Mark.Pending
				select row.Title + Localization.Strings.Jl() + row.Detail).ToArray();
			string tickerLabel = ((this.CurrentMode == ScanView.Mode.Fault) ? Localization.Strings.Bc() : ((this.CurrentMode == ScanView.Mode.Buy) ? Localization.Strings.Bb() : ((this.CurrentMode == ScanView.Mode.Granted) ? Localization.Strings.BC() : ((this.CurrentMode != ScanView.Mode.Unsupported) ? Localization.Strings.BB() : Localization.Strings.Bb()))));
			// Fault and Unsupported draw the ticker label in the red alert style.
			DrawTicker(g, ms, tickerLabel, this.CurrentMode == ScanView.Mode.Fault || this.CurrentMode == ScanView.Mode.Unsupported, (tickerItems.Length != 0) ? tickerItems : new string[1] { Localization.Strings.BD() });
		}

		/// <summary>
		/// Radar dial sized to the card: rings, crosshair, degree ticks, a rotating sweep with a
		/// fading trail, an optional pulsing marker and a caption. It turns red when IsFailed is
		/// set.
		/// </summary>
		private void DrawGauge(Graphics g, Rectangle bounds, double ms)
		{
			float centerX = bounds.X + bounds.Width / 2f;
			// The centre sits 26 px above the card's middle, leaving room for the caption strip at
			// the bottom.
			float centerY = bounds.Y + (bounds.Height - 26f) / 2f;
			// Radius leaves room for tick labels and is at least 60. For a 486×390 card it is
			// min(396, 280)/2 = 140.
			float radius = Math.Max(60f, Math.Min(bounds.Width - 90, bounds.Height - 110) / 2f);
			Color color = (this.IsFailed ? UiTheme.AccentRed : UiTheme.AccentGreen);
			using (Pen gridPen = new Pen(WithAlpha(color, 56)))
			{
				for (int i = 1; i <= 4; i++)
				{
					float ring = radius * i / 4f;
					g.DrawEllipse(gridPen, centerX - ring, centerY - ring, 2f * ring, 2f * ring);
				}
				g.DrawLine(gridPen, centerX - radius, centerY, centerX + radius, centerY);
				g.DrawLine(gridPen, centerX, centerY - radius, centerX, centerY + radius);
			}
			using (Pen rimPen = new Pen(WithAlpha(color, 140), 1.5f))
			{
				g.DrawEllipse(rimPen, centerX - radius, centerY - radius, 2f * radius, 2f * radius);
			}
			using (Pen tickPen = new Pen(WithAlpha(color, 115)))
			{
				// A tick every 10°, with longer 9 px ticks and a label every 30°. The −90 offset
				// puts 0 at the top and runs clockwise, as screen y points down.
				for (int degrees = 0; degrees < 360; degrees += 10)
				{
					double angle = (degrees - 90) * Math.PI / 180.0;
					float tickLength = ((degrees % 30 != 0) ? 4 : 9);
					g.DrawLine(tickPen, centerX + (float)Math.Cos(angle) * radius, centerY + (float)Math.Sin(angle) * radius, centerX + (float)Math.Cos(angle) * (radius + tickLength), centerY + (float)Math.Sin(angle) * (radius + tickLength));
					if (degrees % 30 == 0)
					{
						string tickText = degrees.ToString(Localization.Strings.Bd());
						Size size = TextRenderer.MeasureText(tickText, this.dialFont, Size.Empty, TextFormatFlags.NoPadding);
						TextRenderer.DrawText(g, tickText, this.dialFont, new Point((int)(centerX + Math.Cos(angle) * (radius + 18.0) - size.Width / 2), (int)(centerY + Math.Sin(angle) * (radius + 18.0) - size.Height / 2)), UiTheme.TextMuted, TextFormatFlags.NoPadding);
					}
				}
			}
			// The sweep turns at 100° per second, so one revolution takes 3.6 s.
			double sweep = ms / 1000.0 * 100.0 % 360.0;
			// The trail is 36 thin slices, each 1.6° further behind the sweep. Alpha falls off
			// with the square of distance, so slice 0 gets 78 and slice 18 gets 19.
			for (int k = 0; k < 36; k++)
			{
				using (SolidBrush trailBrush = new SolidBrush(WithAlpha(color, (int)(78.0 * (1.0 - k / 36.0) * (1.0 - k / 36.0)))))
				{
					g.FillPie(trailBrush, centerX - radius, centerY - radius, 2f * radius, 2f * radius, (float)(sweep - 90.0 - (k + 1) * 1.6), 1.7f);
				}
			}
			double sweepAngle = (sweep - 90.0) * Math.PI / 180.0;
			using (Pen sweepPen = new Pen(WithAlpha(color, 230), 2f))
			{
				g.DrawLine(sweepPen, centerX, centerY, centerX + (float)Math.Cos(sweepAngle) * radius, centerY + (float)Math.Sin(sweepAngle) * radius);
			}
			// The flagged marker is a solid dot with a halo, placed at 52% of the radius.
			if (this.IsFlagged)
			{
				double markerAngle = -0.6632251157578452;
				float markerX = centerX + (float)(Math.Cos(markerAngle) * radius * 0.52);
				float markerY = centerY + (float)(Math.Sin(markerAngle) * radius * 0.52);
				using (SolidBrush haloBrush = new SolidBrush(WithAlpha(color, 70)))
				{
					g.FillEllipse(haloBrush, markerX - 12f, markerY - 12f, 24f, 24f);
				}
				using (SolidBrush markerBrush = new SolidBrush(color))
				{
					g.FillEllipse(markerBrush, markerX - 6f, markerY - 6f, 12f, 12f);
				}
				// Pulse phase from 0 to 1 every 1.6 s: the ring grows by 30 px in radius while its
				// alpha fades from 220 to 0.
				float pulse = (float)(ms / 1000.0 % 1.6 / 1.6);
				using (Pen pulsePen = new Pen(WithAlpha(color, (int)(220f * (1f - pulse))), 1.5f))
				{
					g.DrawEllipse(pulsePen, markerX - 9f - 30f * pulse, markerY - 9f - 30f * pulse, 18f + 60f * pulse, 18f + 60f * pulse);
				}
			}
			// Falls back to a default when GaugeLabel is empty; the prefix and label are measured
			// together so the pair is centred under the dial.
			string label = (string.IsNullOrEmpty(this.GaugeLabel) ? Localization.Strings.BE() : this.GaugeLabel);
			int prefixWidth = UiTheme.MeasureSpacedWidth(g, Localization.Strings.Be(), this.smallFont, 1.6f);
			int labelWidth = UiTheme.MeasureSpacedWidth(g, label, this.smallFont, 1.6f);
			int labelX = (int)(centerX - (prefixWidth + labelWidth) / 2f);
			int labelY = bounds.Bottom - 30;
			UiTheme.DrawSpacedText(g, Localization.Strings.Be(), this.smallFont, UiTheme.TextMuted, labelX, labelY, 1.6f);
			UiTheme.DrawSpacedText(g, label, this.smallFont, this.IsFailed ? UiTheme.AccentRed : (this.IsFlagged ? UiTheme.AccentGreen : UiTheme.TextMuted), labelX + prefixWidth, labelY, 1.6f);
		}

		/// <summary>
		/// Each tick ends the intro once the scripted duration plus a 700 ms grace period has
		/// passed, then repaints for the animation.
		/// </summary>
		private void OnTimerTick(object sender, EventArgs e)
		{
			if (this.phase == 0 && this.clock.Elapsed.TotalMilliseconds > this.TotalIntroDuration() + 700.0)
			{
				this.CompleteIntro();
			}
			this.Invalidate();
		}

		/// <summary>
		/// Sets the theme colours and both line sets once, before the first instance uses them for
		/// timing.
		/// </summary>
		static ScanView()
		{
			CardFill = Color.FromArgb(190, 11, 29, 18);
			PanelBack = Color.FromArgb(14, 30, 21);
			BorderColor = Color.FromArgb(34, 162, 189, 168);
			BorderStrong = Color.FromArgb(60, 162, 189, 168);
			BuyButtonBack = Color.FromArgb(37, 211, 102);
			BuyButtonText = Color.FromArgb(6, 56, 27);
			IntroLines = new string[3]
			{
				Localization.Strings.BF(),
				Localization.Strings.Bf(),
				Localization.Strings.BG()
			};
			TypedLines = new string[3]
			{
				Localization.Strings.Bg(),
				Localization.Strings.BH(),
				Localization.Strings.Bh()
			};
		}
	}
}
