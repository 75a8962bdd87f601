/*
 * Declares the JSON payload shapes for signaling messages: keyboard, mouse, clipboard, chat, file
 * listing and system actions, plus a notice about a new client. Each property is bound to a fixed
 * wire key with JsonPropertyName, so renaming a C# property leaves the JSON unchanged, while
 * editing a key string changes what the other side must send. Keys mix camelCase and snake_case,
 * and each must be kept exactly as written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RemoteDesk.Core.Network;

namespace RemoteDesk.Core.Signaling
{
    // Payload for keyDown and keyUp: {"keyCode": 65, "modifiers": 0}
    public class KeyEventPayload
    {
        /// <summary>
        /// When a key is missing from incoming JSON, the property keeps its default (0 here, null
        /// for KeyChar), so a message carrying only keyCode still deserializes.
        /// </summary>
        [JsonPropertyName("keyCode")]
        public int KeyCode { get; set; }
        
        [JsonPropertyName("keyChar")]
        public string? KeyChar { get; set; }
        
        [JsonPropertyName("modifiers")]
        public int Modifiers { get; set; }
    }

    public class SystemActionPayload
    {
        [JsonPropertyName("action")]
        public string Action { get; set; } = string.Empty;

        /// <summary>
        /// These default to false, 0 and null when omitted, so a receiver cannot tell an omitted
        /// parameter from an explicit false or 0.
        /// </summary>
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
        [JsonPropertyName("current_path")]
        public string CurrentPath { get; set; } = string.Empty;

        [JsonPropertyName("items")]
        public List<FsItemModel> Items { get; set; } = new();
    }

    public class MouseEventPayload
    {
        /// <summary>
        /// Normalized position in the remote frame, 0.0 to 1.0.
        /// </summary>
        [JsonPropertyName("x")]
        public double X { get; set; }

        [JsonPropertyName("y")]
        public double Y { get; set; }

        /// <summary>
        /// "left", "right" or "middle"; null on moves and wheel turns.
        /// </summary>
        [JsonPropertyName("button")]
        public string? Button { get; set; }

        [JsonPropertyName("deltaY")]
        public int DeltaY { get; set; }
    }

    public class ChatMessagePayload
    {
        [JsonPropertyName("sender")]
        public string Sender { get; set; } = string.Empty;

        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Unix time in milliseconds.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public long Timestamp { get; set; }
    }

    public class ClipboardPayload
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }

    public class FsListPayload
    {
        /// <summary>
        /// The folder asked for; empty for the top level.
        /// </summary>
        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;
    }

    public class NewClientNotification
    {
        [JsonPropertyName("session_id")]
        public string SessionId { get; set; } = string.Empty;

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; } = string.Empty;
    }
}
