using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SyveZo.Services;
using Xunit;

namespace SyveZo.Tests
{
    // Each test class gets its own stand-in server, with the counters of data.json, on a free loopback port.
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// The stub rejects any piva other than the one in data.json, so this value has to match
        /// that file.
        /// </summary>
        public const string Piva = "01234567890";
        private readonly QueueServer.Server _server = new QueueServer.Server(AppContext.BaseDirectory);
        public string ApiUrl { get; }

        public ServerFixture()
        {
            string baseUrl = $"http://127.0.0.1:{FreePort()}/";
            _server.Start(baseUrl);
            // The stub matches requests with EndsWith on /public/api/app_sportello.php, so any
            // path segments before it are accepted.
            ApiUrl = baseUrl + "elimina_code/public/api/app_sportello.php";
        }

        public static int FreePort()
        {
            // Binding port 0 lets the operating system choose a free port. The listener is stopped
            // at once, so the port is released for the server or left with nothing listening.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends the stub's
        /// request loop.
        /// </summary>
        public void Dispose() => _server.Stop();
    }

    public class QueueServerTests : IClassFixture<ServerFixture>
    {
        private readonly ApiClient _api;

        public QueueServerTests(ServerFixture server) => _api = new ApiClient(server.ApiUrl);

        [Fact]
        public async Task AdminLoginChecksThePassword()
        {
            // The padded piva is still accepted, because the stub trims the form value before it
            // compares it.
            var ok = await _api.AdminLoginAsync(" " + ServerFixture.Piva + " ", "admin123");
            Assert.True(ok.Success);
            Assert.Equal("Poliambulatorio Esempio S.r.l.", ok.Data);

            var wrong = await _api.AdminLoginAsync(ServerFixture.Piva, "sbagliata");
            Assert.False(wrong.Success);
            Assert.False(string.IsNullOrWhiteSpace(wrong.Message));
        }

        [Fact]
        public async Task ListSportelliGivesTheCountersOfTheCompany()
        {
            var result = await _api.ListSportelliAsync(ServerFixture.Piva);
            Assert.True(result.Success);
            Assert.Equal(new[] { "Sportello 1", "Sportello 2", "Ritiro Referti" }, result.Data!.Select(s => s.Nome));
            var referti = result.Data![2];
            Assert.Equal((3, "Referti", "Laboratorio", "R"), (referti.Id, referti.SottoRepartoNome, referti.RepartoNome, referti.Sigla));

            var unknown = await _api.ListSportelliAsync("99999999999");
            Assert.False(unknown.Success);
            // A failed listing is expected to give an empty list, not null, unlike the failed
            // counter login below, whose Data is null.
            Assert.NotNull(unknown.Data);
            Assert.Empty(unknown.Data!);
        }

        [Fact]
        public async Task LoginSportelloIgnoresCaseAndRefusesUnknownNames()
        {
            var result = await _api.LoginSportelloAsync(ServerFixture.Piva, "sportello 2");
            Assert.True(result.Success);
            var session = result.Data!;
            Assert.Equal((2, 11, "Sportello 2", "Prenotazioni", "Segreteria", "B"),
                (session.SportelloId, session.SottoRepartoId, session.SportelloNome, session.SottoRepartoNome, session.RepartoNome, session.Sigla));
            Assert.Equal((3, 3, "Poliambulatorio Esempio S.r.l.", false), (session.NumeroAttuale, session.UltimoRichiesto, session.RagioneSociale, session.IsManuale));

            var unknown = await _api.LoginSportelloAsync(ServerFixture.Piva, "Sportello 9");
            Assert.False(unknown.Success);
            Assert.Null(unknown.Data);
            Assert.False(string.IsNullOrWhiteSpace(unknown.Message));
        }

        [Fact]
        public async Task CounterActionsChangeOrKeepTheNumbers()
        {
            var plus = await _api.ExecuteActionAsync("plus", ServerFixture.Piva, 1);
            Assert.True(plus.Success);
            // Counter 1 starts at 12 in data.json, with last requested 15, so plus gives 13 and
            // leaves 15 unchanged.
            Assert.Equal((13, 15, "A", "attiva", false), plus.Data);

            // These steps share the counter's state in the fixture's server, so their order
            // matters: minus takes 13 back to 12, status leaves it there, and reset sets both
            // numbers to 0.
            var minus = await _api.ExecuteActionAsync("minus", ServerFixture.Piva, 1);
            Assert.Equal(12, minus.Data.NumeroAttuale);

            var status = await _api.ExecuteActionAsync("status", ServerFixture.Piva, 1);
            Assert.Equal((12, 15), (status.Data.NumeroAttuale, status.Data.UltimoRichiesto));

            var reset = await _api.ExecuteActionAsync("reset", ServerFixture.Piva, 1);
            Assert.Equal((0, 0), (reset.Data.NumeroAttuale, reset.Data.UltimoRichiesto));

            // Counter 3 has Stato "manuale" in data.json, and the stub sets IsManuale only from
            // that value.
            var manuale = await _api.ExecuteActionAsync("status", ServerFixture.Piva, 3);
            Assert.True(manuale.Data.IsManuale);
            Assert.Equal("manuale", manuale.Data.Stato);
        }

        [Fact]
        public async Task NoServerGivesAConnectionError()
        {
            // The free port has no listener behind it, so the request fails to connect instead of
            // getting an HTTP reply.
            var client = new ApiClient($"http://127.0.0.1:{ServerFixture.FreePort()}/elimina_code/public/api/app_sportello.php");
            var result = await client.AdminLoginAsync(ServerFixture.Piva, "admin123");
            Assert.False(result.Success);
            Assert.StartsWith("Errore di connessione", result.Message);
        }
    }
}
