/*
 * An activity from the watch: the summary of its FIT file's session messages and the points of its
 * record messages, with a display name for the sport, a file-name-safe name and a GPX 1.1 writer
 * whose point, elevation and name elements are the ones GpxTrack2.LoadFile reads back. TrackFiles
 * reads every FIT file in a folder: file header and CRCs, definition and data messages (normal and
 * compressed-timestamp headers, either byte order, developer fields skipped), keeping only the
 * file_id, session and record fields; a field holding its base type's invalid value is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace App
{
    public sealed class GpxTrack
    {
        // FIT sport codes 0-19; later codes show their number.
        private static readonly string[] kSportNames =
        {
            "Generic", "Running", "Cycling", "Transition", "Fitness equipment", "Swimming", "Basketball", "Soccer",
            "Tennis", "American football", "Training", "Walking", "Cross-country skiing", "Alpine skiing",
            "Snowboarding", "Rowing", "Mountaineering", "Hiking", "Multisport", "Paddling"
        };

        public string              ActivityName;
        public int                 Sport;
        public int                 FileType;
        public DateTime?           StartTime;
        public double              Distance;
        public double              Duration;
        public double?             Ascent;
        public List<ReadingRecord> Points = new List<ReadingRecord>();

        public bool HasPoints() => Points.Count > 0;

        public string SportName() =>
            Sport >= 0 && Sport < kSportNames.Length ? kSportNames[Sport] : "Sport " + Sport;

        /// <summary>
        /// The title without the characters a file name cannot hold, e.g. "Hiking 2024-05-01 0730".
        /// </summary>
        public string SafeFileName()
        {
            string name = string.Concat(Title().Split(Path.GetInvalidFileNameChars())).Trim();
            return name.Length > 0 ? name : "Activity";
        }

        /// <summary>
        /// Writes the points under a name element, which is <paramref name="name"/> when given and
        /// the title otherwise. Points without altitude get no elevation element.
        /// </summary>
        public void Save(string path, string name)
        {
            XNamespace gpx = "http://www.topografix.com/GPX/1/1";
            new XDocument(new XElement(gpx + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", "App"),
                new XElement(gpx + "LineString", new XElement(gpx + "name", name ?? Title()),
                    Points.Select(p => new XElement(gpx + "coordinates",
                        new XAttribute("lat", p.Latitude), new XAttribute("lon", p.Longitude),
                        double.IsNaN(p.Altitude) ? null : new XElement(gpx + "elev", p.Altitude),
                        new XElement(gpx + "time", p.Timestamp)))))).Save(path);
        }

        // The activity name, else the sport and the local start time.
        private string Title() => ActivityName ?? SportName()
            + (StartTime.HasValue ? StartTime.Value.ToLocalTime().ToString(" yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) : "");
    }

    /// <summary>One recorded point; Altitude is NaN when the watch recorded none.</summary>
    public sealed class ReadingRecord
    {
        public double   Latitude;
        public double   Longitude;
        public double   Altitude;
        public DateTime Timestamp;
    }

    public static class TrackFiles
    {
        private static readonly DateTime kFitEpoch = new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);
        private const double kDegPerSemicircle = 180.0 / 2147483648.0;

        /// <summary>
        /// Every .fit file in the folder by name, with a null track for a file that does not read.
        /// A missing folder gives none.
        /// </summary>
        public static IEnumerable<(string path, GpxTrack track)> LoadTracksInFolder(string folder)
        {
            if (!Directory.Exists(folder)) yield break;
            foreach (string path in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                if (!string.Equals(Path.GetExtension(path), ".fit", StringComparison.OrdinalIgnoreCase)) continue;
                GpxTrack track;
                try { track = ReadFit(File.ReadAllBytes(path)); }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
                {
                    track = null;
                }
                yield return (path, track);
            }
        }

        private static GpxTrack ReadFit(byte[] data)
        {
            // Header: its size, protocol and profile versions, the data size, ".FIT" and, in a
            // 14-byte header, its own CRC (0 when not computed). The file's CRC follows the data.
            int headerSize = data.Length > 0 ? data[0] : 0;
            if (headerSize < 12 || data.Length < headerSize + 2 || Encoding.ASCII.GetString(data, 8, 4) != ".FIT")
                throw new InvalidDataException("Not a FIT file.");
            long end = headerSize + (long)ReadInt(data, 4, 4, false);
            if (end + 2 > data.Length)
                throw new InvalidDataException("Truncated FIT file.");
            ulong headerCrc = headerSize >= 14 ? ReadInt(data, 12, 2, false) : 0;
            if ((headerCrc != 0 && (ulong)Crc(data, 12) != headerCrc) || Crc(data, end + 2) != 0)
                throw new InvalidDataException("Bad FIT CRC.");

            var track       = new GpxTrack();
            var definitions = new Definition[16];
            long lastTime   = 0;
            int sessions    = 0;
            long pos        = headerSize;
            void Need(long count)
            {
                if (pos + count > end) throw new InvalidDataException("Truncated FIT message.");
            }

            while (pos < end)
            {
                int header = data[pos++];
                long? time = null;
                Definition def;
                if ((header & 0x80) != 0)
                {
                    // Compressed timestamp: the local type in bits 5-6 and a 5-bit offset that
                    // replaces the low bits of the last timestamp, rolling over when it is smaller.
                    int offset = header & 0x1F;
                    lastTime = (lastTime & ~0x1FL) + offset + (offset < (lastTime & 0x1F) ? 0x20 : 0);
                    time = lastTime;
                    def  = definitions[(header >> 5) & 3];
                }
                else if ((header & 0x40) != 0)
                {
                    // Definition: reserved, architecture (1 = big endian), global number, fields of
                    // (number, size, base type), then with bit 5 set the developer fields.
                    Need(5);
                    def = new Definition { BigEndian = data[pos + 1] == 1 };
                    def.Global = (int)ReadInt(data, pos + 2, 2, def.BigEndian);
                    int count = data[pos + 4];
                    pos += 5;
                    Need(3 * count);
                    for (int i = 0; i < count; i++, pos += 3)
                    {
                        def.Fields.Add((data[pos], data[pos + 1], data[pos + 2]));
                        def.Length += data[pos + 1];
                    }
                    if ((header & 0x20) != 0)
                    {
                        Need(1);
                        int developerCount = data[pos++];
                        Need(3 * developerCount);
                        for (int i = 0; i < developerCount; i++, pos += 3)
                            def.Length += data[pos + 1];
                    }
                    definitions[header & 0x0F] = def;
                    continue;
                }
                else
                {
                    def = definitions[header & 0x0F];
                }
                if (def == null) throw new InvalidDataException("FIT data message without definition.");
                Need(def.Length);

                var values = new Dictionary<int, long>();
                long at = pos;
                foreach (var (number, size, type) in def.Fields)
                {
                    long? value = ReadValue(data, at, size, type, def.BigEndian);
                    if (value.HasValue) values[number] = value.Value;
                    at += size;
                }
                pos += def.Length;
                if (time == null && values.TryGetValue(253, out long stamp)) time = lastTime = stamp;
                double? Get(int number, double scale) => values.TryGetValue(number, out long v) ? v / scale : (double?)null;

                switch (def.Global)
                {
                    case 0: // file_id
                        track.FileType = (int)(Get(0, 1) ?? 0);
                        break;
                    case 18: // session: sport and start from the first, totals over all
                        if (sessions++ == 0)
                        {
                            track.Sport     = (int)(Get(5, 1) ?? 0);
                            track.StartTime = Get(2, 1) is double start ? kFitEpoch.AddSeconds(start) : (DateTime?)null;
                        }
                        track.Distance += Get(9, 100) ?? 0;
                        track.Duration += Get(8, 1000) ?? Get(7, 1000) ?? 0;
                        if (Get(22, 1) is double ascent) track.Ascent = (track.Ascent ?? 0) + ascent;
                        break;
                    case 20: // record: only those with a position become points
                        if (Get(0, 1) is double lat && Get(1, 1) is double lon)
                            track.Points.Add(new ReadingRecord
                            {
                                Latitude  = lat * kDegPerSemicircle,
                                Longitude = lon * kDegPerSemicircle,
                                Altitude  = (Get(78, 5) ?? Get(2, 5) ?? double.NaN) - 500,
                                Timestamp = kFitEpoch.AddSeconds(time ?? lastTime)
                            });
                        break;
                }
            }
            return track;
        }

        /// <summary>
        /// The field's first element as an integer, or null for its base type's invalid value:
        /// all ones when unsigned, the largest value when signed, zero for the z types. Strings,
        /// floats, bytes and 64-bit values are not read.
        /// </summary>
        private static long? ReadValue(byte[] data, long pos, int size, int type, bool bigEndian)
        {
            int baseType = type & 0x1F;
            int width = baseType switch { 0 or 1 or 2 or 10 => 1, 3 or 4 or 11 => 2, 5 or 6 or 12 => 4, _ => 0 };
            if (width == 0 || width > size) return null;
            ulong raw     = ReadInt(data, pos, width, bigEndian);
            bool isSigned = baseType == 1 || baseType == 3 || baseType == 5;
            ulong invalid = baseType >= 10 ? 0 : (isSigned ? (1UL << (8 * width - 1)) : (1UL << (8 * width))) - 1;
            if (raw == invalid) return null;
            int shift = 64 - 8 * width;
            return isSigned ? ((long)raw << shift) >> shift : (long)raw;
        }

        private static ulong ReadInt(byte[] data, long pos, int size, bool bigEndian)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
                value |= (ulong)data[pos + i] << (8 * (bigEndian ? size - 1 - i : i));
            return value;
        }

        // FIT's CRC-16 (reflected polynomial 0xA001, start 0) of the first count bytes; over bytes
        // that end with their own CRC, low byte first, it comes to 0.
        private static int Crc(byte[] data, long count)
        {
            int crc = 0;
            for (long i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        private sealed class Definition
        {
            public int  Global;
            public bool BigEndian;
            public int  Length;
            public List<(int number, int size, int type)> Fields = new List<(int, int, int)>();
        }
    }
}
