/*
 * Keeps what is fetched from the data host in a cache folder. A cached file younger than the
 * caller's maximum age is read from disk; otherwise the URL is fetched and the answer replaces the
 * file. Data cells arrive gzip-compressed and are unpacked by Decompress.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace App.Images
{
    public static class FileCache
    {
        public static string CacheDirectory;
        /// <summary>
        /// Base URL of the data host; callers build their URLs on it.
        /// </summary>
        public static string SourceUrl;
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// cacheFile is relative to CacheDirectory. Returns null when the file is missing or too old
        /// and the download fails.
        /// </summary>
        public static async Task<byte[]> GetCachedAsync(string url, string cacheFile, double maxAgeDays)
        {
            string path = Path.Combine(CacheDirectory, cacheFile);
            if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(maxAgeDays))
            {
                return File.ReadAllBytes(path);
            }
            byte[] data;
            try { data = await Client.GetByteArrayAsync(url).ConfigureAwait(false); }
            catch (Exception) { return null; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return data;
        }

        /// <summary>
        /// Unpacks gzip data; null stays null.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            if (data == null) { return null; }
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) { gzip.CopyTo(output); }
                return output.ToArray();
            }
        }
    }
}
