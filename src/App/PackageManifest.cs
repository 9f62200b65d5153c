/*
 * One map package from the data server's catalogue: its key (Title), display name (Label),
 * summary fields, the packages it depends on, and per-watch files keyed by the watch's file key.
 * Plain settable properties, so JavaScriptSerializer can fill it from the catalogue JSON; the
 * collections start empty, so a package built in code or read without them is safe to query.
 */
using System.Collections.Generic;

namespace App
{
    internal sealed class PackageManifest
    {
        public string Title { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string Owner { get; set; }
        public string[] Tags { get; set; } = new string[0];
        /// <summary>
        /// Titles of the packages this one needs; a package with any is a bundle of those.
        /// </summary>
        public string[] Dependencies { get; set; } = new string[0];
        public Dictionary<string, ManifestEntry> Exports { get; set; } = new Dictionary<string, ManifestEntry>();
        public Dictionary<string, ManifestEntry> Imports { get; set; } = new Dictionary<string, ManifestEntry>();

        public bool HasDependencies() => Dependencies != null && Dependencies.Length > 0;

        /// <summary>
        /// The package's key qualified by its owner, e.g. "team/alps".
        /// </summary>
        public string BuildKey() => Owner + "/" + Title;
    }

    /// <summary>
    /// One file of a package for one kind of watch.
    /// </summary>
    internal sealed class ManifestEntry
    {
        public long Length { get; set; }
    }
}
