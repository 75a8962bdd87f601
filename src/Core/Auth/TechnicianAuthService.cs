/*
 * Logs a technician in by posting the username, password and remember flag as JSON to the server's
 * login endpoint. It reads back a result that holds a success flag and either the technician's id
 * and name or an error text. TechnicianInfo and TechnicianLoginResult map the server's JSON field
 * names through their attributes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RemoteDesk.Core.Config;

namespace RemoteDesk.Core.Auth
{
    public class TechnicianInfo
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;
    }

    public class TechnicianLoginResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("tecnico")]
        public TechnicianInfo? Tecnico { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }

    /// <summary>
    /// Login do técnico no servidor (POST /api/auth/login). Falhas de conexão são lançadas ao chamador.
    /// </summary>
    public static class TechnicianAuthService
    {
        public static async Task<TechnicianLoginResult> LoginAsync(string username, string password, bool remember)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var resp = await http.PostAsJsonAsync(AppConfig.HttpApiUrl + "/api/auth/login", new { username, password, remember });

            // The body is read before the status is checked, so the server's own error text
            // survives a failed status. A body of JSON null gives a fresh result, whose Success is
            // false.
            var result = await resp.Content.ReadFromJsonAsync<TechnicianLoginResult>() ?? new TechnicianLoginResult();
            if (!resp.IsSuccessStatusCode)
            {
                result.Success = false;
                // The server's error text is kept when one came; otherwise the text is built from
                // the status, e.g. a 503 with no error field gives "Servidor respondeu com código
                // 503".
                result.Error ??= $"Servidor respondeu com código {(int)resp.StatusCode}";
            }
            return result;
        }
    }
}
