/*
 * Release description from the server's latest.json, mapped from lowercase JSON names; UpdateCore
 * rejects it unless Version parses and Sha256 is non-empty.
 */
using System.Text.Json.Serialization;

namespace PelvaLix.Updates
{
    internal sealed class ReleaseInfo
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("date")] public string Date { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; }
        /// <summary>
        /// Used as the progress total when the download response has no Content-Length.
        /// </summary>
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("notes")] public string[] Notes { get; set; }
    }
}
