/*
 * Stand-in for the iiko back-office server's REST API (iikoServer), which can't be had here. It
 * answers from a data file (users, products, assembly charts) the calls the plugin makes: sign-in
 * with login and SHA-1 password, logout, assembled and prepared recipe charts of a product for a
 * date, the charts valid in a date range, and the product catalogue as XML and as a JSON list.
 * Every call but sign-in needs a live key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ServerStandIns
{
    public sealed class IikoServerStandIn : StandInServer
    {
        private readonly JObject data;
        private readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();

        public IikoServerStandIn(int port, string dataFile) : base(port)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
        }

        protected override (int Status, string ContentType, string Body) Handle(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            if (path == "/resto/api/auth")
            {
                var form = HttpUtility.ParseQueryString(body);
                var user = data["users"].FirstOrDefault(u => (string)u["login"] == form["login"] && Sha1Hex((string)u["password"]) == form["pass"]);
                if (request.HttpMethod != "POST" || user == null)
                    return (401, "text/plain", "Wrong login or password");
                var token = Guid.NewGuid().ToString();
                sessions[token] = form["login"];
                return (200, "text/plain", token);
            }
            if (!sessions.ContainsKey(query["key"] ?? ""))
                return (401, "text/plain", "Token is expired or invalid");

            switch (path)
            {
                case "/resto/api/logout":
                    sessions.TryRemove(query["key"], out _);
                    return (200, "text/plain", "");
                case "/resto/api/v2/assemblyCharts/getAssembled":
                case "/resto/api/v2/assemblyCharts/getPrepared":
                    var date = query["date"];
                    var charts = ChartsOf(query["productId"], date, date).ToList();
                    if (charts.Count == 0)
                        return (409, "text/plain", $"Assembly chart for product {query["productId"]} on {date} not found");
                    return (200, "application/json", path.EndsWith("getAssembled")
                        ? new JObject { ["assemblyCharts"] = new JArray(charts), ["preparedCharts"] = new JArray() }.ToString()
                        : new JObject { ["preparedCharts"] = new JArray(charts.Select(c => Prepared(c, date))) }.ToString());
                case "/resto/api/v2/assemblyCharts/getAll":
                    var all = ChartsOf(null, query["dateFrom"], query["dateTo"]);
                    return (200, "application/json", new JObject { ["assemblyCharts"] = new JArray(all), ["preparedCharts"] = new JArray() }.ToString());
                case "/resto/api/products":
                    var xml = new XElement("productDtoes", data["products"].Select(p => new XElement("productDto",
                        new XElement("id", (string)p["id"]), new XElement("name", (string)p["name"]), new XElement("mainUnit", (string)p["mainUnit"]))));
                    return (200, "application/xml", xml.ToString());
                case "/resto/api/v2/entities/products/list":
                    return (200, "application/json", new JArray(data["products"].Select(p => new JObject { ["id"] = p["id"], ["name"] = p["name"] })).ToString());
                default:
                    return (404, "text/plain", "Not found: " + path);
            }
        }

        /// <summary>
        /// Charts of a product (any product for null) valid at some moment of [from, to]: dateFrom
        /// on or before to, and no dateTo or a dateTo after from. Dates are yyyy-MM-dd.
        /// </summary>
        private IEnumerable<JObject> ChartsOf(string productId, string from, string to)
            => data["assemblyCharts"].Cast<JObject>().Where(c =>
                (productId == null || string.Equals((string)c["assembledProductId"], productId, StringComparison.OrdinalIgnoreCase))
                && string.CompareOrdinal((string)c["dateFrom"], to) <= 0
                && (c["dateTo"] == null || c["dateTo"].Type == JTokenType.Null || string.CompareOrdinal((string)c["dateTo"], from) > 0));

        /// <summary>
        /// The assembly chart expanded down to raw ingredients: an ingredient with a chart of its
        /// own (a semi-finished product) is replaced by that chart's items, scaled by the amount
        /// used over the amount the chart yields.
        /// </summary>
        private JObject Prepared(JObject chart, string date)
        {
            var amounts = new Dictionary<string, decimal>();
            Expand(chart, 1m, date, amounts, 0);
            return new JObject
            {
                ["id"] = chart["id"],
                ["assembledProductId"] = chart["assembledProductId"],
                ["dateFrom"] = chart["dateFrom"],
                ["dateTo"] = chart["dateTo"],
                ["items"] = new JArray(amounts.Select(a => new JObject { ["id"] = a.Key, ["productId"] = a.Key, ["amount"] = a.Value }))
            };
        }

        private void Expand(JObject chart, decimal factor, string date, Dictionary<string, decimal> amounts, int depth)
        {
            foreach (var item in chart["items"])
            {
                var productId = (string)item["productId"];
                var amount = factor * ((decimal?)item["amountIn"] ?? 0m);
                var semiFinished = depth < 10 ? ChartsOf(productId, date, date).FirstOrDefault() : null;
                if (semiFinished != null)
                    Expand(semiFinished, amount / ((decimal?)semiFinished["assembledAmount"] ?? 1m), date, amounts, depth + 1);
                else
                    amounts[productId] = (amounts.TryGetValue(productId, out var sum) ? sum : 0m) + amount;
            }
        }

        private static string Sha1Hex(string value)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
        }
    }
}
