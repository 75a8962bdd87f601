/*
 * Resolves this computer's data folders and server endpoints, and keeps two small text values, a
 * device ID and a company key, in the per-user application data folder. The device ID is made on
 * the first read of DeviceId: a saved non-blank value is reused, otherwise a random nine-digit
 * number is written. The HTTP and WebSocket addresses are rebuilt from
 * ClientSettingsService.ServerUrl on every read, so a changed setting is picked up at once.
 */
using System;
using System.IO;

namespace RemoteDesk.Core.Config
{
    /// <summary>
    /// Valores derivados da configuração e da identidade deste computador.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// With the default Lazy mode, LoadOrCreateDeviceId runs once per process, so the ID file
        /// is touched only on the first DeviceId read.
        /// </summary>
        private static readonly Lazy<string> _deviceId = new Lazy<string>(LoadOrCreateDeviceId);

        /// <summary>Pasta de dados do RemoteDesk (settings.json, ID e Company Key).</summary>
        public static string AppDataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RemoteDesk");

        public static string SystemInstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RemoteDesk");

        /// <summary>ID de 9 dígitos deste computador, gerado uma vez e mantido em disco.</summary>
        public static string DeviceId => _deviceId.Value;

        public static string HttpApiUrl => ClientSettingsService.ServerUrl.TrimEnd('/');

        /// <summary>Endereço de sinalização: http vira ws, https vira wss, caminho /ws.</summary>
        public static string WsUrl
        {
            get
            {
                var builder = new UriBuilder(HttpApiUrl);
                // Any scheme other than https, including http, becomes ws; the port is kept.
                builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
                builder.Path = "/ws";
                return builder.Uri.ToString();
            }
        }

        private static string CompanyKeyPath => Path.Combine(AppDataDir, "company_key.txt");

        public static string? DetectCompanyKey()
        {
            if (!File.Exists(CompanyKeyPath)) return null;
            string key = File.ReadAllText(CompanyKeyPath).Trim();
            // A file holding only whitespace counts as no key, the same as a missing file.
            return key.Length > 0 ? key : null;
        }

        public static void SaveCompanyKey(string key)
        {
            // The Create option only ensures the ApplicationData folder exists, not its RemoteDesk
            // subfolder, and WriteAllText fails without it.
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(CompanyKeyPath, key);
        }

        private static string LoadOrCreateDeviceId()
        {
            string path = Path.Combine(AppDataDir, "device_id.txt");
            if (File.Exists(path))
            {
                string saved = File.ReadAllText(path).Trim();
                // A blank file falls through and is overwritten with a new ID.
                if (saved.Length > 0) return saved;
            }

            // The upper bound is exclusive, so the ID runs from 100000000 to 999999999: always
            // nine digits with no leading zero.
            string id = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(path, id);
            return id;
        }
    }
}
