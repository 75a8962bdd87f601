using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RemoteDesk.Core.Network;

namespace RemoteDesk.Core.Signaling
{
    // Payload for KeyEventPayload: {"keyCode": 65, "modifiers": 0}
    public class KeyEventPayload
    {
        /// <summary>
        /// Numeric key code, as in the example above.
        /// </summary>
        [JsonPropertyName("keyCode")]
        public int KeyCode { get; set; }
        
        /// <summary>
        /// Optional text of the key; null when the sender omits it.
        /// </summary>
        [JsonPropertyName("keyChar")]
        public string? KeyChar { get; set; }
        
        /// <summary>
        /// Modifier state as an integer; 0 means none, as in the example.
        /// </summary>
        [JsonPropertyName("modifiers")]
        public int Modifiers { get; set; }
    }

    /// <summary>
    /// Generic system command: Action names it and the typed parameters are read by its handler.
    /// </summary>
    public class SystemActionPayload
    {
        [JsonPropertyName("action")]
        public string Action { get; set; } = string.Empty;

        [JsonPropertyName("bool_param")]
        public bool BoolParam { get; set; }

        [JsonPropertyName("int_param")]
        public int IntParam { get; set; }

        [JsonPropertyName("string_param")]
        public string? StringParam { get; set; }

        [JsonPropertyName("extra")]
        public string? Extra { get; set; }
    }

    public class FsListResponsePayload
    {
        /// <summary>
        /// Defaults to empty so a payload without this field never holds null.
        /// </summary>
        [JsonPropertyName("current_path")]
        public string CurrentPath { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list so an empty listing needs no null check.
        /// </summary>
        [JsonPropertyName("items")]
        public List<FsItemModel> Items { get; set; } = new();
    }
}
