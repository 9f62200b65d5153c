/*
 * The command-line modes that open no window, run as their users run them: App.exe under mono with
 * the mode's arguments, the harness's stand-in watch (WATCH_DIR) and its data host (iu).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace App.Tests
{
    public class ModeTests
    {
        /// <summary>Runs App.exe with the mode, an output file and the rest; returns the output's lines.</summary>
        static string[] Run(FormHarness h, string program, string mode, params string[] rest)
        {
            // The mode writes its output to this file in the harness folder, and the test reads it
            // back.
            string output = Path.Combine(h.Dir, "out.txt");
            // Each argument is quoted so that paths with spaces stay whole. UseShellExecute must
            // be false for the EnvironmentVariables set below to reach the process.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(MainForm).Assembly.Location, mode, output }.Concat(rest).Select(a => "\"" + a + "\"")))
                { UseShellExecute = false };
            // With no harness server, the data host points at a local port that the harness does
            // not serve.
            start.EnvironmentVariables["iu"] = h.Server?.Url ?? "http://127.0.0.1:9/";
            if (program != null)
                start.EnvironmentVariables["JM"] = program;
            using (Process process = Process.Start(start))
                Assert.True(process.WaitForExit(120000));
            // If the mode never created the output file, this read throws and the test fails.
            return File.ReadAllLines(output);
        }

        [Fact]
        public void Report_lists_each_activity_file_and_the_total()
        {
            using (var h = new FormHarness(startServer: false))
            {
                string folder = Path.Combine(h.WatchDir, "Bl", "Activity");
                // A file in the activity folder that is not FIT data is listed as unreadable
                // rather than stopping the report.
                File.WriteAllText(Path.Combine(folder, "broken.fit"), "not a FIT file");
                string[] lines = Run(h, null, "iv", folder);
                Assert.Equal("broken.fit\tunreadable", lines[3]);
                // Day, hour and minute are left open in the pattern, so the start time matches
                // however it is rendered locally.
                Assert.Matches(@"^2024-05-03-06-45-00\.fit\tHiking\t2024-05-\d\d \d\d:\d\d\t5\.61 km\t01:19:00\t180 m\t80 points$", lines[1]);
                Assert.Equal("4 activities, 12.03 km", lines[4]);
            }
        }

        [Fact]
        public void Diagnostics_reads_the_catalogue_route_and_watch_and_installs_the_program()
        {
            using (var h = new FormHarness())
            {
                string route = Path.Combine(h.Dir, "route.gpx"), program = Path.Combine(h.Dir, "app.prg");
                File.WriteAllText(route, "<gpx><coordinates lat=\"3.2318\" lon=\"101.8738\"/><coordinates lat=\"3.244\" lon=\"101.889\"/></gpx>");
                File.WriteAllText(program, "program");
                // Formats without placeholders print their names; the route's 2 points encode to 48 characters.
                Assert.Equal(new[] { "Je", "JF", "Jf", "JG", "Jg48", "JHwatchgAYN P0Lg14Jh84df4896496346efb8391f36e0ba86b4", "Ji", "JJ",
                    "Jkle start", "Jlfw 1.4.2.0", "Jlsync 3 points", "Jlds|1|3253913|101905834|975|1714550400|Summit cairn",
                    "Jlds|2|3254872|101905384|1029|1714551000|Spring", "Jlds|3|3241102|101879440|312|1714636800|Camp", "JN" }, Run(h, program, "iy", route));
                // Installing copies the program file's contents unchanged to firmware.bin in the
                // watch's Apps folder.
                Assert.Equal("program", File.ReadAllText(Path.Combine(h.WatchDir, "Bl", "Apps", "firmware.bin")));
            }
        }

        [Fact]
        public void Diagnostics_without_watch_or_server_writes_what_it_has_and_the_error()
        {
            using (var h = new FormHarness(connectWatch: false, startServer: false))
            {
                string[] lines = Run(h, null, "iy");
                // Only the first two lines are fixed. The third starts with a prefix and the
                // exception's type name, showing that what came before the failed request was
                // still written.
                Assert.Equal(new[] { "Je", "JF" }, lines.Take(2));
                Assert.StartsWith("IkSystem.Net.Http.HttpRequestException", lines[2]);
            }
        }
    }
}
