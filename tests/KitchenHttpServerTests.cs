using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Kitchen;
using Xunit;

namespace KitchenDisplaySystem.Tests
{
    // J6 the kitchen screen API, with J7 recipe cards, J8 hidden sections, J9 listen failures and
    // J11 request statistics as the API uses them.
    public class KitchenHttpServerTests : PluginTest
    {
        /// <summary>
        /// Ids the requests and answers refer to; HotKitchen and Bar are also the sections switched
        /// on and off in the entities database.
        /// </summary>
        private const string HotKitchen = "5ec00000-0000-0000-0000-000000000001";
        private const string Bar = "5ec00000-0000-0000-0000-000000000002";
        private const string Order12 = "0d000000-0000-0000-0000-000000000001";
        private const string Borsch = "1e000000-0000-0000-0000-000000000001";
        private const string SourCream = "1e000000-0000-0000-0000-000000000101";
        private string Url => $"http://127.0.0.1:{Port}";

        private KitchenSocketServer StartServers()
        {
            // Listening may begin after the constructor returns, so the test polls /ping until it
            // answers 200.
            var servers = Own(new KitchenSocketServer(Russian(), new Config()));
            WaitFor(() => Send(HttpMethod.Get, Url + "/ping").Status == 200);
            return servers;
        }

        /// <summary>
        /// Doubled braces are literal braces in the interpolated string, so this gives one JSON
        /// object with a single item id.
        /// </summary>
        private static string StatusChange(string order, string item, string status)
            => $"{{\"orderId\":\"{order}\",\"itemIds\":[\"{item}\"],\"status\":\"{status}\"}}";

