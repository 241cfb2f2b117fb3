/*
 * Sends form-encoded POST requests to one JSON endpoint and turns the replies into typed results.
 * Each public method builds a parameter dictionary, and its "action" key picks the server
 * operation. The request goes through CallApiAsync, and the method then reads fields from the
 * returned JSON root, falling back to defaults for missing keys, and wraps them in ApiResult. All
 * instances share one static HttpClient, while ApiUrl belongs to each instance and can be changed
 * between calls. Timeouts and connection errors become synthetic JSON with success false, so
 * callers see them as ordinary failed results.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SyveZo.Services
{
    /// <summary>
    /// Success and Message come from the server's "success" and "message" keys; Data stays at T's
    /// default when a method returns early on failure.
    /// </summary>
    public class ApiResult<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public T? Data { get; set; }
    }

    public class ApiClient
    {
        private static readonly HttpClient HttpClient;

        /// <summary>
        /// UseProxy false bypasses any system proxy; pooled connections are renewed after 15
        /// minutes; connecting may take at most 15 seconds, and the whole request at most 25, after
        /// which HttpClient throws TaskCanceledException.
        /// </summary>
        static ApiClient()
        {
            HttpClient = new HttpClient(new SocketsHttpHandler
            {
                UseProxy = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(15),
                ConnectTimeout = TimeSpan.FromSeconds(15)
            });
            HttpClient.Timeout = TimeSpan.FromSeconds(25);
        }

        public string ApiUrl { get; set; }

        public ApiClient(string apiUrl)
        {
            ApiUrl = apiUrl;
        }

        /// <summary>
        /// The HTTP status is not checked, so an error page with a JSON body is parsed like a
        /// normal reply; callers must dispose the returned document, as each one does with using.
        /// </summary>
        private async Task<JsonDocument?> CallApiAsync(Dictionary<string, string> parameters)
        {
            try
            {
                using var content = new FormUrlEncodedContent(parameters);
                var response = await HttpClient.PostAsync(ApiUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // An empty or whitespace body is the only case that returns null, and each caller
                // turns null into its own connection-error result.
                if (string.IsNullOrWhiteSpace(responseString)) return null;

                // A body that isn't valid JSON throws here and is caught below, becoming an
                // "Errore di connessione" result.
                return JsonDocument.Parse(responseString);
            }
            catch (TaskCanceledException)
            {
                return JsonDocument.Parse("{\"success\":false,\"message\":\"Tempo di attesa scaduto (timeout server). Verifica la connessione.\"}");
            }
            catch (Exception ex)
            {
                // Double quotes in the exception text are swapped for apostrophes so the message
                // stays inside the JSON string literal.
                return JsonDocument.Parse($"{{\"success\":false,\"message\":\"Errore di connessione: {ex.Message.Replace("\"", "'")}\"}}");
            }
        }

        // ─── Login admin ─────────────────────────────────────────
        public async Task<ApiResult<string>> AdminLoginAsync(string piva, string psw)
        {
            // The PIVA is trimmed but the password is sent exactly as typed.
            var data = new Dictionary<string, string>
            {
                { "action", "admin_login" },
                { "piva", piva.Trim() },
                { "psw", psw }
            };

            using var doc = await CallApiAsync(data);
            if (doc == null) return new ApiResult<string> { Success = false, Message = "Nessuna risposta dal server." };

            var root = doc.RootElement;
            // Success is true only when the key exists and holds JSON true; these getters throw if
            // the server sends another JSON type, and because that happens outside CallApiAsync's
            // try, the exception reaches the caller.
            bool success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            string message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // Data carries the company name, or an empty string when the key is absent, even on
            // failure.
            string ragioneSociale = root.TryGetProperty("ragione_sociale", out var rs) ? rs.GetString() ?? "" : "";

            return new ApiResult<string> { Success = success, Message = message, Data = ragioneSociale };
        }

        // ─── Lista sportelli ────────────────────────────────────
        public async Task<ApiResult<List<Models.SportelloItem>>> ListSportelliAsync(string piva)
        {
            var data = new Dictionary<string, string>
            {
                { "action", "list_sportelli" },
                { "piva", piva.Trim() }
            };

            using var doc = await CallApiAsync(data);
            if (doc == null) return new ApiResult<List<Models.SportelloItem>> { Success = false, Message = "Errore di connessione." };

            var root = doc.RootElement;
            bool success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            string message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";

            var list = new List<Models.SportelloItem>();
            // Entries are read only on success with a real array; otherwise Data is an empty list,
            // never null.
            if (success && root.TryGetProperty("sportelli", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    list.Add(new Models.SportelloItem
                    {
                        Id = item.TryGetProperty("sportello_id", out var sid) ? sid.GetInt32() :
                             item.TryGetProperty("id", out var sid2) ? sid2.GetInt32() : 0,
                        Nome = item.TryGetProperty("nome", out var n) ? n.GetString() ?? "" :
                               item.TryGetProperty("sportello_nome", out var sn) ? sn.GetString() ?? "" : "",
                        SottoRepartoNome = item.TryGetProperty("sotto_reparto_nome", out var st) ? st.GetString() ?? "" : "",
                        RepartoNome = item.TryGetProperty("reparto_nome", out var rn) ? rn.GetString() ?? "" : "",
                        Sigla = item.TryGetProperty("sigla", out var sg) ? sg.GetString() ?? "" : ""
                    });
                }
            }

            return new ApiResult<List<Models.SportelloItem>> { Success = success, Message = message, Data = list };
        }

        // ─── Login sportello ─────────────────────────────────────
        public async Task<ApiResult<Models.SportelloSession>> LoginSportelloAsync(string piva, string nomeSportello)
        {
            var data = new Dictionary<string, string>
            {
                { "action", "login" },
                { "piva", piva.Trim() },
                { "nome_sportello", nomeSportello.Trim() }
            };

            using var doc = await CallApiAsync(data);
            if (doc == null) return new ApiResult<Models.SportelloSession> { Success = false, Message = "Errore di connessione." };

            var root = doc.RootElement;
            bool success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            string message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";

            // On failure Data is null, so callers must check Success before using the session.
            if (!success) return new ApiResult<Models.SportelloSession> { Success = false, Message = message };

            var session = new Models.SportelloSession
            {
                Piva = root.TryGetProperty("piva", out var pi) ? pi.GetString() ?? piva : piva,
                RagioneSociale = root.TryGetProperty("ragione_sociale", out var rs) ? rs.GetString() ?? "" : "",
                SportelloId = root.TryGetProperty("sportello_id", out var si) ? si.GetInt32() : 0,
                SportelloNome = root.TryGetProperty("sportello_nome", out var sn) ? sn.GetString() ?? nomeSportello : nomeSportello,
                SottoRepartoId = root.TryGetProperty("sotto_reparto_id", out var sri) ? sri.GetInt32() : 0,
                SottoRepartoNome = root.TryGetProperty("sotto_reparto_nome", out var srn) ? srn.GetString() ?? "" : "",
                RepartoNome = root.TryGetProperty("reparto_nome", out var rn) ? rn.GetString() ?? "" : "",
                Sigla = root.TryGetProperty("sigla", out var sg) ? sg.GetString() ?? "" : "",
                NumeroAttuale = root.TryGetProperty("numero_attuale", out var na) ? na.GetInt32() : 0,
                UltimoRichiesto = root.TryGetProperty("ultimo_richiesto", out var ur) ? ur.GetInt32() : 0,

                Stato = root.TryGetProperty("stato", out var st) ? st.GetString() ?? "attiva" : "attiva"
            };

            return new ApiResult<Models.SportelloSession> { Success = true, Message = message, Data = session };
        }

        // ─── Azioni contatore ────────────────────────────────────
        public async Task<ApiResult<(int NumeroAttuale, int UltimoRichiesto, string Sigla, string Stato, bool IsManuale)>> ExecuteActionAsync(string action, string piva, int sportelloId)
        {
            // The caller's action string is sent unchanged, so this one method serves every
            // counter command the server accepts.
            var data = new Dictionary<string, string>
            {
                { "action", action },
                { "piva", piva.Trim() },
                { "sportello_id", sportelloId.ToString() }
            };

            using var doc = await CallApiAsync(data);
            // On no response the tuple is default: zeros, null strings and false, not the empty
            // strings used elsewhere.
            if (doc == null) return new ApiResult<(int, int, string, string, bool)> { Success = false, Message = "Errore di connessione." };

            var root = doc.RootElement;
            bool success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            string message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // The counters are read even when success is false, so a failed result can still carry
            // the server's current numbers, or 0 when the keys are absent.
            int numeroAttuale = root.TryGetProperty("numero_attuale", out var na) ? na.GetInt32() : 0;
            int ultimoRichiesto = root.TryGetProperty("ultimo_richiesto", out var ur) ? ur.GetInt32() : 0;
            string sigla = root.TryGetProperty("sigla", out var sg) ? sg.GetString() ?? "" : "";
            string stato = root.TryGetProperty("stato", out var st) ? st.GetString() ?? "attiva" : "attiva";
            // An explicit is_manuale wins; otherwise it follows stato as
            // SportelloSession.IsManuale does. For example stato "MANUALE" alone gives true, but
            // is_manuale false with stato "manuale" gives false.
            bool isManuale = root.TryGetProperty("is_manuale", out var im) ? im.GetBoolean() : stato.Equals("manuale", StringComparison.OrdinalIgnoreCase);

            return new ApiResult<(int, int, string, string, bool)>
            {
                Success = success,
                Message = message,
                Data = (numeroAttuale, ultimoRichiesto, sigla, stato, isManuale)
            };
        }
    }
}
