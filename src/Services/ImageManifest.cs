/*
 * JSON model of the downloaded-image manifest: an overall version and update time, plus one entry
 * per image with its path, hash, size, source URL and version.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuadeLia.Services
{
    /// <summary>
    /// Image manifest model
    /// </summary>
    public sealed class ImageManifest
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }
        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Both totals are computed from Images on every read; with no setter, they are written to
        /// JSON but not read back.
        /// </summary>
        [JsonPropertyName("totalImages")]
        public int TotalImages => Images?.Count ?? 0;
        [JsonPropertyName("totalSizeBytes")]
        public long TotalSizeBytes
        {
            get
            {
                // Null Images gives 0; otherwise the sizes are added, e.g. entries of 100 and 250
                // bytes give 350.
                if (Images == null) return 0;
                long sum = 0;
                foreach (var i in Images)
                    sum += i.SizeBytes;
                return sum;
            }
        }
        /// <summary>
        /// Starts as an empty list, but JSON holding "images": null leaves it null, which callers
        /// must handle.
        /// </summary>
        [JsonPropertyName("images")]
        public List<ImageManifestEntry>? Images { get; set; } = new List<ImageManifestEntry>();
    }

    public sealed class ImageManifestEntry
    {
        [JsonPropertyName("fileName")]
        public string? FileName { get; set; }
        [JsonPropertyName("filePath")]
        public string? FilePath { get; set; }
        [JsonPropertyName("hash")]
        public string? Hash { get; set; }
        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }
        [JsonPropertyName("downloadDate")]
        public DateTime DownloadDate { get; set; }
        [JsonPropertyName("sourceUrl")]
        public string? SourceUrl { get; set; }
        [JsonPropertyName("version")]
        public string? Version { get; set; }
        [JsonPropertyName("source")]
        public string? Source { get; set; }
    }
}
