/*
 * The program's calls to its data host (FileCache.SourceUrl): the map catalogue, read once and
 * kept until ClearCache, the lookups the library makes in it, and the upload that sends a route to
 * a watch by its code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Images;

namespace App
{
    internal static class RemoteDataService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static List<PackageManifest> places;

        public static void ClearCache()
        {
            places = null;
        }

        /// <summary>
        /// The catalogue of map packages; a failed request throws.
        /// </summary>
        public static async Task<List<PackageManifest>> LoadPlacesAsync()
        {
            if (places != null)
                return places;
            string json = await Http.GetStringAsync(FileCache.SourceUrl + "places").ConfigureAwait(false);
            return places = Json.Deserialize<List<PackageManifest>>(json) ?? new List<PackageManifest>();
        }

        /// <summary>
        /// The last package of that title in the catalogue with a file for this kind of watch
        /// that fits the room left for a map (a negative room is unknown and fits anything), or
        /// null.
        /// </summary>
        public static PackageManifest FindLatestPlace(string title, string fileKey, long roomForMap)
        {
            return places?.LastOrDefault(place => place.Title == title && fileKey != null
                && place.Exports.TryGetValue(fileKey, out ManifestEntry entry) && (roomForMap < 0 || entry.Length <= roomForMap));
        }

        /// <summary>
        /// The label of the package with that key, or the key itself.
        /// </summary>
        public static string GetDisplayName(List<PackageManifest> list, string key)
        {
            return list?.FirstOrDefault(place => place.Title == key)?.Label ?? key;
        }

        /// <summary>
        /// Uploads the route, its name, packed points and the file's own text, and returns the id
        /// the host gave it.
        /// </summary>
        public static async Task<string> UploadResultAsync(GpxTrack2 track, string rawText)
        {
            var body = new Dictionary<string, object> { ["name"] = track.Name, ["points"] = track.EncodePoints(), ["file"] = rawText };
            return await PostAsync("routes", body).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the host to send the uploaded route to the watch with this code.
        /// </summary>
        public static async Task PostRpcAsync(string routeId, string code)
        {
            await PostAsync("send", new Dictionary<string, object> { ["route"] = routeId, ["code"] = code }).ConfigureAwait(false);
        }

        private static async Task<string> PostAsync(string path, Dictionary<string, object> body)
        {
            using (HttpResponseMessage response = await Http.PostAsync(FileCache.SourceUrl + path, new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json")).ConfigureAwait(false))
            {
                string reply = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(reply.Length > 0 ? reply : response.ReasonPhrase);
                return (Json.DeserializeObject(reply) as Dictionary<string, object>)?.TryGetValue("id", out object id) == true ? Convert.ToString(id) : reply;
            }
        }
    }
}
