// Stand-in for the program's data host (the server behind FileCache.SourceUrl), bound to
// 127.0.0.1. It answers what the program asks, computed from the request and the files in data/:
//   GET  settings              the latest app version and whether the service is up (settings.json)
//   GET  places                the map catalogue (places.json), each package's Exports measured
//                              from its files in maps/<Title>/<file key>
//   GET  maps/<Title>/<key>    a map file
//   POST licence/activate      always refuses: no key is accepted here
//   POST routes                stores an uploaded route and answers its id
//   POST send                  hands a stored route to the watch with that code
//   GET  beacon/<code>         the live feed of a unit: each request advances one fix along
//                              beacon.csv (lat,lon,altitude per line), 15 seconds apart
// Start: mono Server.exe [port] (default 8080); point the program at it with iu=http://127.0.0.1:<port>/
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace StandIn
{
    /// <summary>
    /// Answers HTTP requests from the data folder on one loop: the constructor starts the listener
    /// and launches Serve, which takes each request in turn, runs Answer on it before awaiting the
    /// next, and replies 500 with the exception's message when Answer throws. Dispose closes the
    /// listener, which ends the loop. Uploaded routes are kept in memory for the life of the
    /// process, and each takes its 1-based position in the list as its id. Sent and each code's
    /// beacon step are also held only in memory. A code's step stops at the last line of
    /// beacon.csv, and from then on its feed reports not live.
    /// </summary>
    public sealed class DataServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly string data;
        private readonly List<Dictionary<string, object>> routes = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, int> beaconSteps = new Dictionary<string, int>();
        public readonly Dictionary<string, string> Sent = new Dictionary<string, string>();
        public string Url { get; }

        public DataServer(int port, string dataFolder)
        {
            data = dataFolder;
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (var server = new DataServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
            {
                Console.WriteLine("Serving " + server.Url + " (Ctrl+C stops)");
                Task.Delay(-1).Wait();
            }
        }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                try { Answer(context); }
                catch (Exception ex) { Reply(context, 500, new Dictionary<string, object> { ["error"] = ex.Message }); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            bool post = context.Request.HttpMethod == "POST";
            Dictionary<string, object> body = null;
            if (post)
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            switch (path[0])
            {
                case "settings":
                    var settings = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(data, "settings.json")));
                    Reply(context, 200, new Dictionary<string, object> { ["hg"] = settings["latest"], ["hH"] = settings["online"] });
                    break;
                case "places":
                    Reply(context, 200, Places());
                    break;
                case "maps" when path.Length == 3 && File.Exists(MapFile(path[1], path[2])):
                    byte[] file = File.ReadAllBytes(MapFile(path[1], path[2]));
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.OutputStream.Write(file, 0, file.Length);
                    context.Response.Close();
                    break;
                case "licence" when post:
                    Reply(context, 403, new Dictionary<string, object> { ["granted"] = false, ["message"] = "This key is not valid for this watch." });
                    break;
                case "routes" when post && body != null && body.ContainsKey("points"):
                    lock (routes)
                    {
                        routes.Add(body);
                        Reply(context, 200, new Dictionary<string, object> { ["id"] = routes.Count.ToString(CultureInfo.InvariantCulture) });
                    }
                    break;
                case "send" when post && body != null:
                    string route = body.TryGetValue("route", out object id) ? id as string : null;
                    string code = body.TryGetValue("code", out object c) ? c as string : null;
                    lock (routes)
                    {
                        if (route == null || !int.TryParse(route, out int n) || n < 1 || n > routes.Count || string.IsNullOrEmpty(code))
                        {
                            Reply(context, 404, new Dictionary<string, object> { ["error"] = "No such route." });
                            break;
                        }
                        Sent[code] = (string)routes[n - 1]["name"];
                    }
                    Reply(context, 200, new Dictionary<string, object> { ["sent"] = Sent[code] });
                    break;
                case "beacon" when path.Length == 2:
                    Reply(context, 200, Beacon(path[1]));
                    break;
                default:
                    Reply(context, 404, new Dictionary<string, object> { ["error"] = "Not found." });
                    break;
            }
        }

        private string MapFile(string title, string key) => Path.Combine(data, "maps", Path.GetFileName(title), Path.GetFileName(key));

        private List<Dictionary<string, object>> Places()
        {
            var places = (object[])json.DeserializeObject(File.ReadAllText(Path.Combine(data, "places.json")));
            var list = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> place in places)
            {
                string folder = Path.Combine(data, "maps", (string)place["Title"]);
                place["Exports"] = Directory.Exists(folder)
                    ? Directory.GetFiles(folder).ToDictionary(Path.GetFileName, f => (object)new Dictionary<string, object> { ["Length"] = new FileInfo(f).Length })
                    : new Dictionary<string, object>();
                list.Add(place);
            }
            return list;
        }

        /// <summary>
        /// The feed as the program reads it: the fixes sent so far as the track, the last one as
        /// the latest, and one feed entry for this session.
        /// </summary>
        private Dictionary<string, object> Beacon(string code)
        {
            string[] lines = File.ReadAllLines(Path.Combine(data, "beacon.csv")).Where(l => l.Trim().Length > 0).ToArray();
            int step;
            lock (beaconSteps)
                beaconSteps[code] = step = Math.Min(lines.Length, (beaconSteps.TryGetValue(code, out int s) ? s : 0) + 1);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long first = now - (step - 1) * 15;
            var points = lines.Take(step).Select((line, i) =>
            {
                double[] v = line.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new object[] { v[0], v[1], (double)(first + i * 15), v[2] };
            }).ToList();
            object[] last = points[points.Count - 1];
            bool live = step < lines.Length;
            return new Dictionary<string, object>
            {
                ["eu"] = now,
                ["eV"] = true,
                ["ev"] = live,
                ["Fc"] = live ? now + 600 : 0,
                ["eS"] = points,
                ["eW"] = new Dictionary<string, object> { ["eY"] = last[0], ["ey"] = last[1], ["eZ"] = last[3], ["ew"] = now },
                ["Fe"] = new[] { new Dictionary<string, object> { ["FJ"] = 1, ["Eo"] = first, ["eW"] = now, ["Fg"] = step, ["FG"] = 0, ["ev"] = live } }
            };
        }

        private void Reply(HttpListenerContext context, int status, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
