using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace KitchenDisplaySystem.Tests
{
    // J7 the rules of IikoServerApiClient, against the iikoServer stand-in or a scripted server.
    public class IikoServerApiClientTests : PluginTest
    {
        private const string Borsch = "9d000000-0000-0000-0000-000000000001";
        private static readonly DateTime Day = new DateTime(2026, 12, 18);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own free port and
        /// Config.
        /// </summary>
        private readonly int serverPort = FreePort();
        private readonly Config config;

        public IikoServerApiClientTests()
        {
            config = new Config();
        }

        private IikoServerApiClient Client()
        {
            // Set here, at the last moment, so a test can change other settings on config before
            // it asks for a client.
            config.data.IikoServer.ServerUrl = $"http://127.0.0.1:{serverPort}";
            return Own(new IikoServerApiClient(config));
        }

        /// <summary>Signs in with tokens token1, token2…; any other call gets the given answer.</summary>
        private ScriptedServer Server(Func<HttpListenerRequest, (int, string, string)> answer)
        {
            var tokens = 0;
            // tokens counts sign-ins over the server's life: the first gives token1, the next
            // token2, so the answer function can tell the keys apart.
            return Own(new ScriptedServer(serverPort, (request, body) => request.Url.AbsolutePath == "/resto/api/auth"
                ? (200, "text/plain", "token" + ++tokens)
                : answer(request)));
        }

        [Theory]
        [InlineData(401, "", 1, null)]
        [InlineData(400, "Wrong key value", 1, null)]
        [InlineData(401, "", 2, "server_error")]
        public async Task SignsInWithSha1PasswordAndOnceAgainWhenTheKeyIsRejected(int status, string body, int rejectedTokens, string code)
        {
            // Substring(5) strips "token", so key token2 gives 2, and keys up to rejectedTokens
            // get the given failure. With rejectedTokens 1 the first key fails and the second
            // passes; with 2 both fail, and the client, which signs in again only once, gives up
            // with server_error.
            var server = Server(request => int.Parse(request.QueryString["key"].Substring(5)) <= rejectedTokens
                ? (status, "text/plain", body)
                : (200, "application/json", "{\"assemblyCharts\":[]}"));
            // The call starts before any await, so the same task is later awaited or handed to
            // ThrowsAsync.
            var recipe = Client().GetRecipeAsync(Borsch, null, Day, false, "t");

            if (code == null)
                Assert.Empty((await recipe).charts);
            else
                Assert.Equal(code, (await Assert.ThrowsAsync<IikoServerApiException>(() => recipe)).Code);
            // Every case makes two sign-ins: a rejected key brings exactly one more, and a 400
            // with "Wrong key value" counts as a rejection just as a 401 does. The password goes
            // as the hex digest shown.
            Assert.Equal(2, server.Requests.Count(r => r == "POST /resto/api/auth login=kds&pass=9be60e215936426877533c90c2208b6c5d2a5f14"));
        }

        [Theory]
        [InlineData(403, "text/plain", "no rights", "access_denied", "нет прав на техкарты")]
        [InlineData(409, "text/plain", "Product not found", "product_not_found", "Этого блюда нет на сервере iiko")]
        [InlineData(409, "text/plain", "Chart is being edited", "server_rejected", "Chart is being edited")]
        [InlineData(302, "text/plain", "", "server_error", "перенаправляет запросы")]
        [InlineData(200, "text/html", "<html>sign in</html>", "server_error", "отвечает не сервер iiko")]
        [InlineData(500, "text/plain", "boom", "server_error", "ошибкой 500")]
        public async Task ServerAnswersBecomeCodesWithCashierTexts(int status, string type, string body, string code, string text)
        {
            // Every call other than sign-in gets this answer. A 409 becomes product_not_found only
            // with the "Product not found" body; any other 409 passes its body to the cashier as
            // is, while a redirect, an HTML page sent with 200, and a 500 all map to server_error
            // with different texts.
            Server(request => (status, type, body));
            var error = await Assert.ThrowsAsync<IikoServerApiException>(() => Client().GetRecipeAsync(Borsch, null, Day, false, "t"));
            Assert.Equal(code, error.Code);
            Assert.Contains(text, error.UserMessage);
        }

        [Fact]
        public async Task WrongPasswordAndUnreachableServerHaveTheirOwnCodes()
        {
            config.data.IikoServer.Password = "wrong";
            var client = Client();
            // Nothing listens on serverPort yet, so the first call gives server_unreachable, with
            // host and port in the message.
            var unreachable = await Assert.ThrowsAsync<IikoServerApiException>(() => client.GetRecipeAsync(Borsch, null, Day, false, "t"));
            Assert.Equal("server_unreachable", unreachable.Code);
            Assert.StartsWith("Нет связи с сервером iiko (127.0.0.1:" + serverPort + ")", unreachable.UserMessage);

            StartIikoServer(serverPort);
            var rejected = await Assert.ThrowsAsync<IikoServerApiException>(() => client.GetRecipeAsync(Borsch, null, Day, false, "t"));
            Assert.Equal("auth_rejected", rejected.Code);
            Assert.StartsWith("Техкарты не настроены: сервер iiko не пустил пользователя «kds»", rejected.UserMessage);
        }

        [Fact]
        public async Task NamesComeFromTheJsonListWhenTheXmlCatalogueFailsAndUnitsFromTheMenu()
        {
            // The XML catalogue fails, so names must come from the JSON list. Neither answer
            // carries units, yet the product known to the menu gets its unit while salt gets null.
            Server(request =>
            {
                switch (request.Url.AbsolutePath)
                {
                    case "/resto/api/products": return (500, "text/plain", "catalogue is down");
                    case "/resto/api/v2/entities/products/list":
                        return (200, "application/json", "[{\"id\":\"salt\",\"name\":\"Соль\"},{\"id\":\"9d000000-0000-0000-0000-000000000003\",\"name\":\"Сметана 20%\"}]");
                    default:
                        return (200, "application/json", "{\"assemblyCharts\":[{\"id\":\"c\",\"items\":[{\"productId\":\"salt\"},{\"productId\":\"9d000000-0000-0000-0000-000000000003\"}]}]}");
                }
            });
            var items = (await Client().GetRecipeAsync(Borsch, null, Day, false, "t")).charts.Single().items;
            Assert.Equal(new[] { ("Соль", null), ("Сметана 20%", "порц") }, items.Select(i => (i.productName, i.measuringUnitName)));
        }

        [Fact]
        public async Task CacheAnswersRepeatsPerDepartmentAndDropsTheLeastRecentlyUsed()
        {
            // Room for two recipes. The key holds both product and department, so A/d1 and A/d2
            // are separate entries.
            config.data.IikoServer.RecipeCacheMaxEntries = 2;
            var server = Server(request => (200, "application/json", "{\"assemblyCharts\":[]}"));
            var client = Client();
            var calls = new[] { ("A", "d1"), ("A", "d2"), ("A", "d1"), ("B", "d1"), ("A", "d1"), ("A", "d2") };
            var fromCache = new bool[calls.Length];
            for (var i = 0; i < calls.Length; i++)
                fromCache[i] = (await client.GetRecipeAsync(calls[i].Item1, calls[i].Item2, Day, false, "t")).fromCache;

            // A used again after A/d2 stays; A/d2, now the least recently used, makes room for B.
            Assert.Equal(new[] { false, false, true, false, true, false }, fromCache);
            // Four misses reach the server: calls 1, 2, 4 and 6.
            Assert.Equal(4, server.Requests.Count(r => r.Contains("getAssembled")));
        }
    }
}