        [Fact]
        public void OrdersLeaveOutHiddenSectionsAndStatusChangesReachTheCashRegister()
        {
            // The hot kitchen shows on screens and the bar does not, so bar items are left out:
            // only orders 12 and 14 come back, and order 12 lists only the borsch.
            WriteEntitiesDb((HotKitchen, true), (Bar, false));
            var servers = StartServers();

            var orders = GetJson(Url + "/orders")["orders"];
            Assert.Equal(new[] { 12, 14 }, orders.Select(o => (int)o["number"]));
            Assert.Equal(new[] { "Борщ" }, orders[0]["items"].Select(i => (string)i["productName"]));
            Assert.Equal(("Стол 5", "Анна Смирнова", "без чеснока"), ((string)orders[0]["table"]["name"], (string)orders[0]["waiter"], (string)orders[0]["items"][0]["comment"]));
            // Asking from revision 0 gives the current revision, which the checks after the change
            // start from.
            var revision = (long)GetJson(Url + "/update?revision=0")["revision"];

            // The browser preflight must allow POST and the Content-Type header, and the POST
            // answer itself must carry Allow-Origin *.
            var preflight = Send(HttpMethod.Options, Url + "/orders");
            Assert.Equal(200, preflight.Status);
            Assert.Contains("POST", preflight.Response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("Content-Type", preflight.Response.Headers.GetValues("Access-Control-Allow-Headers").Single());

            // The modifier's id is sent along with its dish, and both statuses change.
            var change = Send(HttpMethod.Post, Url + "/orders", $"{{\"orderId\":\"{Order12}\",\"itemIds\":[\"{Borsch}\",\"{SourCream}\"],\"status\":\"Processed\"}}");
            Assert.Equal(200, change.Status);
            Assert.Equal("*", change.Response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            var item = GetJson(Url + "/orders")["orders"][0]["items"][0];
            Assert.Equal(("Processed", "Processed"), ((string)item["status"], (string)item["modifiers"][0]["status"]));
            // One change raises the revision by exactly 1; asking again with the new revision
            // reports nothing new.
            var update = GetJson(Url + "/update?revision=" + revision);
            Assert.Equal((true, revision + 1), ((bool)update["hasUpdates"], (long)update["revision"]));
            Assert.False((bool)GetJson(Url + "/update?revision=" + (revision + 1))["hasUpdates"]);

            // Both log lines are checked after Stop. The summary counts /update 3 (the base, the
            // one after the change, the repeat), /orders 3 and /ping 1, and the one answer with
            // new data is the /update right after the change.
            Stop(servers);
            Assert.Equal(1, Log.Count($"INFO [Экраны] Экран 127.0.0.1: POST /orders — 200"));
            Assert.Equal(1, Log.Count("INFO [Опрос] Экран 127.0.0.1: за 5 мин 7 запросов (/orders 3, /update 3, /ping 1), с новыми данными 1, ошибок нет"));
        }

        [Fact]
        public void ChangedDataFileAndUserSessionsReachTheScreens()
        {
            // The front reads this data file, and Reload picks up edits made to it.
            var file = DataFile();
            UseFront(new FrontStandIn(file, ConfigsDir));
            StartServers();
            var revision = (long)GetJson(Url + "/update")["revision"];
            Assert.Empty(GetJson(Url + "/orders")["users"]);

            // Opens the second user's session and drops the third order; Reload gives 2 here, and
            // the revision moves by the same 2.
            var data = JObject.Parse(File.ReadAllText(file));
            data["users"][1]["sessionOpen"] = true;
            data["orders"][2].Remove();
            File.WriteAllText(file, data.ToString());
            Assert.Equal(2, Front.Reload());

            // Only users with an open session are listed, so the list goes from empty to the one
            // just opened, and only orders 12 and 13 remain.
            var orders = GetJson(Url + "/orders");
            Assert.Equal(new[] { "Иван Петров" }, orders["users"].Select(u => (string)u["name"]));
            Assert.Equal(new[] { 12, 13 }, orders["orders"].Select(o => (int)o["number"]));
            Assert.Equal(revision + 2, (long)GetJson(Url + "/update?revision=" + revision)["revision"]);
        }

        /// <summary>
        /// Refuses the first status changes, as the cash register does for an order changed
        /// meanwhile, or fails on each.
        /// </summary>
        private sealed class ConflictingFront : FrontStandIn
        {
            /// <summary>
            /// Number of calls refused before the real change runs; Fails instead makes every call
            /// throw.
            /// </summary>
            public int Refusals;
            public bool Fails;

            public ConflictingFront(string dataFile, string configsDirectory) : base(dataFile, configsDirectory)
            {
            }

            /// <summary>
            /// Refusals-- compares the old value: with 1, the first call sees 1 and refuses, the
            /// second sees 0 and runs the base method; while refusing, &amp;&amp; skips the base
            /// call.
            /// </summary>
            public override bool ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder order, IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
                IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus)
                => Fails ? throw new InvalidOperationException("касса недоступна")
                    : Refusals-- <= 0 && base.ChangeKitchenOrderItemsProcessingStatus(order, cookingItems, separateModifiers, newStatus);
        }

        [Theory]
        [InlineData(1, 200, "Served")]
        [InlineData(2, 409, "Idle")]
        public void StatusChangeIsTriedOnceMoreWhenTheOrderChangedMeanwhile(int refusals, int status, string result)
        {
            // The server tries once more and no further: one refusal ends in 200 with the item
            // Served, two end in 409 with it still Idle, and the retry line is logged once in
            // both.
            UseFront(new ConflictingFront(DataFile(), ConfigsDir) { Refusals = refusals });
            StartServers();
            Assert.Equal(status, Send(HttpMethod.Post, Url + "/orders", StatusChange(Order12, Borsch, "Served")).Status);
            Assert.Equal(result, (string)GetJson(Url + "/orders")["orders"][0]["items"][0]["status"]);
            Assert.Equal(1, Log.Count("Заказ 12 изменился на кассе, статус ставим повторно."));
        }

        [Fact]
        public void UnexpectedFailureIsAnswered500AndReportedOnce()
        {
            // Two failing POSTs give two ERROR lines but only one GlitchTip event, whose message
            // is the area-tagged text without the level.
            var glitchTip = StartGlitchTip();
            UseFront(new ConflictingFront(DataFile(), ConfigsDir) { Fails = true });
            StartServers();
            Assert.Equal(500, Send(HttpMethod.Post, Url + "/orders", StatusChange(Order12, Borsch, "Served")).Status);
            Assert.Equal(500, Send(HttpMethod.Post, Url + "/orders", StatusChange(Order12, SourCream, "Served")).Status);

            Assert.Equal(2, Log.Count("ERROR [Экраны] Сбой обработки запроса POST /orders"));
            Assert.Equal("[Экраны] Сбой обработки запроса POST /orders", (string)WaitFor(() => glitchTip.Events.SingleOrDefault())["message"]["formatted"]);
            // The pause gives a second event time to arrive, if one were sent, before Single
            // checks.
            Thread.Sleep(300);
            Assert.Single(glitchTip.Events);
        }

        [Theory]
        [InlineData("GET", "/recipe?date=2026-12-18", null, 400, "bad_request")]
        [InlineData("GET", "/recipe?productId=x&date=18.12.2026", null, 400, "bad_request")]
        [InlineData("POST", "/orders", "{\"orderId\":\"0d000000-0000-0000-0000-000000000009\",\"itemIds\":[\"" + Borsch + "\"],\"status\":\"Served\"}", 404, "order_not_found")]
        [InlineData("POST", "/orders", "{\"orderId\":\"" + Order12 + "\",\"itemIds\":[\"1e000000-0000-0000-0000-000000000009\"],\"status\":\"Served\"}", 404, "item_not_found")]
        [InlineData("POST", "/orders", "{\"orderId\":\"" + Order12 + "\",\"itemIds\":[\"" + Borsch + "\"],\"status\":\"Cooked\"}", 400, "bad_status")]
        [InlineData("POST", "/orders", "{\"orderId\":\"" + Order12 + "\",\"itemIds\":[\"" + Borsch + "\"],\"status\":\"7\"}", 400, "bad_status")]
        [InlineData("POST", "/orders", "{\"orderId\":\"" + Order12 + "\"}", 400, "bad_request")]
        [InlineData("POST", "/orders", "not json", 400, "bad_request")]
        [InlineData("GET", "/nothing", null, 404, "not_found")]
        public void BadRequestsAreAnsweredWithStatusAndReadableBody(string method, string path, string body, int status, string code)
        {
            // A missing productId, a day-first dotted date, unknown order or item ids, an unknown
            // status name, a status given as a number, a body without itemIds and status,
            // non-JSON, and an unknown path each answer with a code and a message, and none is
            // logged as ERROR.
            StartServers();
            var answer = Send(new HttpMethod(method), Url + path, body);
            var json = JObject.Parse(answer.Body);
            Assert.Equal((status, code), (answer.Status, (string)json["code"]));
            Assert.False(string.IsNullOrWhiteSpace((string)json["message"]));
            Assert.DoesNotContain(Log.Lines, l => l.StartsWith("ERROR"));
        }

        [Fact]
        public void RecipeCardsComeFromIikoServerWithNamesUnitsAndCache()
        {
            var iikoPort = FreePort();
            StartIikoServer(iikoPort);
            WriteCashConfig($"http://127.0.0.1:{iikoPort}/resto/api/");
            var servers = StartServers();
            var url = Url + "/recipe?productId=9d000000-0000-0000-0000-000000000001&departmentId=&date=2026-12-18";

            // The first card comes from the server and the repeat from the cache; each name is
            // followed by its unit.
            var card = GetJson(url);
            Assert.False((bool)card["fromCache"]);
            Assert.Equal(new[] { "Свёкла кг", "Картофель кг", "Бульон говяжий л" },
                card["charts"].Single()["items"].Select(i => i["productName"] + " " + i["measuringUnitName"]));
            Assert.True((bool)GetJson(url)["fromCache"]);
            // prepared=true breaks the broth into its parts, so beef and water take its place,
            // each with its own amount.
            Assert.Equal(new[] { ("Свёкла", 0.08m), ("Картофель", 0.06m), ("Говядина", 0.1m), ("Вода", 0.3m) },
                GetJson(url + "&prepared=true")["charts"].Single()["items"].Select(i => ((string)i["productName"], (decimal)i["amount"])));
            // /recipes lists the product ids that have recipes for that day.
            Assert.Equal(new[] { "9d000000-0000-0000-0000-000000000001", "1a000000-0000-0000-0000-000000000003", "9d000000-0000-0000-0000-000000000002" },
                GetJson(Url + "/recipes?date=2026-12-18")["productIds"].Select(id => (string)id));

            // A product the server doesn't have gives 502, carrying the client's product_not_found
            // code and cashier text.
            var missing = Send(HttpMethod.Get, Url + "/recipe?productId=9d000000-0000-0000-0000-000000000004&date=2026-12-18");
            Assert.Equal(502, missing.Status);
            Assert.Equal("product_not_found", (string)JObject.Parse(missing.Body)["code"]);
            Assert.StartsWith("Этого блюда нет на сервере iiko", (string)JObject.Parse(missing.Body)["message"]);

            // Stopping the servers signs out of the recipe server once.
            Stop(servers);
            Assert.Equal(1, Log.Count("Выход из iikoServer выполнен"));
        }

        [Fact]
        public void ListenFailureIsReportedAndRecoveryLogged()
        {
            // Another listener holds Port for every host name, so the server's first start fails.
            // It keeps retrying: once the occupant closes, it logs recovery after one failed
            // attempt and answers /ping.
            var occupant = new HttpListener();
            occupant.Prefixes.Add($"http://*:{Port}/");
            occupant.Start();
            Own(new KitchenSocketServer(Russian(), new Config()));
            WaitFor(() => Log.Count($"ERROR [Экраны] Сервер на порту {Port} не запустился") == 1);

            occupant.Close();
            WaitFor(() => Log.Count($"INFO [Экраны] Порт {Port} открыт после 1 неудачных попыток, сервер работает.") == 1);
            Assert.Equal(200, Send(HttpMethod.Get, Url + "/ping").Status);
        }
    }
}
