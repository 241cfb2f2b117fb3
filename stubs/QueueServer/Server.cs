// Stand-in for the queue server that the program talks to, written for running and testing the
// program here. It answers the calls of shared/server-api.md from data.json and media/.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace QueueServer
{
    public class Sportello
    {
        public int SportelloId { get; set; }
        public string Nome { get; set; } = string.Empty;
        public int SottoRepartoId { get; set; }
        public string SottoRepartoNome { get; set; } = string.Empty;
        public string RepartoNome { get; set; } = string.Empty;
        public string Sigla { get; set; } = string.Empty;
        public string Stato { get; set; } = "attiva";
        public int NumeroAttuale { get; set; }
        public int UltimoRichiesto { get; set; }
    }

    public class Azienda
    {
        public string Piva { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string RagioneSociale { get; set; } = string.Empty;
        public List<Sportello> Sportelli { get; set; } = new List<Sportello>();
    }

    public class Server
    {
        // data.json and every reply use snake_case names, as the client reads them.
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        private readonly HttpListener _listener = new HttpListener();
        private readonly Azienda _azienda;
        private readonly string _mediaDir;

        /// <summary>
        /// Reads data.json and media/ from the folder. Counters then change in memory only.
        /// </summary>
        public Server(string folder)
        {
            _azienda = JsonSerializer.Deserialize<Azienda>(File.ReadAllText(Path.Combine(folder, "data.json")), Json)!;
            _mediaDir = Path.Combine(folder, "media");
        }

        public void Start(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _ = Task.Run(AscoltaAsync);
        }

        public void Stop() => _listener.Close();

        // Requests are handled one at a time, so the counters need no lock.
        private async Task AscoltaAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { Gestisci(ctx); }
                catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }

        private void Gestisci(HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
            string piva = ctx.Request.QueryString["piva"] ?? "";
            bool get = ctx.Request.HttpMethod == "GET";
            string assets = "/assets/" + _azienda.Piva + "/";

            if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/public/api/app_sportello.php"))
            {
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                Scrivi(ctx, "application/json", JsonSerializer.Serialize(Azione(HttpUtility.ParseQueryString(body)), Json));
            }
            else if (get && path.EndsWith("/public/api/get_display_media.php"))
            {
                string baseUrl = ctx.Request.Url.GetLeftPart(UriPartial.Authority) + path.Substring(0, path.LastIndexOf("/public/api/"));
                Scrivi(ctx, "application/json", JsonSerializer.Serialize(ElencoMedia(baseUrl, piva), Json));
            }
            else if (get && path.EndsWith("/public/display.php") && piva == _azienda.Piva)
            {
                Scrivi(ctx, "text/html; charset=utf-8", PaginaDisplay());
            }
            else if (get && path.Contains(assets))
            {
                string fileName = path.Substring(path.IndexOf(assets) + assets.Length);
                string file = Path.Combine(_mediaDir, _azienda.Piva, fileName);
                if (fileName != Path.GetFileName(fileName) || !File.Exists(file))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                string contentType = Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".mp4" => "video/mp4",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    _ => "application/octet-stream"
                };
                Scrivi(ctx, contentType, File.ReadAllBytes(file));
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        private static void Scrivi(HttpListenerContext ctx, string contentType, string body) =>
            Scrivi(ctx, contentType, Encoding.UTF8.GetBytes(body));

        private static void Scrivi(HttpListenerContext ctx, string contentType, byte[] body)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static object Errore(string message) => new { Success = false, Message = message };

        // ─── POST app_sportello.php ──────────────────────────────
        private object Azione(NameValueCollection form)
        {
            string action = form["action"] ?? "";
            if ((form["piva"] ?? "").Trim() != _azienda.Piva)
                return Errore("Partita IVA non registrata.");

            if (action == "admin_login")
            {
                return form["psw"] == _azienda.Password
                    ? new { Success = true, Message = "Credenziali valide.", _azienda.RagioneSociale }
                    : Errore("Password amministratore errata.");
            }
            if (action == "list_sportelli")
            {
                var sportelli = _azienda.Sportelli.Select(s => new { s.SportelloId, s.Nome, s.SottoRepartoNome, s.RepartoNome, s.Sigla });
                return new { Success = true, Message = "", Sportelli = sportelli };
            }
            if (action is not ("login" or "status" or "plus" or "minus" or "reset"))
                return Errore("Azione non riconosciuta.");

            Sportello? sp = action == "login"
                ? _azienda.Sportelli.Find(s => s.Nome.Equals((form["nome_sportello"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                : _azienda.Sportelli.Find(s => s.SportelloId.ToString() == form["sportello_id"]);
            if (sp == null)
                return Errore("Sportello non trovato.");

            if (action == "login")
            {
                return new
                {
                    Success = true, Message = "Accesso allo sportello effettuato.", _azienda.Piva, _azienda.RagioneSociale,
                    sp.SportelloId, SportelloNome = sp.Nome, sp.SottoRepartoId, sp.SottoRepartoNome, sp.RepartoNome,
                    sp.Sigla, sp.NumeroAttuale, sp.UltimoRichiesto, sp.Stato
                };
            }

            if (action == "plus")
                sp.NumeroAttuale++;
            else if (action == "minus")
                sp.NumeroAttuale = Math.Max(0, sp.NumeroAttuale - 1);
            else if (action == "reset")
                sp.NumeroAttuale = sp.UltimoRichiesto = 0;

            return new
            {
                Success = true, Message = "", sp.NumeroAttuale, sp.UltimoRichiesto, sp.Sigla, sp.Stato,
                IsManuale = sp.Stato == "manuale"
            };
        }

        // ─── Display ─────────────────────────────────────────────
        private IEnumerable<FileInfo> FileMedia()
        {
            var dir = new DirectoryInfo(Path.Combine(_mediaDir, _azienda.Piva));
            return dir.Exists ? dir.GetFiles().OrderBy(f => f.Name) : Enumerable.Empty<FileInfo>();
        }

        private object ElencoMedia(string baseUrl, string piva)
        {
            if (piva != _azienda.Piva)
                return Errore("Partita IVA non registrata.");
            var files = FileMedia().Select(f => new
            {
                Filename = f.Name,
                Url = $"{baseUrl}/assets/{_azienda.Piva}/{Uri.EscapeDataString(f.Name)}",
                Size = f.Length
            });
            return new { Success = true, Files = files };
        }

        // Plain HTML that reloads itself every 5 seconds. The media addresses hold
        // /assets/<piva>/, which the program serves from its local cache.
        private string PaginaDisplay()
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"5\">");
            html.Append("<style>body{background:#000;color:#fff;font-family:sans-serif}td{font-size:40px;padding:8px 24px}img,video{max-height:240px}</style></head><body>");
            html.Append($"<h1>{WebUtility.HtmlEncode(_azienda.RagioneSociale)}</h1><table>");
            foreach (var s in _azienda.Sportelli)
                html.Append($"<tr><td>{WebUtility.HtmlEncode(s.Nome)}</td><td>{WebUtility.HtmlEncode(s.Sigla)} {s.NumeroAttuale}</td></tr>");
            html.Append("</table><div>");
            foreach (var f in FileMedia())
            {
                string src = WebUtility.HtmlEncode($"../assets/{_azienda.Piva}/{Uri.EscapeDataString(f.Name)}");
                html.Append(f.Extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
                    ? $"<video src=\"{src}\" autoplay muted loop></video>"
                    : $"<img src=\"{src}\" alt=\"\">");
            }
            return html.Append("</div></body></html>").ToString();
        }
    }
}
