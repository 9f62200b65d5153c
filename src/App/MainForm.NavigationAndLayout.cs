/*
 * Part of the wizard's main form. It moves between wizard steps and sections, restarts the flow
 * from links and at startup, places header, footer and content controls at fixed pixel offsets,
 * paints the header, separator and step badges, and holds the GPS point and wizard state types.
 * Navigation shares `flow`, `stepHistory` and `currentStep` with `ShowStep`, `PushStep` and
 * `OnStepSelected`. Handlers that restart a flow clear the history before showing a step, so Back
 * can only reach what they push. The layout helpers advance a vertical offset passed by reference,
 * so they must be called from top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace App {
	public sealed partial class MainForm : Form {

		#region Navigation Flow Logic

		/// <summary>
		/// If the watch is unsupported, the wizard goes to Choose with only Welcome in its history.
		/// Otherwise section 1 maps to Tactical and any other value maps to Trail. The current step is
		/// kept only when it is a manage step that belongs to the new section; otherwise the
		/// section's first step is shown.
		/// </summary>
		private void ShowSection(Int32 section) {
			if (!IsWatchSupported()) {
				flow = Flow.None;
				stepHistory.Clear();
				stepHistory.Push(Step.Welcome);
				ShowStep(Step.Choose);
				return;
			}
			SetSection(section == 1 ? Section.Tactical : Section.Trail);
			OnStepSelected(IsManageStep(currentStep) && GetStepsForSection(currentSection).Contains(currentStep) ? currentStep : GetStepsForSection(currentSection)[0]);
		}

		/// <summary>
		/// Indices at or past the end of `steps` are ignored.
		/// </summary>
		private void GoToStepIndex(Int32 index) { if (index < steps.Length) OnStepSelected(steps[index]); }

		/// <summary>
		/// Starts the activation flow over, with Welcome as the only history entry, so Back from
		/// Connect returns to Welcome.
		/// </summary>
		private void OnActivate(Object sender, EventArgs e) {
			flow = Flow.Activate;
			stepHistory.Clear();
			stepHistory.Push(Step.Welcome);
			ShowStep(Step.Connect);
		}

		/// <summary>
		/// Marks the install as done and turns auto setup off. `PushStep` keeps the history, so
		/// Back can return here.
		/// </summary>
		private void OnManualLinkClicked(Object sender, LinkLabelLinkClickedEventArgs e) {
			isInstallDone = true;
			autoSetup = false;
			// Pois is chosen only when a unit is pending, a map is selected and the map's
			// `Imports` holds the watch's `FileKey` (or the `Strings.J()` key when there is no
			// watch); every other case goes to Firmware.
			Step next = !hasPendingUnit || selectedMap == null || !selectedMap.Imports.ContainsKey(watch?.FileKey ?? Localization.Strings.J())
				? Step.Firmware
				: Step.Pois;
			PushStep(next);
		}

		private void OnResetLinkClicked(Object sender, LinkLabelLinkClickedEventArgs e) {
			// The name is saved only when it is not blank after trimming; the `bQ` setting is
			// written whatever the name.
			if (nameBox.Text.Trim().Length > 0) ProtectedSettings.SetValue(Localization.Strings.fZ(), nameBox.Text.Trim());
			ProtectedSettings.SetValue(Localization.Strings.bQ(), Localization.Strings.Bi());
			activationPending = false;
			connectionPending = false;
			flow = Flow.None;
			// The history is cleared rather than seeded, so Welcome has nothing behind it.
			stepHistory.Clear();
			ShowStep(Step.Welcome);
		}

		#endregion

		#region Copy

		/// <summary>
		/// The `hh` suffix is added only to the Pois title on an unsupported watch.
		/// </summary>
		private String StepTitle(Step step) { return GetStepLabel(step) + (step == Step.Pois && !IsWatchSupported() ? Localization.Strings.hh() : Localization.Strings.J()); }

		/// <summary>
		/// Badges are drawn right to left. `state.Phase` is the right edge of this badge and is
		/// lowered by the width plus 10, so the next badge sits 10px to the left. The width is the
		/// spaced text width plus 28, plus 15 for a dot (kind 1) or 21 for the logo (kind 2). For
		/// example, text 60 wide with kind 1 gives 103; with Phase 800 the rect starts at 697.5 and
		/// the next Phase is 687.
		/// </summary>
		private static void DrawStepBadge(String text, Color accent, Color fill, Color border, Int32 kind, ref GraphicsState2 state, ref FontHolder fonts) {
			Int32 width = UiTheme.MeasureSpacedWidth(state.Graphics, text, fonts.TextFont, 0.9f) + 28 + (kind == 2 ? 21 : (kind == 1 ? 15 : 0));
			RectangleF rect = new RectangleF(state.Phase - width + .5f, 29.5f, width - 1, 29f);
			using (GraphicsPath path = UiTheme.CreateRoundedRectPath(rect, 14.5f)) {
				// Kind 2 ignores `fill` and uses a fixed vertical gradient.
				if (kind == 2) {
					using (LinearGradientBrush gradient = new LinearGradientBrush(rect, Color.FromArgb(42, 245, 197, 66), Color.FromArgb(14, 245, 197, 66), 90f)) state.Graphics.FillPath(gradient, path);
				} else {
					using (SolidBrush fillBrush = new SolidBrush(fill)) state.Graphics.FillPath(fillBrush, path);
				}
				using (Pen borderPen = new Pen(border)) state.Graphics.DrawPath(borderPen, path);
			}
			// Content starts 14px inside the badge; each dot or logo pushes the text right by its
			// own width.
			Int32 x = (Int32)rect.X + 14;
			if (kind == 1) {
				using (SolidBrush dot = new SolidBrush(accent)) state.Graphics.FillEllipse(dot, x, 40.5f, 7f, 7f);
				x += 15;
			}
			if (kind == 2) {
				DrawLogo(state.Graphics, x - 1, 36, 16);
				x += 21;
			}
			UiTheme.DrawSpacedText(state.Graphics, text, fonts.TextFont, accent, x, 38, .9f);
			state.Phase -= width + 10;
		}

		#endregion

		#region Map

		private void OnPointSelected(Object sender, EventArgs e) {
			// The polyline is refreshed even when no point is selected.
			RefreshPolyline();
			if (GetSelectedItem<Point2>() is Point2 poi) {
				global::App.Images.MapControl map = pointsMap.Engine;
				// Zooms in to at least 15 but never zooms out from a closer view.
				map.SetCenterZoom(new LatLon2(poi.Lat, poi.Lon), Math.Max(map.ZoomValue, 15d));
			}
		}

		/// <summary>
		/// Despite its name, this only selects the first list row whose `Tag` matches the marker's;
		/// with no match the selection is unchanged.
		/// </summary>
		private void RemoveWatchRecord(global::App.Images.MapMarker marker) {
			for (Int32 i = 0; i < pageList.Items.Count; i++) if (((global::TrackControls.RouteListBox.RouteItem)pageList.Items
				[i]).Tag == marker.Tag) { pageList.SelectedIndex = i; break; }
		}

		/// <summary>
		/// Converts the point to screen coordinates, then passes the same pixel to `DragStart` and to
		/// `HandleTap`.
		/// </summary>
		private static void CenterOnPoint(LatLon2 point, ref NamedEntry entry) {
			FloatPoint screen = entry.Value.ToScreen(point);
			entry.Value.DragStart(screen.Horizontal, screen.Vertical);
			entry.Value.HandleTap(screen.Horizontal, screen.Vertical);
		}

		#endregion

		#region Layout Helpers

		/// <summary>
		/// `layout.Index` is the x position, `Length` the running y and `Offset` the width; y
		/// advances by the height plus the gap, which defaults to 8.
		/// </summary>
		private static void PlaceControl(Control control, Int32 height, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(8)] Int32 gap, ref IndexSet layout) {
			control.SetBounds(layout.Index, layout.Length, layout.Offset, height);
			layout.Length += height + gap;
		}
		/// <summary>
		/// Labels are 16px high, shifted 1px right, and take 22px of vertical space.
		/// </summary>
		private static void PlaceLabel(Label label, ref IndexSet layout) {
			label.SetBounds(layout.Index + 1, layout.Length, layout.Offset, 16);
			layout.Length += 22;
		}

		/// <summary>
		/// Sums the widths with 22px between neighbours: three controls 100 wide give 344. An empty
		/// list gives 0.
		/// </summary>
		internal static Int32 MeasureControls(List<Control> controls) {
			if (controls.Count != 0) return controls.Sum(new Func<Control, Int32>(DelegateCache.Holder.ControlWidth)) + 22 * (controls.Count - 1);
			return 0;
		}

		private Int32 ComputeRowWidth(ref LayoutState row) {
			// `Middle` items of width `End` with 16px gaps, plus `Gap` and `Margin` only when
			// `Margin` is positive. For example, Start 10, Middle 3, End 50 and Margin 0 give
			// 10+20+150+32 = 212.
			return row.Start + 20 + row.Middle * row.End + (row.Middle - 1) * 16 + (row.Margin > 0 ? row.Gap + row.Margin : 0);
		}

		private void ArrangeControls(List<Control> controls, Int32 top, ref LayoutState row) {
			// Centres the row in `pagePanel`; each control is centred vertically within a 20px
			// band that starts at `top`.
			Int32 x = (pagePanel.Width - MeasureControls(controls)) / 2;
			foreach (Control control in controls) {
				control.Location = new Point(x, top + (20 - control.PreferredSize.Height) / 2);
				x += control.PreferredSize.Width + 22;
			}
		}

		#endregion

		#region Connect

		private ChoiceItem GetChoice(Int32 index) { return State.stops[index]; }

		#endregion

		#region Back

		private void UndoLastPoint() {
			// On an empty route nothing is removed, but the label and map still redraw.
			if (State.route.Count > 0) State.route.RemoveAt(State.route.Count - 1);
			UpdateEditLabel();
			RedrawMap();
		}

		#endregion

		#region Preview

		private void RefreshView() { ExportPoints(); }

		private void KeepSegmentEdit() { FinishSegmentEdit(true); }

		private void DiscardSegmentEdit() { FinishSegmentEdit(false); }

		#endregion

		#region Settings

		internal static String ReadStringSetting(Dictionary<String, Object> settings) {
			Object value;
			// Returns the `Strings.J()` value when the dictionary is null or lacks the key; a
			// value that is not a string yields null.
			if (settings == null || !settings.TryGetValue(Localization.Strings.hg(), out value)) return Localization.Strings.J();
			return value as String;
		}

		internal static Boolean ReadBoolSetting(Dictionary<String, Object> settings) {
			Object value;
			// True only when the key exists and holds a boxed true.
			return settings != null && settings.TryGetValue(Localization.Strings.hH(), out value) && value is Boolean flag && flag;
		}

		#endregion

		#region Rendering

		/// <summary>
		/// Scales by `Top`, then offsets by `Left` and `Width`: Left 10, Width 5, Top 2 and point
		/// (3,4) give (16,13).
		/// </summary>
		private static PointF TransformPoint(float x, float y, ref FloatTriple transform) {
			return new PointF(transform.Left + x * transform.Top, transform.Width + y * transform.Top); }

		private void OnBackdropPaint(Object sender, PaintEventArgs e) { PaintHeader(e.Graphics); }

		private void PaintHeader(Object sender, PaintEventArgs e) {
			Graphics g = e.Graphics;
			UiTheme.ApplyHighQualityRendering(g);
			// Draws a 1px rule along the bottom edge of the header.
			using (Pen line = new Pen(Color.FromArgb(16, 37, 26))) g.DrawLine(line, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
			String text = GetHeaderText();
			Color color = text == Localization.Strings.Fm() ? Palette.Amber : UiTheme.TextPrimary;
			using (Font font = UiTheme.CreateSymbolFont(32f)) {
				// Subtracting the left bearing puts the glyph's ink, not its cell, at the 36px
				// margin; the text is centred for a 32pt font.
				TextRenderer.DrawText(g, text, font, new Point(36 - UiTheme.MeasureLeftBearing(text, font, true), (headerPanel.Height - 32) / 2), color, TextFormatFlags.NoPadding);
			}
		}

		private void PaintSeparator(Object sender, PaintEventArgs e) { using (Pen pen = new Pen(UiTheme.SurfaceRaised)) e.Graphics.DrawLine(pen, 36, 0, footerPanel.Width - 36, 0); }

		#endregion

		#region Helpers

		private static void AppendLine(String line, ref TextBuilderHolder holder) {
			holder.Builder.AppendLine(line);
		}

		/// <summary>
		/// The first line is `hI` formatted with `entry.Name` and the id count, then one
		/// `ListingRow` line per id, then the `hi` line. An empty array still gives two lines.
		/// </summary>
		private static String[] BuildSummary(Int32[] ids, ref NamedEntry entry) {
			return new String[] { String.Format(Localization.Strings.hI(), entry.Name, ids.Length) }
				.Concat(ids.Select(DelegateCache.Holder.ListingRow))
				.Concat(new String[] { Localization.Strings.hi() })
				.ToArray();
		}

		private void OnBrandResized(Object sender, EventArgs e) { brandPanel.Invalidate(); }

		private void LayoutHeader(Object sender, EventArgs e) {
			// The home button is right-aligned with a 36px margin, and the section bar sits 16px to
			// its left.
			homeButton.SetBounds(headerPanel.Width - 36 - 112, 10, 112, 38);
			sectionBar.SetBounds(homeButton.Left - 16 - 236, 10, 236, 38);
			headerPanel.Invalidate();
		}

		private void OnHomeClicked(Object sender, EventArgs e) { Reset(); }

		private void OnPrimaryEnabledChanged(Object sender, EventArgs e) { footerPanel.Invalidate(); }
		/// <summary>
		/// Only a control with the `DarkBack` background triggers a pass that makes the labels in
		/// all of `pagePanel` transparent.
		/// </summary>
		private void OnControlAdded(Object sender, ControlEventArgs e) { if (e.Control.BackColor == UiTheme.DarkBack) UiTheme.MakeLabelsTransparent(pagePanel); }
		private void LayoutFooter(Object sender, EventArgs e) {
			primaryButton.SetBounds(footerPanel.Width - 36 - 150, 18, 150, 40);
			backButton.SetBounds(footerPanel.Width - 36 - 150 - 8 - 120, 18, 120, 40);
			copyrightLabel.SetBounds(36 - UiTheme.MeasureLeftBearing(Localization.Strings.al(), global::App.Fonts.Footnote, false), 18, CopyrightWidth + 8, 40);
		}

		private void OnPageResized(Object sender, EventArgs e) { LayoutTiles(); }

		private void LayoutContent(Object sender, EventArgs e) {
			titleLabel.Width = subtitleLabel.Width = contentPanel.Width - 72;
			// Non-navigable steps start content at 104, leaving room for the title and subtitle;
			// the footer height is subtracted only while it is visible.
			Int32 top = IsNavigable(currentStep) ? 18 : 104;
			pagePanel.SetBounds(36, top, contentPanel.Width - 72, contentPanel.Height - top - (footerPanel.Visible ? footerPanel.Height : 0) - 8);
		}

		private async void OnPrimaryClickedAsync(Object sender, EventArgs e) {
			// The action runs only while the primary button is enabled.
			if (!primaryButton.Enabled) return;
			await RunPrimaryActionAsync();
		}

		private void OnBackClicked(Object sender, EventArgs e) { if (backButton.Enabled) GoBack(); }

		private void OnDragDrop(Object sender, DragEventArgs e) { HandleDroppedFile(GetDroppedFile(e.Data)); }

		// If the user asked to close, abort the async worker and let the form go down.
		private void OnFormClosing(Object sender, FormClosingEventArgs e) {
			cancelSource?.Cancel();
			pollTimer?.Stop();
		}

		private async void OnStartedAsync(Object sender, EventArgs e) {
			// A pending message takes priority and skips the reset, timers and scan.
			if (PendingMessage != null) { RouteByName(PendingMessage); return; }
			RemoteDataService.ClearCache();
			if (isFormReady) {
				flow = Flow.None;
				activationPending = false;
				connectionPending = false;
				stepHistory.Clear();
				if (currentStep != Step.Welcome) ShowStep(Step.Welcome);
				BuildInstallerView();
			}
			StartTimers();
			// The scan is started before the export is awaited.
			RunScanAsync();
			await RunExportAsync();
		}

		private void OnHeartbeatTick(Object sender, EventArgs e) { ResetView(); }

		/// <summary>
		/// Enabled only when the name is not blank after trimming.
		/// </summary>
		private void OnInputChanged(Object sender, EventArgs e) { primaryButton.Enabled = nameBox.Text.Trim().Length > 0; }

		#endregion

		#region GPS

		private sealed class ActionContext {
			public GpxTrack Track;
			public String Text;
		}

		/// <summary>
		/// Coordinates are stored in millionths of a degree. `Pending` holds only for points
		/// already on the watch that are marked for deletion or whose name differs from the watch's
		/// copy.
		/// </summary>
		private sealed class Point2 {
			public Int32 Id;
			public Int64 LatE6;
			public Int64 LonE6;
			public Int32 Alt;
			public Int64 Time;
			public String WatchName;
			public String Name;
			public Boolean OnWatch;
			public Boolean DeleteOnWatch;
			public Boolean Queued;
			public Boolean Pending { get { return OnWatch && (DeleteOnWatch || Name != WatchName); } }
			public Double Lat { get { return LatE6 / 1e6; } }
			public Double Lon { get { return LonE6 / 1e6; } }
		}

		#endregion
		#region State
		private sealed class ChoiceItem {
			public LatLon2 Point;
			public String Label;
		}
		/// <summary>
		/// `selectedIndex` starts at -1 and `targetDistance` at NaN, values that no real index or
		/// distance takes.
		/// </summary>
		private sealed class WizardState {
			public Boolean autoFollow = true;
			public String watchKey = Localization.Strings.J();
			public String fileName = Localization.Strings.J();
			public String description = Localization.Strings.J();
			public List<ChoiceItem> stops = new List<ChoiceItem>();
			public Nullable<LatLon2> homePoint;
			public Nullable<LatLon2> startPoint;
			public Nullable<LatLon2> endPoint;
			public Double targetDistance = double.NaN;
			public String status = Localization.Strings.EP();
			public Int32 selectedIndex = -1;
			public List<LatLon2> route = new List<LatLon2>();
			public List<String> messages = new List<String>();
			public String notes = Localization.Strings.J();
			public String title;
			public List<global::App.Images.RouteSummary> legs;
			public List<Double> distances;
			public PathRangerInstaller.Field.Prefer preferredField;
			public Boolean isLocked;
			public Boolean isDirty;
		}
		private sealed class WatchSelection {
			public String Key;
			public PathRangerInstaller.Watch.FreeResult Source;
		}
		#endregion
	}
}
