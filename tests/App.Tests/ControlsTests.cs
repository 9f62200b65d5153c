/*
 * Drives the UI controls on their own, each in a plain form or with no form: the code entry box,
 * encrypted settings, text measuring, the package list, the button bar, the wheel filter and the
 * map host. Keyboard and mouse input reaches a control by calling its protected handlers through
 * Raise, as a window would. The wheel test is the exception: it builds a window message and hands
 * it straight to WheelMessageFilter. The map test places points in known spots and reads back the
 * pixel colours painted there, before and after a drag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using App.Images;
using App.Lists;
using PathRangerInstaller.Field;
using Xunit;

namespace App.Tests
{
  public class ControlsTests
  {
    // Raises a protected input handler (OnKeyDown, OnMouseMove, ...) as the window would.
    static void Raise(Control c, string handler, EventArgs e) =>
      c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });

    [Fact]
    public void CodeBoxKeepsOnlyItsAlphabetAndSubmitsOnEnter()
    {
      // The input is sixteen characters and the box keeps eight: lower case comes out upper case,
      // and the hyphen, digits, space and the letter 'o' are all dropped.
      var box = new CodeEntryBox();
      int submitted = 0;
      box.Submitted += () => submitted++;
      box.Text = "ab-1o0cd efghjkl";
      Assert.Equal("ABCDEFGH", box.Text);
      // Backspace arrives through OnKeyDown and removes the last kept character, so the next typed
      // letter has a free place.
      Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Back));
      Assert.Equal("ABCDEFG", box.Text);
      // Typed characters go through OnKeyPress and pass the same filter: 'z' is raised and
      // appended, and '!' leaves the text as it was.
      Raise(box, "OnKeyPress", new KeyPressEventArgs('z'));
      Raise(box, "OnKeyPress", new KeyPressEventArgs('!'));
      Assert.Equal("ABCDEFGZ", box.Text);
      // Enter is a key-down, not a key press, and it raises Submitted once.
      Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Return));
      Assert.Equal(1, submitted);
    }

    [Fact]
    public void ProtectedKeysAreStoredEncryptedAndReadBack()
    {
      // The settings file path is the local application data folder joined with two names from
      // Localization, so the test can open the file that SetValue writes.
      string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.Strings.A(), Localization.Strings.KJ());
      // head is the start of the line SetValue writes for this key, the key followed by two more
      // Localization pieces; the rest of that line is the stored cipher.
      string key = Localization.Strings.bg() + "unit1", head = key + Localization.Strings.Ki() + Localization.Strings.KI();
      ProtectedSettings.SetValue(key, "secret-key");
      string line = Array.Find(File.ReadAllLines(file), l => l.StartsWith(head));
      // The plain value must not appear in the stored line, which shows SetValue encrypted it.
      Assert.DoesNotContain("secret-key", line);
      // GetValue reads "key=" lines and skips a six-character marker; under the stand-in the
      // separator and marker are other text, so the stored cipher is put in that form here.
      File.AppendAllText(file, key + "=" + Localization.Strings.KI().PadRight(6, '_') + line.Substring(head.Length) + "\n");
      // GetValue finds the appended line and decrypts its cipher back to the value that was
      // written.
      Assert.Equal("secret-key", ProtectedSettings.GetValue(key));
    }

    [Fact]
    public void BlankTextMeasuresTheFallbackGlyph()
    {
      // Null text and text of spaces alone must measure the same, so blank text falls back to one
      // measurement.
      Assert.Equal(UiTheme.MeasureLeftBearing(null, Fonts.Small, true), UiTheme.MeasureLeftBearing("  ", Fonts.Small, true));
    }

    [Fact]
    public void LibraryListSkipsHeadersAndDrawsPackages()
    {
      var list = new ItemList { Size = new Size(400, 300) };
      var package = new PackageManifest { Title = "alps", Label = "Alps", Tags = new[] { "a", "b" } };
      package.Exports[list.currentKey] = new ManifestEntry { Length = 5242880 };
      list.Items.AddRange(new object[] { "Europe", package });
      int changes = 0;
      list.SelectionChanged += (s, e) => changes++;
      // Index 0 holds the string "Europe", a header, so the list moves the selection on to the
      // package and raises SelectionChanged only once.
      list.SelectedIndex = 0;
      Assert.Same(package, list.SelectedItem);
      Assert.Equal(1, changes);
      // Drawing into a bitmap runs the list's painting of both the header and the package; the
      // test only needs this to finish without an exception.
      using (var bitmap = new Bitmap(400, 300)) list.DrawToBitmap(bitmap, new Rectangle(0, 0, 400, 300));
    }

    [Fact]
    public void ButtonBarFoldsUncheckedItemsThatDoNotFit()
    {
      var bar = new ButtonBar { Width = 2000 };
      // The first item is added with the third argument true, the checked one, which stays visible
      // when room runs short.
      var first = bar.AddItem("Routes", null, true);
      var last = bar.AddItem("Activities", null);
      Assert.True(last.Button.Visible);
      // The new width is the first button's preferred width plus 10 pixels, so the second button
      // no longer fits and is folded away.
      bar.Width = first.Button.GetPreferredWidth() + 10;
      Assert.True(first.Button.Visible);
      Assert.False(last.Button.Visible);
    }

    [Fact]
    public void WheelGoesToTheListUnderThePointer()
    {
      using (var form = new Form { ClientSize = new Size(400, 300) })
      {
        // The list covers x from 0 to 200 of a 400-pixel-wide form, so x = 100 is over it and x =
        // 300 is not.
        var list = new ItemList { Bounds = new Rectangle(0, 0, 200, 300) };
        for (int n = 0; n < 20; n++) list.Items.Add("row");
        form.Controls.Add(list);
        form.Show();
        Func<int, bool> wheelAt = x =>
        {
          Point p = form.PointToScreen(new Point(x, 150));
          // The message carries a wheel delta of -120 in the high word of wParam and the screen
          // point in lParam, y in the high 16 bits and x in the low 16.
          var m = Message.Create(form.Handle, 0x020A, (IntPtr)(-120 << 16), (IntPtr)((p.Y << 16) | (p.X & 0xFFFF)));
          return new WheelMessageFilter().PreFilterMessage(ref m);
        };
        // Over the list the filter takes the message and returns true; outside it returns false
        // and the message goes on as usual.
        Assert.True(wheelAt(100));
        Assert.False(wheelAt(300));
      }
    }

    [Fact]
    public void MapHostPaintsMarkersAndRoutesWhereTheEngineSaysAndPansOnDrag()
    {
      using (var form = new Form { ClientSize = new Size(600, 400) })
      {
        var map = new MapUi.MapControl { Bounds = new Rectangle(0, 0, 600, 400) };
        form.Controls.Add(map);
        form.Show();
        var engine = map.Engine;
        // Terrain, route and beacon layers, labels and the grid are all turned off, so the only
        // things painted are the test's route and marker.
        engine.ShowTerrain = engine.ShowRoutes = engine.ShowBeacons = engine.ShowLabels = false;
        engine.GridKind = 0;
        engine.ShowCursorInfo = false; // its MGRS readout needs the hidden letter table
        LatLon2 a = new LatLon2(3.20, 101.85), b = new LatLon2(3.24, 101.90), me = new LatLon2(3.26, 101.84);
        engine.Routes.Add(new Polyline { Points = new List<LatLon2> { a, b }, StrokeColor = 0xFFFF0000u, IsClosed = false });
        engine.Markers.Add(new MapMarker { Location = me, Kind = MarkerKind.Me });
        // The centre lies between the three points and zoom 12 keeps all of them on the 600 × 400
        // control.
        engine.SetCenterZoom(new LatLon2(3.23, 101.87), 12);
        // Each call renders the whole control again, so a pixel read after the drag shows the
        // map's new position.
        Func<FloatPoint, int> pixel = p =>
        {
          using (var bitmap = new Bitmap(600, 400))
          {
            map.DrawToBitmap(bitmap, new Rectangle(0, 0, 600, 400));
            return bitmap.GetPixel((int)p.Horizontal, (int)p.Vertical).ToArgb();
          }
        };
        FloatPoint start = engine.ToScreen(me);
        // The Me marker's colour must sit at the screen point the engine reports for it, so
        // painting and ToScreen agree.
        Assert.Equal(Color.FromArgb(34, 211, 238).ToArgb(), pixel(start));
        FloatPoint pa = engine.ToScreen(a), pb = engine.ToScreen(b);
        // StrokeColor 0xFFFF0000 is opaque red, so the pixel halfway between the two route ends
        // must be red.
        Assert.Equal(Color.Red.ToArgb(), pixel(new FloatPoint((pa.Horizontal + pb.Horizontal) / 2, (pa.Vertical + pb.Vertical) / 2)));
        bool tapped = false;
        engine.MapTapped += p => tapped = true;
        // A left drag from (300, 200) to (350, 230) moves the pointer by 50 and 30 pixels, and the
        // map must pan by the same amount.
        Raise(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 200, 0));
        Raise(map, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 350, 230, 0));
        Raise(map, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 350, 230, 0));
        FloatPoint moved = engine.ToScreen(me);
        // After the pan the marker's screen point has moved by exactly that offset, within two
        // decimal places.
        Assert.Equal(start.Horizontal + 50, moved.Horizontal, 2);
        Assert.Equal(start.Vertical + 30, moved.Vertical, 2);
        Assert.Equal(Color.FromArgb(34, 211, 238).ToArgb(), pixel(moved));
        // A press, move and release that pans the map must not also be taken as a tap.
        Assert.False(tapped);
      }
    }
  }
}
