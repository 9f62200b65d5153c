/*
 * Handles startup. Main first sets shared image-cache and map-control settings, then compares the
 * first argument with a set of stored mode strings. Each mode either produces its output without a
 * window (report, diagnostics) or runs a MainForm whose Shown event starts an async task or
 * WinForms timers that write files and then close the form. Closing the form ends Application.Run,
 * and the mode then returns. With no matching mode, Main shows warnings about Windows or .NET if
 * needed and then runs the main form normally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Localization;

namespace App
{
  internal static class Program
  {
    [STAThread]
    private static void Main(string[] args)
    {
      // These static settings are assigned before any mode branch, so report, diagnostics and
      // every form mode see the same cache folder, source URL and protected-settings delegates. An
      // unset environment variable falls back to the built-in URL.
      Images.FileCache.CacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Strings.A(), Strings.iU());
      Images.FileCache.SourceUrl = Environment.GetEnvironmentVariable(Strings.iu()) ?? Strings.iV();
      Images.MapControl.GeocodeLookup = ProtectedSettings.GetValue;
      Images.MapControl.StoreSetting = ProtectedSettings.SetValue;
      Application.AddMessageFilter(new WheelMessageFilter());
      // Each mode needs a minimum argument count, so the argN indexing inside a branch never goes
      // out of range. Arguments that are too few for every mode fall through to the normal
      // interactive startup.
      if (args.Length >= 2 && args[0] == Strings.iv())
      {
        ReportGenerator.RunReport(args);
        return;
      }
      if (args.Length >= 2 && args[0] == Strings.iW())
      {
        Application.EnableVisualStyles();
        MainForm form = new MainForm();
        // The handler is async, so the form stays responsive while the code is awaited. Closing it
        // afterwards ends Application.Run, which returns from Main after the result file has been
        // written.
        form.Shown += async (sender, e) =>
        {
          string result = await form.WaitForCodeAsync();
          File.WriteAllText(args[1], result);
          form.Close();
        };
        Application.Run(form);
        return;
      }
      if (args.Length >= 3 && args[0] == Strings.iw())
      {
        Application.EnableVisualStyles();
        MainForm form = new MainForm { PendingMessage = Strings.iX() };
        form.Shown += async (sender, e) =>
        {
          string result = await form.RequestCodeAsync(args[2]);
          File.WriteAllText(args[1], result);
          form.Close();
        };
        Application.Run(form);
        return;
      }
      if (args.Length >= 3 && args[0] == Strings.ix())
      {
        Application.EnableVisualStyles();
        string outputDir = args[1];
        Directory.CreateDirectory(outputDir);
        MainForm form = new MainForm { isFormReady = true };
        DateTime startTime = DateTime.Now;
        int counter = 0;
        string lastStatus = null;
        System.Windows.Forms.Timer captureTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer { Interval = 250 };
        // Polls every 250 ms and appends a line only when the summary text changes, so the log
        // holds transitions stamped with elapsed seconds. The run length in args[2] is parsed with
        // the invariant culture on each tick. For example, "12.5" stops both timers and closes the
        // form on the first poll after 12.5 seconds.
        pollTimer.Tick += (sender, e) =>
        {
          string status = form.GetStateSummary();
          if (status != lastStatus)
          {
            lastStatus = status;
            File.AppendAllText(Path.Combine(outputDir, Strings.OA()), string.Format(Strings.Oa(), (DateTime.Now - startTime).TotalSeconds, status, Environment.NewLine));
          }
          if ((DateTime.Now - startTime).TotalSeconds > double.Parse(args[2], CultureInfo.InvariantCulture))
          {
            pollTimer.Stop();
            captureTimer.Stop();
            form.Close();
          }
        };
        // The counter++ inside the format call is evaluated before CaptureWindow runs, so file
        // numbers still advance when a capture throws. The empty catch lets later captures
        // continue.
        captureTimer.Tick += (sender, e) =>
        {
          try
          {
            Program.CaptureWindow(form, Path.Combine(outputDir, string.Format(Strings.OB(), counter++)));
          }
          catch
          {
          }
        };
        // Both timers start only once the window is shown, so the elapsed-time clock is already
        // running but no capture is taken before the handle exists.
        form.Shown += (sender, e) =>
        {
          pollTimer.Start();
          captureTimer.Start();
        };
        Application.Run(form);
        return;
      }
      if (args.Length >= 3 && args[0] == Strings.iY())
      {
        Application.EnableVisualStyles();
        MainForm form = new MainForm { isFormReady = true };
        // Seconds become milliseconds and the cast truncates, so "1.5" gives 1500 ms. A value that
        // yields less than 1 makes Timer.Interval throw ArgumentOutOfRangeException before the
        // form runs.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = (int) (double.Parse(args[2], CultureInfo.InvariantCulture) * 1000.0) };
        timer.Tick += (sender, e) =>
        {
          timer.Stop();
          Program.CaptureWindow(form, args[1]);
          form.Close();
        };
        form.Shown += (sender, e) => timer.Start();
        Application.Run(form);
        return;
      }
      if (args.Length >= 2 && args[0] == Strings.iy())
      {
        Program.WriteDiagnostics(args);
        return;
      }
      if (args.Length >= 3 && args[0] == Strings.iZ())
      {
        Program.CaptureScreen(args[1], args[2]);
        return;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Neither check stops startup. After the old-Windows warning, or after the .NET prompt is
      // answered, execution still reaches the Application.Run below. The .NET check runs only when
      // the Windows check passes.
      if (!WindowsInfo.IsWindows7OrLater())
      {
        MessageBox.Show(Strings.iz() + Environment.NewLine + Environment.NewLine + Strings.JA() + WindowsInfo.GetDisplayName() + Strings.Ja(), Strings.Fn(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
      else if (!WindowsInfo.IsDotNet48OrLater() && MessageBox.Show(Strings.JB() + Environment.NewLine + Environment.NewLine + Strings.Jb() + WindowsInfo.GetDisplayName() + Strings.JC(), Strings.Fn(), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
      {
        Process.Start(Strings.Jc());
      }
      Application.Run(new MainForm
      {
        isFormReady = true
      });
    }

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

    /// <summary>
    /// Draws the window into a bitmap of the form's outer size through PrintWindow. The return
    /// value is not checked, so the file is saved whether or not drawing succeeded. The device
    /// context must be released before the Graphics is disposed.
    /// </summary>
    private static void CaptureWindow(Form form, string path)
    {
      using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
      {
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
          IntPtr hdc = graphics.GetHdc();
          Program.PrintWindow(form.Handle, hdc, 2U);
          graphics.ReleaseHdc(hdc);
        }
        bitmap.Save(path);
      }
    }

    private static void CaptureScreen(string message, string outputPath)
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      MainForm form = new MainForm { PendingMessage = message };
      string windowSize = Environment.GetEnvironmentVariable(Strings.JD());
      // The value is split on 'x' and the first two parts are read as width and height, so
      // "800x600" places an 800 by 600 window at the top-left of the screen. Non-numeric parts
      // make int.Parse throw.
      if (windowSize != null && windowSize.Contains(Strings.Jd()))
      {
        string[] parts = windowSize.Split('x');
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(0, 0);
        form.Size = new Size(int.Parse(parts[0]), int.Parse(parts[1]));
      }
      bool longDelay = message.StartsWith(Strings.Eb()) || message.StartsWith(Strings.CJ()) || message.StartsWith(Strings.Hn()) || message.StartsWith(Strings.Cg()) || message.StartsWith(Strings.CI()) || message.StartsWith(Strings.Ci());
      // The exact-match test is evaluated first, so a message equal to one of the four strings
      // gets 4000 ms even if it also starts with a listed prefix. Only a positive integer in the
      // environment variable replaces the chosen delay.
      int delay = message == Strings.N() || message == Strings.HU() || message == Strings.Hp() || message == Strings.HR() ? 4000 : (longDelay ? 14000 : 1500);
      int overrideDelay;
      if (int.TryParse(Environment.GetEnvironmentVariable(Strings.JE()), out overrideDelay) && overrideDelay > 0)
      {
        delay = overrideDelay;
      }
      System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = delay };
      timer.Tick += (sender, e) =>
      {
        timer.Stop();
        // The control layout is written only when this variable is set, and before the screenshot,
        // so both files describe the same state of the form.
        string layoutPath = Environment.GetEnvironmentVariable(Strings.Ob());
        if (layoutPath != null)
        {
          StringBuilder builder = new StringBuilder();
          builder.AppendLine(Strings.OC() + form.ClientSize.ToString());
          foreach (Control control in form.Controls)
            Program.DumpControl(control, 0, builder);
          File.WriteAllText(layoutPath, builder.ToString());
        }
        using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
        {
          using (Graphics graphics = Graphics.FromImage(bitmap))
          {
            IntPtr hdc = graphics.GetHdc();
            Program.PrintWindow(form.Handle, hdc, 2U);
            graphics.ReleaseHdc(hdc);
          }
          bitmap.Save(outputPath);
        }
        form.Close();
      };
      form.Shown += (sender, e) => timer.Start();
      Application.Run(form);
    }

    private static void WriteDiagnostics(string[] args)
    {
      StringBuilder stringBuilder = new StringBuilder();
      // The fonts are created only to report their resolved names and styles, and each is disposed
      // once the line is formatted.
      using (Font titleFont = UiTheme.CreateTitleFont(12f))
      {
        using (Font subtitleFont = UiTheme.CreateSubtitleFont(12f))
        {
          using (Font bodyFont = UiTheme.CreateFont(12f, FontStyle.Regular))
          {
            stringBuilder.AppendLine(string.Format(Strings.Je(), titleFont.Name, titleFont.Style, subtitleFont.Name, subtitleFont.Style, bodyFont.Name, UiTheme.FontReport));
          }
        }
      }
      stringBuilder.AppendLine(string.Format(Strings.JF(), WindowsInfo.GetDisplayName(), WindowsInfo.GetBuildNumber(), WindowsInfo.IsWindows7OrLater(), WindowsInfo.GetDotNetRelease(), WindowsInfo.IsDotNet48OrLater()));
      // All device and network work sits in this try, so any failure, including an empty place
      // list making result[0] throw, adds the exception text and the report is still written at
      // the end.
      try
      {
        List<PackageManifest> places = RemoteDataService.LoadPlacesAsync().GetAwaiter().GetResult();
        stringBuilder.AppendLine(string.Format(Strings.Jf(), places.Count, places[0].Label, places[0].BuildKey(), places[0].Exports[Strings.Cy()].Length));
        if (args.Length >= 3)
        {
          string err;
          GpxTrack2 track = GpxTrack2.LoadFile(args[2], out err);
          stringBuilder.AppendLine(string.Format(Strings.JG(), track.Name, track.Points.Count, track.TotalDistance, track.Markers.Count, track.HasElevation));
          stringBuilder.AppendLine(Strings.Jg() + track.EncodePoints().Length.ToString());
        }
        PathRangerInstaller.Watch watch = TaskHelpers.Run<PathRangerInstaller.Watch>(() => PathRangerInstaller.Watch.Find()).GetAwaiter().GetResult();
        stringBuilder.AppendLine(Strings.JH() + (watch == null ? Strings.JI() : watch.DeviceName + Strings.g() + watch.Model + Strings.g() + watch.SizeMm + Strings.Jh() + watch.PartNumber));
        if (watch != null)
        {
          stringBuilder.AppendLine(string.Format(Strings.Ji(), watch.UnitId, watch.Supported, watch.Beta, watch.FileKey, watch.Info?.DisplayName));
          TaskHelpers.Run<bool>(() =>
          {
            watch.CheckApp();
            watch.ReadStorage();
            return true;
          }).GetAwaiter().GetResult();
          stringBuilder.AppendLine(string.Format(Strings.JJ(), watch.StorageFree, watch.StorageTotal, watch.AppSpace, watch.OtherAppsBytes, watch.AppBytes, watch.RoomForMap, watch.HasApp));
          string tempDir = Path.Combine(Path.GetTempPath(), Strings.A(), Strings.Jj());
          Directory.CreateDirectory(tempDir);
          string logPath = TaskHelpers.Run<string>(() => watch.CopyLog(tempDir)).GetAwaiter().GetResult();
          if (logPath == null)
          {
            stringBuilder.AppendLine(Strings.JK());
          }
          else
          {
            string[] lines = File.ReadAllLines(logPath);
            int end = Array.FindLastIndex<string>(lines, line => line.StartsWith(Strings.hi()));
            int index = end < 0 ? -1 : Array.FindLastIndex<string>(lines, end, line => line.StartsWith(Strings.le()));
            stringBuilder.AppendLine(string.Format(Strings.Jk(), lines.Length) + (index < 0 ? Strings.JL() : lines[index]));
            for (int i = index + 1; index >= 0 && i < end; ++i)
              stringBuilder.AppendLine(Strings.Jl() + lines[i]);
          }
          string programPath = Environment.GetEnvironmentVariable(Strings.JM());
          if (!string.IsNullOrEmpty(programPath) && File.Exists(programPath))
          {
            // The report so far, plus a timestamp, is saved before the install, so the file
            // already has content while the install runs. The final write below replaces it.
            File.WriteAllText(args[1], stringBuilder.ToString() + Strings.Jm() + DateTime.Now.ToString(Strings.fy()) + Environment.NewLine);
            // The time is taken just before the install call, so the reported seconds cover
            // InstallPrg and EnsureLogFile together.
            DateTime now = DateTime.Now;
            TaskHelpers.Run<bool>(() =>
            {
              watch.InstallPrg(programPath, null);
              watch.EnsureLogFile();
              return true;
            }).GetAwaiter().GetResult();
            stringBuilder.AppendLine(string.Format(Strings.JN(), Path.GetFileName(programPath), (DateTime.Now - now).TotalSeconds));
          }
        }
      }
      catch (Exception ex)
      {
        stringBuilder.AppendLine(Strings.Ik() + ex?.ToString());
      }
      File.WriteAllText(args[1], stringBuilder.ToString());
    }

    private static void DumpControl(Control control, int depth, StringBuilder builder)
    {
      // Indents two spaces per depth level and cuts control text to 30 characters. Depth 0 to 3 is
      // printed, but children of a depth-3 control are not visited.
      builder.AppendLine(new string(' ', depth * 2) + control.GetType().Name + Strings.g() + control.Bounds.ToString() + (control.Visible ? Strings.J() : Strings.Jn()) + Strings.JO() + (control.Text.Length > 30 ? control.Text.Substring(0, 30) : control.Text) + Strings.Jo());
      if (depth >= 3)
      {
        return;
      }
      foreach (Control child in control.Controls)
        Program.DumpControl(child, depth + 1, builder);
    }
  }
}
