/*
 * Holds the client's settings as one ClientSettings object, read from settings.json in the app
 * data folder on first access and shared by every later read. The static properties are read-only
 * shortcuts into that same object. Changes are made on Current directly and are persisted only
 * when Save writes the whole object back as indented JSON. Load reads the file afresh on each call
 * and does not replace Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RemoteDesk.Core.Config
{
    public class ClientSettings
    {
        public EncryptionMode EncryptionMode { get; set; }
        public bool RequireFingerprint { get; set; }
        public bool UnattendedEnabled { get; set; }
        public string UnattendedPassword { get; set; } = string.Empty;
        public int FpsTarget { get; set; } = 60;
        public bool HardwareAcceleration { get; set; }
        public bool VirtualDisplayEnabled { get; set; }
        public string VirtualDisplayResolution { get; set; } = "1920x1080";
        public string ServerUrl { get; set; } = "https://relay.example";
        public bool LanDiscoveryEnabled { get; set; } = true;
        public bool StartWithWindows { get; set; }
        public bool StartMinimized { get; set; }
        public List<string> HiddenDeviceIds { get; set; } = new();
    }

    /// <summary>
    /// Configurações do cliente, lidas de settings.json na pasta de dados no primeiro uso.
    /// </summary>
    public static class ClientSettingsService
    {
        /// <summary>
        /// Lazy runs Load once, on the first read of Current or any shortcut, so later edits to the
        /// file on disk are not seen by this process.
        /// </summary>
        private static readonly Lazy<ClientSettings> _current = new Lazy<ClientSettings>(Load);

        private static string SettingsPath => Path.Combine(AppConfig.AppDataDir, "settings.json");

        public static ClientSettings Current => _current.Value;

        public static EncryptionMode EncryptionMode => Current.EncryptionMode;
        public static bool RequireFingerprint => Current.RequireFingerprint;
        public static bool UnattendedEnabled => Current.UnattendedEnabled;
        public static string UnattendedPassword => Current.UnattendedPassword;
        public static int FpsTarget => Current.FpsTarget;
        public static bool HardwareAcceleration => Current.HardwareAcceleration;
        public static bool VirtualDisplayEnabled => Current.VirtualDisplayEnabled;
        public static string VirtualDisplayResolution => Current.VirtualDisplayResolution;
        public static string ServerUrl => Current.ServerUrl;
        public static bool LanDiscoveryEnabled => Current.LanDiscoveryEnabled;
        public static bool StartMinimized => Current.StartMinimized;

        /// <summary>Lê settings.json, ou devolve os padrões quando o arquivo não existe.</summary>
        public static ClientSettings Load()
        {
            if (!File.Exists(SettingsPath)) return new ClientSettings();
            // Properties absent from the JSON keep the defaults set in ClientSettings, and a file
            // holding just null gives all defaults, while malformed JSON throws out of Load.
            return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath)) ?? new ClientSettings();
        }

        public static void Save()
        {
            // The folder is created first, because WriteAllText fails when the folder does not
            // exist.
            Directory.CreateDirectory(AppConfig.AppDataDir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
