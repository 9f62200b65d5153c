/*
 * Reads the watch's device description XML and fills in its part number, unit id, model, app space
 * and screen size using regular expressions. It reads the file directly when a file system root is
 * known; otherwise it copies the file through the shell into a throwaway temp folder. CopyFrom
 * starts that copy and polls for the file, and it accepts the file even if it arrives without its
 * extension. Failures are swallowed, so properties keep their previous values.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

namespace PathRangerInstaller
{
    public sealed partial class Watch
    {
        /// <summary>
        /// Returns the "Apps" item under Garmin through Shell, passing create through with a
        /// default of true.
        /// </summary>
        dynamic Apps(bool create = true) { return jr(Garmin, "Apps", create); }

        void ReadDeviceXml()
        {
            // A new GUID subfolder keeps this copy from clashing with leftovers, and the finally
            // block deletes it.
            string tmp = Path.Combine(Path.GetTempPath(), "prc", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                string xml = null;
                string direct = _fsRoot == null ? null : Path.Combine(_fsRoot, "Garmin", "GARMIN.xml");
                if (direct != null && File.Exists(direct))
                {
                    xml = File.ReadAllText(direct);
                }
                else
                {
                    // Tries the shell copy up to three times, waiting at most 6 seconds each, and
                    // calls Pump(700) between failed tries.
                    for (int i = 0; i < 3 && xml == null; i++)
                    {
                        if (CopyFrom(Garmin, "GARMIN.xml", tmp, 6)) xml = File.ReadAllText(Path.Combine(tmp, "GARMIN.xml"));
                        else Pump(700);
                    }
                }
                if (xml == null) return;
                Match m;
                m = Regex.Match(xml, @"<Partnumber>(.*?)</Partnumber>"); if (m.Success) PartNumber = m.Groups[1].Value.Trim();
                m = Regex.Match(xml, @"<UnitId>(\d+)</UnitId>"); if (m.Success) UnitId = m.Groups[1].Value;
                m = Regex.Match(xml, @"<Model>(.*?)</Model>"); if (m.Success) Model = m.Groups[1].Value.Trim();
                // The pattern matches only digits, so long.Parse can throw only on overflow, and
                // the empty catch absorbs that.
                m = Regex.Match(xml, @"<AppSpace>(\d+)</AppSpace>"); if (m.Success) AppSpace = long.Parse(m.Groups[1].Value);
                // Takes the size from a Products.Map entry chosen by control style. Touch wins
                // when both tags appear, and neither tag leaves SizeMm unchanged.
                if (xml.Contains("<TouchScreen>")) SizeMm = Products.Map[10502].SizeMm;
                else if (xml.Contains("<ButtonControlled>")) SizeMm = Products.Map[10101].SizeMm;
            }
            catch { }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        bool CopyFrom(object src, string name, string localDir, int seconds = 60)
        {
            var item = jb(src, name);
            if (item == null) return false;
            string want = Path.Combine(localDir, name);
            string stripped = Path.Combine(localDir, Path.GetFileNameWithoutExtension(name));
            // Stale copies are deleted first so the poll below cannot mistake an old file for the
            // new one.
            try { if (File.Exists(want)) File.Delete(want); } catch { }
            try { if (stripped != want && File.Exists(stripped)) File.Delete(stripped); } catch { }
            _shell.NameSpace(localDir).CopyHere(item, 16 | 512 | 4 | 1024);
            var start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalSeconds < seconds)
            {
                Pump(300);
                if (File.Exists(want)) { Pump(300); return true; }
                if (stripped != want && File.Exists(stripped))   // the copy may arrive without its extension
                { Pump(300); try { File.Move(stripped, want); return true; } catch { } }
            }
            // Reached once the deadline passes; a File.Move that fails is retried on later passes
            // until then.
            return false;
        }
    }
}
