// Stand-in for WMI (System.Management), which Mono does not implement: only the query surface
// App.SecurityProbe uses. Win32_PnPEntity holds the stand-in watch (the folder that WATCH_DIR
// names, see Shell32.Shell) under its folder name, with the Plug and Play problem code that the
// environment variable WATCH_PROBLEM gives (0 when unset); no other WMI class has objects here.
using System.Collections.Generic;

namespace System.Management
{
    internal class ManagementBaseObject : Dictionary<string, object> { }

    internal class ManagementObjectSearcher
    {
        readonly string query;

        public ManagementObjectSearcher(string scope, string query) { this.query = query; }

        public IEnumerable<ManagementBaseObject> Get()
        {
            var watch = Shell32.Shell.ConnectedWatch();
            if (watch == null || !query.Contains("Win32_PnPEntity")) yield break;
            uint.TryParse(Environment.GetEnvironmentVariable("WATCH_PROBLEM"), out uint code);
            yield return new ManagementBaseObject { ["Name"] = watch.Name, ["ConfigManagerErrorCode"] = code };
        }
    }
}
