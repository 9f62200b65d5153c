/*
 * The report mode: one line per activity file in a folder (the log folder unless a third argument
 * names another), as the Activities page reads them: sport, local start, distance, duration, ascent
 * and point count, written to the file named by the second argument. A file that does not read is
 * listed as unreadable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace App
{
    internal static class ReportGenerator
    {
        public static void RunReport(string[] args)
        {
            string folder = args.Length >= 3 ? args[2] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.Strings.A(), Localization.Strings.Ci());
            var report = new StringBuilder();
            int count = 0;
            double distance = 0;
            foreach ((string path, GpxTrack track) in TrackFiles.LoadTracksInFolder(folder))
            {
                count++;
                if (track == null)
                {
                    report.AppendLine(Path.GetFileName(path) + "\tunreadable");
                    continue;
                }
                distance += track.Distance;
                report.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2:yyyy-MM-dd HH:mm}\t{3:0.00} km\t{4}\t{5:0} m\t{6} points",
                    Path.GetFileName(path), track.SportName(), track.StartTime?.ToLocalTime(), track.Distance / 1000, TimeSpan.FromSeconds(track.Duration), track.Ascent ?? 0, track.Points.Count));
            }
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} activities, {1:0.00} km", count, distance / 1000));
            File.WriteAllText(args[1], report.ToString());
        }
    }
}
