/*
 * Finds entries on the watch's storage through the Windows Shell, creates a missing folder on
 * request, and turns a failed connection into a short reason for the user. Every Shell access is
 * late-bound: Invoke and Get call members by name on COM objects, CallOwn calls this type's own
 * methods by name, and all three go through Late. Member names come from string lookups rather
 * than literals. Instance lookups start from the _root field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace PathRangerInstaller
{
    /// <summary>
    /// Minimal access to the watch's storage through the Windows Shell.
    /// </summary>
    public sealed partial class Watch
    {
        /// <summary>
        /// When the connection fails, returns a short reason the user can act
        /// on instead of a bare retry message. Null when the check found
        /// nothing; a generic hint when the reason is unclear.
        /// </summary>
        public static string UsbDiagnose()
        {
            // The checks run in a fixed order and the first that applies wins: no scan or nothing
            // found gives null, then a nonzero status code, then other processes, then the enabled
            // flag.
            var scan = global::App.SecurityProbe.ScanSecurityProducts();
            if (!scan.Scanned || !scan.Found) return null;
            if (scan.StatusCode != 0) return global::App.SecurityProbe.DescribeStatus(scan.StatusCode);
            if (global::App.SecurityProbe.GetOtherProcesses().Length > 0) return global::Localization.Strings.jP();
            // For example, StatusCode 0 with no other processes and IsEnabled true returns the jQ
            // message.
            return scan.IsEnabled ? global::Localization.Strings.jQ() : global::Localization.Strings.jp();
        }

        // An MTP entry may show with or without the extension (a .prg appears
        // extensionless when "hide extensions" is on) -> match both ways.
        private static string jG(object it)
        {
            // Each source is tried in turn: a null or empty result, or any exception, falls
            // through to the next one.
            try { string name = Invoke(it, global::Localization.Strings.jd(), global::Localization.Strings.jq()) as string;
                if (name != null && name.Length > 0) return name; } catch {}
            // The value is used only if it holds a backslash and names an existing file, and then
            // only its file-name part.
            try { string path = (string)Get(it, global::Localization.Strings.jm()); if (!string.IsNullOrEmpty(path) && path.IndexOf('\\') >= 0 && File.Exists(path)) return Path.GetFileName(path); } catch {}
            // This last source has no catch, so its exceptions reach the caller.
            return (string)Get(it, global::Localization.Strings.Z());
        }

        // name may be given with or without the extension (hiding extensions
        // shows a .prg as just "33516"). Returns the first child whose display
        // name or file name matches; failing that, the first file (not a
        // folder) whose name matches without the extension.
        private static object jb(object folder, string name)
        {
            // stem stays null when name has no extension, which turns off the fallback match;
            // "33516.prg" gives stem "33516".
            string stem = Path.HasExtension(name) ? Path.GetFileNameWithoutExtension(name) : null;
            object stemMatch = null;
            // A single pass: an exact match returns at once, even when an earlier stem match was
            // already remembered.
            foreach (object it in (IEnumerable)Invoke(folder, global::Localization.Strings.jF()))
            {
                if (string.Equals((string)Get(it, global::Localization.Strings.Z()), name, StringComparison.OrdinalIgnoreCase))
                    return it;
                string file = (string)CallOwn(null, global::Localization.Strings.jG(), it);
                if (string.Equals(file, name, StringComparison.OrdinalIgnoreCase))
                    return it;
                // Only the first stem match is kept.
                if (stemMatch == null && stem != null && string.Equals(file, stem, StringComparison.OrdinalIgnoreCase))
                {
                    // Defaults to true, so an item whose flag can't be read counts as a folder and
                    // is skipped.
                    bool isFolder = true;
                    try { isFolder = (bool)Get(it, global::Localization.Strings.jf()); } catch {}
                    if (!isFolder) stemMatch = it;
                }
            }
            // Null when neither an exact match nor a stem match was found.
            return stemMatch;
        }

        private object jr(object folder, string name, bool create)
        {
            object item = CallOwn(this, global::Localization.Strings.jb(), folder, name);
            if (item == null && create)
            {
                // Pump gives the new folder time to appear before the single second lookup; if it
                // is still missing, the method returns null.
                Invoke(folder, global::Localization.Strings.jR(), name);  // returns before it appears
                Pump(800);
                item = CallOwn(this, global::Localization.Strings.jb(), folder, name);
            }
            if (item == null) return null;
            // Returns a property of the found item rather than the item itself.
            return Get(item, global::Localization.Strings.jo());
        }

        private object Garmin
        {
            // Looks up from _root with create false, so it never creates the folder and gives null
            // when the folder is missing.
            get { return CallOwn(this, global::Localization.Strings.jr(), _root, global::Localization.Strings.Bl(), false); }
        }

        // Late-bound method call by name on a Shell object.
        private static object Invoke(object target, string member, params object[] args)
        {
            // Resolves only public instance members of the object's runtime type.
            return Late(target.GetType(), member, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, target, args);
        }

        // Late-bound property read by name on a Shell object.
        private static object Get(object target, string member)
        {
            return Late(target.GetType(), member, BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, target, null);
        }

        // A method of this type, static (self null) or not, called by name.
        private static object CallOwn(object self, string member, params object[] args)
        {
            // Non-public and static members are included so that private helpers resolve; self is
            // null for static ones.
            return Late(typeof(Watch), member, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, self, args);
        }

        private static object Late(Type type, string member, BindingFlags flags, object target, object[] args)
        {
            try
            {
                return type.InvokeMember(member, flags, null, target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the inner exception with its stack kept, so callers' catch blocks see
                // the real failure; the bare throw runs only when there is no inner exception.
                if (e.InnerException != null) ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
