// Stand-in for the Windows shell's object model (the COM object Shell.Application, its folders and
// folder items), which Mono cannot activate; Watch.Find creates it where the ProgID cannot be.
// Folders and items are one class over a path. Namespace 17 (Computer) lists the connected watch:
// the folder that the environment variable WATCH_DIR names, shown as a portable device under its
// folder name; with WATCH_DIR unset or missing no watch is connected. The members carry the names
// Watch calls them by, late-bound; under the string stand-in some of those are Strings member
// names (jF, jo, Z ...), so one member may stand under several names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Localization;

namespace Shell32
{
    internal sealed class Shell
    {
        public ShellItem Namespace(object dir) => NameSpace(dir);

        public ShellItem NameSpace(object dir) =>
            Equals(dir, 17) ? new ShellItem(null) : Directory.Exists(dir as string) ? new ShellItem((string)dir) : null;

        internal static ShellItem ConnectedWatch()
        {
            string dir = Environment.GetEnvironmentVariable("WATCH_DIR");
            return Directory.Exists(dir) ? new ShellItem(dir.TrimEnd('/', '\\')) : null;
        }
    }

    internal sealed class ShellItem
    {
        readonly string path;   // null for Computer

        public ShellItem(string path) { this.path = path; }

        public string Name => Path.GetFileName(path);
        public string Z => Name;
        public string jm => path;
        public bool IsFileSystem => false;   // the watch is a portable device, not a drive
        public bool jf => Directory.Exists(path);
        public ShellItem GetFolder => jf ? this : null;
        public ShellItem jo => GetFolder;

        public List<ShellItem> Items()
        {
            if (path == null) return new[] { Shell.ConnectedWatch() }.Where(w => w != null).ToList();
            return Directory.GetFileSystemEntries(path).OrderBy(p => p, StringComparer.Ordinal).Select(p => new ShellItem(p)).ToList();
        }
        public List<ShellItem> jF() => Items();
        public List<ShellItem> Sub() => Items();
        public ShellItem[] toArray() => Items().ToArray();

        public object ExtendedProperty(string name) => name == "Size" && File.Exists(path) ? new FileInfo(path).Length : (object)null;
        public object jd(string name) => ExtendedProperty(name);
        public object Get(string name) => ExtendedProperty(name);

        // The watch's storage answers its free and total bytes; an app answers as an item does.
        public ShellItem storage => this;
        public object get(string name) =>
            name == Strings.jE() ? new DriveInfo(path).AvailableFreeSpace : name == Strings.je() ? new DriveInfo(path).TotalSize : ExtendedProperty(name);
        public bool isSystem => jf;   // the folders beside the apps
        public long codeSize => new FileInfo(path).Length;

        // The copy flags only silence the shell's dialogs; an existing file is replaced.
        public void CopyHere(object item, int flags) => File.Copy(Source(item), Target(item), true);

        public void MoveHere(object item, int flags)
        {
            File.Delete(Target(item));
            File.Move(Source(item), Target(item));
        }

        public void jR(string name) => Directory.CreateDirectory(Path.Combine(path, name));

        static string Source(object item) => (item as ShellItem)?.path ?? (string)item;
        string Target(object item) => Path.Combine(path, Path.GetFileName(Source(item)));
    }
}
