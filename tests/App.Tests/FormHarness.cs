/*
 * What the MainForm tests share: a fresh copy of the stand-in watch connected through WATCH_DIR,
 * the data host stand-in on a free 127.0.0.1 port with FileCache pointed at it, a temporary
 * local-app-data folder with a settings file of the test's own, and a shown form whose private
 * members the tests reach by name.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using App.Images;
using StandIn;

namespace App.Tests
{
    public sealed class FormHarness : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "form-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each copy gets its own unit id, so what Watch keeps per unit (its storage figures) does
        /// not carry over from another test's copy.
        /// </summary>
        public readonly string UnitId = new Random().Next(100000000, 999999999).ToString();
        public readonly string WatchDir;
        public DataServer Server;
        /// <summary>
        /// ProtectedSettings' file for this test; it reads lines written as key=value.
        /// </summary>
        public readonly string SettingsFile;
        static readonly FieldInfo Settings = typeof(ProtectedSettings).GetField("SettingsPath", BindingFlags.Static | BindingFlags.NonPublic);
        static readonly object RunSettings = Settings.GetValue(null);
        public MainForm Form;

        public FormHarness(bool connectWatch = true, bool startServer = true)
        {
            WatchDir = Path.Combine(Dir, "watch");
            if (connectWatch)
            {
                Copy(Path.Combine(Root, "stubs", "watch"), WatchDir);
                string xml = Path.Combine(WatchDir, "Bl", "GARMIN.xml");
                File.WriteAllText(xml, File.ReadAllText(xml).Replace("3925181441", UnitId));
            }
            Environment.SetEnvironmentVariable("WATCH_DIR", connectWatch ? WatchDir : null);
            Settings.SetValue(null, SettingsFile = Path.Combine(Dir, "settings"));
            FileCache.CacheDirectory = Directory.CreateDirectory(Path.Combine(Dir, "cache")).FullName;
            if (startServer)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Server = new DataServer(port, Path.Combine(Root, "stubs", "Server", "data"));
                FileCache.SourceUrl = Server.Url;
            }
            else
                FileCache.SourceUrl = "http://127.0.0.1:9/";
            RemoteDataService.ClearCache();
        }

        static string FindRoot()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "watch")))
                root = Path.GetDirectoryName(root);
            return root;
        }

        static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = to + file.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        /// <summary>
        /// Shows a form as Program does; ready is Program's isFormReady (the scan checklist).
        /// </summary>
        public MainForm Show(bool ready = false, string message = null)
        {
            // The pointer off the form: over a map the cursor readout throws under the stand-in,
            // and an exception in a handler makes Mono end the message loop of a test run.
            Cursor.Position = System.Drawing.Point.Empty;
            // Mono resumes the awaits of every form through one control, made on the thread of the
            // first form; tests run on varying pool threads, so it is made again on this one.
            RuntimeHelpers.RunClassConstructor(typeof(WindowsFormsSynchronizationContext).TypeHandle);
            var marshal = new Control();
            marshal.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, marshal);
            Form = new MainForm { isFormReady = ready, PendingMessage = message };
            Form.Show();
            Pump(() => false, 0.3);
            return Form;
        }

        /// <summary>
        /// Runs the message loop until the condition holds or the time is up; returns the condition.
        /// </summary>
        public static bool Pump(Func<bool> until, double seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                if (until())
                    return true;
                Thread.Sleep(15);
            }
            return until();
        }

        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Calls the form's method of that name whose parameters take the arguments (null fits any
        /// reference parameter).
        /// </summary>
        public object Call(string method, params object[] args) =>
            Array.Find(typeof(MainForm).GetMethods(Members), m => m.Name == method && m.GetParameters().Length == args.Length
                && Array.TrueForAll(m.GetParameters(), p => args[p.Position] == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(args[p.Position])))
            .Invoke(Form, args);

        public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Members).GetValue(Form);

        public void Set(string field, object value) => typeof(MainForm).GetField(field, Members).SetValue(Form, value);

        public void Dispose()
        {
            Form?.Close();
            Form?.Dispose();
            Server?.Dispose();
            Environment.SetEnvironmentVariable("WATCH_DIR", null);
            Settings.SetValue(null, RunSettings);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
