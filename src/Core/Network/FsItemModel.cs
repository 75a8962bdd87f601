/*
 * Holds one file-system entry read by System.Text.Json, mapping the snake_case wire names to
 * properties; a missing name or path stays empty rather than null.
 */
using System.Text.Json.Serialization;

namespace RemoteDesk.Core.Network
{
    /// <summary>
    /// One entry of a remote folder listing (fsListResponse).
    /// </summary>
    public class FsItemModel
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;

        [JsonPropertyName("is_dir")]
        public bool IsDirectory { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }
    }
}
