// The program keeps its settings in statics (the cache folder, the data host, the stand-in watch's
// folder), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace App.Tests
{
    internal static class TestSetup
    {
        // The program's local-app-data folder (settings, logs, route cache) is a temporary one, made
        // before the program's statics read it; Mono takes it from XDG_DATA_HOME.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTemporaryAppData() => System.Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "app-data-" + System.Guid.NewGuid().ToString("N"))).FullName);
    }
}
