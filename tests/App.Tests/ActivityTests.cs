using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace App.Tests
{
  // Activities: FIT files from the watch read by TrackFiles, and a track saved as GPX read back by GpxTrack2.
  public class ActivityTests
  {
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "activity-tests-" + Guid.NewGuid().ToString("N"));
    static readonly DateTime Epoch = new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);
    const long Start = 1083483000; // 2024-05-01 07:30 UTC in FIT seconds

    // A hike: file_id, then zigzag records 10 s apart, then the session.
    internal static byte[] Hike(int sport, int points)
    {
      var fit = new FitWriter()
        .Def(0, 0, false, new[] { 0, 1, 0 }).Data(0, 4)
        .Def(1, 20, false, new[] { 253, 4, 0x86, 0, 4, 0x85, 1, 4, 0x85, 2, 2, 0x84 });
      for (int i = 0; i < points; i++)
        fit.Data(1, Start + 10 * i, (1 << 25) + 3000 * i, (1 << 30) + (i % 2) * 2500, (800 + 5 * i) * 5);
      return fit.Def(2, 18, false, new[] { 253, 4, 0x86, 2, 4, 0x86, 5, 1, 0, 7, 4, 0x86, 8, 4, 0x86, 9, 4, 0x86, 22, 2, 0x84 })
        .Data(2, Start + 10 * points, Start, sport, 10000 * points + 5000, 10000 * points, 2500 * points, 5 * points).Build();
    }

    static List<(string path, GpxTrack track)> Load(params (string name, byte[] data)[] files)
    {
      string folder = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      foreach (var (name, data) in files)
        File.WriteAllBytes(Path.Combine(folder, name), data);
      return TrackFiles.LoadTracksInFolder(folder).ToList();
    }

    [Fact]
    public void ActivityFromWatchReadsAndArchivesAsGpx()
    {
      GpxTrack track = Assert.Single(Load(("hike.FIT", Hike(17, 6)), ("notes.txt", new byte[0]))).track;

      Assert.Equal((4, 17, "Hiking"), (track.FileType, track.Sport, track.SportName()));
      Assert.Equal((Epoch.AddSeconds(Start), 150.0, 60.0, 30.0), (track.StartTime, track.Distance, track.Duration, track.Ascent));
      Assert.Equal(6, track.Points.Count);
      ReadingRecord last = track.Points[5];
      Assert.Equal((2.8125 + 15000 * 180.0 / 2147483648.0, 90 + 2500 * 180.0 / 2147483648.0, 325.0, Epoch.AddSeconds(Start + 50)),
        (last.Latitude, last.Longitude, last.Altitude, last.Timestamp));

      string file = Path.Combine(Dir, track.SafeFileName() + ".gpx");
      Assert.StartsWith("Hiking 20", Path.GetFileName(file));
      track.Save(file, null);
      GpxTrack2 saved = GpxTrack2.LoadFile(file, out _);
      Assert.Equal(Path.GetFileNameWithoutExtension(file), saved.Name);
      Assert.Equal(track.Points.Select(p => (p.Latitude, p.Longitude, (double?)p.Altitude)),
        saved.Points.Select(p => (p.Latitude, p.Longitude, p.Elevation)));
    }

    [Fact]
    public void DamagedOrMissingFilesGiveNoTrack()
    {
      byte[] good = Hike(1, 3);
      byte[] flipped = (byte[])good.Clone();
      flipped[40] ^= 1;
      byte[] signature = (byte[])good.Clone();
      signature[9] = (byte)'X';
      var files = Load(("a.fit", flipped), ("b.fit", signature), ("c.fit", good.Take(good.Length - 5).ToArray()));

      Assert.Equal(3, files.Count);
      Assert.All(files, f => Assert.Null(f.track));
      Assert.Empty(TrackFiles.LoadTracksInFolder(Path.Combine(Dir, "none")));
    }

    [Fact]
    public void FitFormatRules()
    {
      long t0 = (Start & ~31) + 30; // low five bits 11110, so offset 2 rolls over to t0 + 4
      byte[] data = new FitWriter()
        // Big-endian record definition with one 3-byte developer field after the fields.
        .Def(0, 20, true, new[] { 253, 4, 0x86, 0, 4, 0x85, 1, 4, 0x85, 2, 2, 0x84, 78, 4, 0x86 }, 3)
        .Data(0, t0, 1 << 29, -(1 << 28), 3000, (500 + 123) * 5)
        // A record definition with no timestamp, for compressed-timestamp headers of local type 1.
        .Def(1, 20, false, new[] { 0, 4, 0x85, 1, 4, 0x85, 2, 2, 0x84 })
        .Data(0x80 | 1 << 5 | 2, 1 << 29, 1 << 28, 0xFFFF)
        .Data(0x80 | 1 << 5 | 3, 0x7FFFFFFF, 1 << 28, 3000)
        .Def(2, 18, false, new[] { 5, 1, 0, 7, 4, 0x86, 8, 4, 0x86, 22, 2, 0x84 })
        .Data(2, 0xFF, 60000, 0xFFFFFFFF, 0xFFFF)
        .Build();
      GpxTrack track = Assert.Single(Load(("rules.fit", data))).track;

      // Enhanced altitude wins over altitude; an invalid altitude is NaN; a record without position is no point.
      Assert.Equal(2, track.Points.Count);
      Assert.Equal((45.0, -22.5, 123.0, Epoch.AddSeconds(t0)), (track.Points[0].Latitude, track.Points[0].Longitude, track.Points[0].Altitude, track.Points[0].Timestamp));
      Assert.Equal((22.5, double.NaN, Epoch.AddSeconds(t0 + 4)), (track.Points[1].Longitude, track.Points[1].Altitude, track.Points[1].Timestamp));
      // Invalid sport, timer time and ascent: generic, elapsed time, no ascent, and no start time.
      Assert.Equal((0, 60.0, (double?)null, (DateTime?)null), (track.Sport, track.Duration, track.Ascent, track.StartTime));
    }
  }

  // Just enough of a FIT writer: definitions, data messages with the defined sizes and byte order,
  // and the 14-byte header with both CRCs.
  internal sealed class FitWriter
  {
    readonly List<byte> body = new List<byte>();
    readonly Dictionary<int, (int[] sizes, bool big, int developer)> defs = new Dictionary<int, (int[], bool, int)>();

    // fields: (number, size, base type) triples; developer: the developer fields' sizes.
    public FitWriter Def(int local, int global, bool big, int[] fields, params int[] developer)
    {
      body.Add((byte)(0x40 | (developer.Length > 0 ? 0x20 : 0) | local));
      body.AddRange(new byte[] { 0, (byte)(big ? 1 : 0) }.Concat(Bytes(global, 2, big)));
      body.Add((byte)(fields.Length / 3));
      body.AddRange(fields.Select(f => (byte)f));
      if (developer.Length > 0)
      {
        body.Add((byte)developer.Length);
        body.AddRange(developer.SelectMany(size => new byte[] { 0, (byte)size, 0 }));
      }
      defs[local] = (fields.Where((_, i) => i % 3 == 1).ToArray(), big, developer.Sum());
      return this;
    }

    public FitWriter Data(int header, params long[] values)
    {
      var (sizes, big, developer) = defs[header >= 0x80 ? (header >> 5) & 3 : header];
      body.Add((byte)header);
      for (int i = 0; i < values.Length; i++)
        body.AddRange(Bytes(values[i], sizes[i], big));
      body.AddRange(new byte[developer]);
      return this;
    }

    public byte[] Build()
    {
      var file = new List<byte> { 14, 0x20 };
      file.AddRange(Bytes(2132, 2, false).Concat(Bytes(body.Count, 4, false)).Concat(Encoding.ASCII.GetBytes(".FIT")));
      file.AddRange(Bytes(Crc(file), 2, false));
      file.AddRange(body);
      file.AddRange(Bytes(Crc(file), 2, false));
      return file.ToArray();
    }

    static IEnumerable<byte> Bytes(long value, int size, bool big)
    {
      var bytes = Enumerable.Range(0, size).Select(i => (byte)(value >> 8 * i));
      return big ? bytes.Reverse() : bytes;
    }

    // The FIT protocol's nibble-table CRC.
    static int Crc(IEnumerable<byte> data)
    {
      int[] table = { 0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401, 0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400 };
      int crc = 0;
      foreach (byte b in data)
        foreach (int nibble in new[] { b & 0xF, b >> 4 })
          crc = (crc >> 4) ^ table[crc & 0xF] ^ table[nibble];
      return crc;
    }
  }
}
