/*
 * Fetches dish recipe cards and the set of dishes that have one from the iiko back-office server,
 * for a given date and department. Every request goes through GetBodyAsync, which gets a session
 * token from GetTokenAsync and adds it as the key query parameter. When the server stops accepting
 * that token, it signs in again and retries once. Every HTTP or transport failure becomes an
 * IikoServerApiException with a code, a cashier-facing message and a log text. Parsed cards get
 * ingredient names and units from a server catalogue and from the terminal's menu, then go into a
 * bounded least-recently-used cache. The base address comes from plugin settings or the terminal's
 * config.xml, and Dispose logs the session out.
 */
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace KitchenDisplaySystem
{
    /// <summary>
    /// Each instance keeps its own session token and caches, so a new instance signs in again on
    /// its first request, and Dispose logs that session out.
    /// </summary>
    internal sealed class IikoServerApiClient : IDisposable
    {
        /// <summary>
        /// BuildUrl appends these paths to the normalized base address. The v2 paths return JSON,
        /// while ProductsV1Path returns XML and is parsed by ParseProductsV1.
        /// </summary>
        private const string AuthPath = "/resto/api/auth";
        private const string LogoutPath = "/resto/api/logout";
        private const string PreparedChartsPath = "/resto/api/v2/assemblyCharts/getPrepared";
        private const string AssembledChartsPath = "/resto/api/v2/assemblyCharts/getAssembled";
        private const string AllChartsPath = "/resto/api/v2/assemblyCharts/getAll";
        private const string ProductsV1Path = "/resto/api/products";
        private const string ProductsV2Path = "/resto/api/v2/entities/products/list";
        // Файл настроек кассы.
        private const string CashConfigFileName = "config.xml";
        private readonly Config config;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Lets only one sign-in run at a time, so concurrent callers that find no token wait for a
        /// single login instead of each opening a session. GetTokenAsync checks authToken again
        /// after taking the lock.
        /// </summary>
        private readonly SemaphoreSlim authLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Same double-checked pattern as authLock, used by GetProductCatalogAsync so parallel
        /// cards do not each download the catalogue.
        /// </summary>
        private readonly SemaphoreSlim productCatalogLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The dictionary gives lookup by key. The linked list orders keys from most recent (First)
        /// to least recent (Last), and each CacheEntry holds its own node so it can be moved
        /// without a search. Both are read and written only under recipeCacheLock.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> recipeCache = new Dictionary<string, CacheEntry>();
        private readonly LinkedList<string> recipeCacheAccessOrder = new LinkedList<string>();
        private readonly object recipeCacheLock = new object();
        /// <summary>
        /// Set after every catalogue load attempt, successful or not. Within
        /// ProductCatalogRefreshInterval of it, no reload is made.
        /// </summary>
        private DateTime productCatalogLoadedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Only one assemblyCharts/getAll download runs at a time, so parallel callers asking for
        /// the same date share one request.
        /// </summary>
        private readonly SemaphoreSlim chartProductsLock = new SemaphoreSlim(1, 1);
        private DateTime chartProductIdsLoadedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Session token from the auth call. Null or empty means the next request signs in first.
        /// It is cleared after a token rejection and by Dispose.
        /// </summary>
        private string authToken;
        /// <summary>
        /// Address found in the terminal's config.xml, kept after the first successful search. A
        /// configured IikoServer.ServerUrl takes precedence and never reads or writes this field.
        /// </summary>
        private string cashServerUrl;
        /// <summary>
        /// Case-insensitive map from product id to name and unit. It stays null until a load
        /// succeeds and keeps its previous contents when a reload fails.
        /// </summary>
        private Dictionary<string, CatalogProduct> productCatalog;
        /// <summary>
        /// Ids of dishes with an assembly chart for chartProductIdsDate. Callers receive this same
        /// instance, not a copy.
        /// </summary>
        private HashSet<string> chartProductIds;
        private DateTime chartProductIdsDate;
        private static readonly TimeSpan ChartProductsRefreshInterval = TimeSpan.FromMinutes(10);

        private static readonly TimeSpan ProductCatalogRefreshInterval = TimeSpan.FromMinutes(10);

        // 401 от сервера: токен истёк или iiko перезапускался. GetBodyAsync обрабатывает это
        // отдельно: входит заново, а не считает сервер недоступным.
        private sealed class IikoServerUnauthorizedException : Exception
        {
        }

        public IikoServerApiClient(Config config)
        {
            this.config = config ?? throw new ArgumentNullException("config");
            // Перенаправления не проходят: за одним адресом отвечает один экземпляр сервера, и
            // переход на другой адрес только прячет настоящую причину проблемы.
            httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // Null settings at any level give 30 seconds, and so do zero and negative values; for
            // example, TimeoutSeconds = 0 becomes a 30-second timeout. An expired timeout reaches
            // SendAsync as a TaskCanceledException.
            int timeoutSeconds = config.data?.IikoServer?.TimeoutSeconds ?? 30;
            httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30);
        }

        /// <summary>
        /// Returns the card for one dish, department and day in prepared or assembled mode. A cache
        /// hit makes no request at all. A miss fetches, parses and fills in names and units, and
        /// only then stores the card. Server errors propagate as IikoServerApiException, and
        /// nothing is cached for that key.
        /// </summary>
        public async Task<RecipeResult> GetRecipeAsync(string productId, string departmentId, DateTime date, bool prepared, string requestId)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                throw new ArgumentException("productId is required", "productId");
            }

            string prefix = GetLogPrefix(requestId);
            string mode = prepared ? "prepared" : "assembled";
            // The key is built from the same inputs as the request, so two calls that differ only
            // in department or mode never share an entry.
            string cacheKey = BuildCacheKey(productId, departmentId, date, prepared);

            RecipeResult cachedRecipe = TryGetCachedRecipe(cacheKey);
            if (cachedRecipe != null)
            {
                // Marks the object returned by TryGetCachedRecipe so the caller can tell a cached
                // answer from a fresh one; ParseRecipe always sets this to false.
                cachedRecipe.fromCache = true;
                KdsLog.Info("iikoServer", string.Format(
                    "{0} Тех. карта из кэша: mode={1}, productId={2}, date={3:yyyy-MM-dd}, departmentId={4}.",
                    prefix, mode, productId, date, FormatDepartmentId(departmentId)));
                return cachedRecipe;
            }

            // BuildUrl drops a null or blank departmentId from the query, so the server is asked
            // without a department filter; the cache log shows this as <any>.
            JToken raw = await GetJsonAsync(
                prepared ? PreparedChartsPath : AssembledChartsPath,
                requestId,
                Tuple.Create("date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Tuple.Create("productId", productId),
                Tuple.Create("departmentId", departmentId));

            // A body object without the chart array gives a result with no charts. Enriching such
            // a card returns at once, and it is still cached.
            RecipeResult result = ParseRecipe(raw, productId, departmentId, date, prepared);
            await EnrichProductNamesAsync(result, requestId);
            // The card is stored only after enrichment, so later cache hits already carry names
            // and units.
            SetCachedRecipe(cacheKey, result);
            return result;
        }

        /// <summary>
        /// Returns ids of dishes that have an assembly chart for the given day. Only one date is
        /// cached at a time, for ChartProductsRefreshInterval; asking for another date replaces the
        /// cached set.
        /// </summary>
        public async Task<HashSet<string>> GetProductIdsWithChartsAsync(DateTime date, string requestId)
        {
            // The time of day is dropped so that all calls on one calendar day compare equal in
            // IsChartProductIdsFresh.
            date = date.Date;
            // The first check runs without the lock so the cached path never waits. The check is
            // repeated inside the lock because another caller may have just finished loading.
            if (IsChartProductIdsFresh(date))
            {
                KdsLog.Info("iikoServer", string.Format(
                    "{0} Список блюд с техкартами из кэша: {1}.", GetLogPrefix(requestId), chartProductIds.Count));
                return chartProductIds;
            }

            await chartProductsLock.WaitAsync();
            try
            {
                if (IsChartProductIdsFresh(date))
                {
                    return chartProductIds;
                }

                // Requests the range from date D to D+1 and excludes deleted products and prepared
                // charts, so only assembled dishes end up in the set.
                JToken raw = await GetJsonAsync(
                    AllChartsPath,
                    requestId,
                    Tuple.Create("dateFrom", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    Tuple.Create("dateTo", date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    Tuple.Create("includeDeletedProducts", "false"),
                    Tuple.Create("includePreparedCharts", "false"));
                // An answer without an assemblyCharts array is reported as a server error instead
                // of being read as an empty list, so nothing is cached for that date.
                JArray charts = raw?["assemblyCharts"] as JArray;
                if (charts == null)
                {
                    throw new IikoServerApiException(
                        "server_error",
                        "Сервер iiko вернул список техкарт в неожиданном виде. Сообщите в техподдержку.",
                        "iikoServer assemblyCharts/getAll returned no assemblyCharts array.");
                }

                // Case-insensitive, like the other id collections here. Several charts for one
                // dish collapse into one id, so the logged product count can be lower than the
                // chart count.
                HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JToken chart in charts)
                {
                    string id = ReadString(chart, "assembledProductId");
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        ids.Add(id);
                    }
                }
                KdsLog.Info("iikoServer", string.Format(
                    "{0} Загружен список техкарт ({1}): карт {2}, продуктов {3}.",
                    GetLogPrefix(requestId), AllChartsPath, charts.Count, ids.Count));
                // The set, its date and its timestamp are written together under the lock. The
                // timestamp is taken after the download, so the ten-minute window starts when the
                // data arrived.
                chartProductIds = ids;
                chartProductIdsDate = date;
                chartProductIdsLoadedAtUtc = DateTime.UtcNow;
                return ids;
            }
            finally
            {
                chartProductsLock.Release();
            }
        }

        /// <summary>
        /// Fresh means a set exists, was loaded for this exact date and is younger than ten
        /// minutes. For example, if it was loaded at 12:00 for day D, a call at 12:09 for D hits
        /// the cache, but a call at 12:10, or any call for D+1, reloads.
        /// </summary>
        private bool IsChartProductIdsFresh(DateTime date)
        {
            return chartProductIds != null
                && chartProductIdsDate == date
                && DateTime.UtcNow - chartProductIdsLoadedAtUtc < ChartProductsRefreshInterval;
        }

        // Строка техкарты хранит только id продукта. Название и единица подставляются здесь
        // из справочника iikoServer и номенклатуры кассы.
        private async Task EnrichProductNamesAsync(RecipeResult result, string requestId)
        {
            // The first pass collects distinct ingredient ids, so GetProductCatalogAsync can check
            // whether the cached catalogue already knows every one of them.
            HashSet<string> neededIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RecipeChart chart in result.charts)
            {
                foreach (RecipeItem item in chart.items)
                {
                    if (!string.IsNullOrWhiteSpace(item.productId))
                    {
                        neededIds.Add(item.productId);
                    }
                }
            }
            // A card with no ingredient ids makes no catalogue request at all.
            if (neededIds.Count == 0)
            {
                return;
            }

            // Can be null when the catalogue has never loaded; lookups below then rely on the
            // terminal menu alone.
            Dictionary<string, CatalogProduct> catalog = await GetProductCatalogAsync(neededIds, requestId);
            int missingNames = 0;
            int missingUnits = 0;
            foreach (RecipeChart chart in result.charts)
            {
                foreach (RecipeItem item in chart.items)
                {
                    CatalogProduct catalogProduct = null;
                    if (catalog != null && !string.IsNullOrWhiteSpace(item.productId))
                    {
                        catalog.TryGetValue(item.productId, out catalogProduct);
                    }
                    // Название берётся сначала из справочника iikoServer, единица — сначала из номенклатуры кассы.
                    Resto.Front.Api.Data.Assortment.IProduct frontProduct = TryGetFrontProduct(item.productId);
                    // Whitespace-only values count as missing. For example, catalogue name "  "
                    // with menu name "Flour" gives "Flour"; when both are missing the field
                    // becomes null.
                    item.productName = FirstNotEmpty(
                        catalogProduct != null ? catalogProduct.Name : null,
                        frontProduct != null ? frontProduct.Name : null);
                    // The unit order is reversed: the menu unit wins, and the catalogue's mainUnit
                    // is used only when the menu gives none. v2 catalogue entries never carry a
                    // unit.
                    item.measuringUnitName = FirstNotEmpty(
                        frontProduct != null ? frontProduct.MeasuringUnitName : null,
                        catalogProduct != null ? catalogProduct.Unit : null);
                    if (string.IsNullOrWhiteSpace(item.productName))
                    {
                        missingNames += 1;
                    }
                    if (string.IsNullOrWhiteSpace(item.measuringUnitName))
                    {
                        missingUnits += 1;
                    }
                }
            }
            // Missing values are reported as one count per card, not per line, and the card is
            // still returned with those fields null.
            if (missingNames > 0)
            {
                KdsLog.Warn("iikoServer", GetLogPrefix(requestId)
                    + " Не найдены названия для " + missingNames + " строк тех. карты.");
            }
            if (missingUnits > 0)
            {
                KdsLog.Warn("iikoServer", GetLogPrefix(requestId)
                    + " Не найдены единицы измерения для " + missingUnits + " строк тех. карты.");
            }
        }

        // Касса хранит номенклатуру по Guid.
        private static Resto.Front.Api.Data.Assortment.IProduct TryGetFrontProduct(string productId)
        {
            Guid parsed;
            // Ids that are not Guids return null without calling the plugin API, so such lines can
            // only get values from the server catalogue.
            if (!Guid.TryParse(productId, out parsed))
            {
                return null;
            }
            try
            {
                // Any exception from the terminal API turns into null, so one unreadable product
                // cannot fail the whole card.
                return PluginContext.Operations.TryGetProductById(parsed);
            }
            // Причина пишется в лог отладки: это штатный фолбэк, не сбой.
            catch (Exception e)
            {
                KdsLog.Debug("iikoServer", "Продукт " + productId + " не прочитан из номенклатуры кассы: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, or null if there is none;
        /// the argument order is the priority order.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        }

        // Справочник перечитывается не чаще ProductCatalogRefreshInterval и только если в нём
        // нет нужных продуктов.
        private async Task<Dictionary<string, CatalogProduct>> GetProductCatalogAsync(ICollection<string> neededIds, string requestId)
        {
            // Checked without the lock first, then again after taking it, so callers that queued
            // behind a download reuse its result.
            if (IsProductCatalogFresh(neededIds))
            {
                return productCatalog;
            }

            await productCatalogLock.WaitAsync();
            try
            {
                if (IsProductCatalogFresh(neededIds))
                {
                    return productCatalog;
                }

                // A failed load is logged and swallowed. productCatalog keeps what it held before,
                // possibly null, and names fall back to the terminal menu.
                try
                {
                    productCatalog = await LoadProductCatalogAsync(requestId);
                }
                catch (IikoServerApiException e)
                {
                    KdsLog.Warn("iikoServer", GetLogPrefix(requestId)
                        + " Справочник продуктов недоступен (" + e.Code + ": " + e.Message + "). Тех. карта будет показана с названиями из номенклатуры кассы.");
                }
                // The timestamp is set even after a failure, so a failing catalogue is not retried
                // for ProductCatalogRefreshInterval. Exceptions other than IikoServerApiException
                // skip this line and propagate.
                productCatalogLoadedAtUtc = DateTime.UtcNow;
                return productCatalog;
            }
            finally
            {
                productCatalogLock.Release();
            }
        }

        /// <summary>
        /// Inside the refresh interval the catalogue counts as fresh whatever it holds. After that,
        /// a reload happens only when some needed id is absent. For example, ids {A, B} with a
        /// catalogue holding both keep the old data however old it is, while {A, C} triggers a
        /// reload.
        /// </summary>
        private bool IsProductCatalogFresh(ICollection<string> neededIds)
        {
            if (DateTime.UtcNow - productCatalogLoadedAtUtc < ProductCatalogRefreshInterval)
            {
                return true;
            }
            // Read once into a local, so a concurrent reassignment of productCatalog cannot switch
            // instances between the null check and the lookups.
            Dictionary<string, CatalogProduct> cached = productCatalog;
            return cached != null && neededIds.All(cached.ContainsKey);
        }

        // Сначала XML-справочник /resto/api/products, при его ошибке (кроме недоступности
        // сервера) — /resto/api/v2/entities/products/list.
        private async Task<Dictionary<string, CatalogProduct>> LoadProductCatalogAsync(string requestId)
        {
            string logPrefix = GetLogPrefix(requestId);
            try
            {
                // Passes xml=true so ThrowIfFailed spots an HTML page by Content-Type instead of
                // by a leading '<', which every XML body has.
                Dictionary<string, CatalogProduct> catalog = ParseProductsV1(await GetBodyAsync(
                    ProductsV1Path, requestId, true, new Tuple<string, string>[0]));
                KdsLog.Info("iikoServer", string.Format(
                    "{0} Загружен справочник продуктов ({1}): {2}.", logPrefix, ProductsV1Path, catalog.Count));
                return catalog;
            }
            // Недоступный сервер не ответит и на второй запрос — его не шлём.
            catch (IikoServerApiException e) when (e.Code != "server_unreachable")
            {
                // Any other API error from v1, including invalid XML reported by ParseProductsV1,
                // falls through to the v2 JSON list.
                KdsLog.Warn("iikoServer", logPrefix + " " + ProductsV1Path + " не подошёл (" + e.Code + "), пробуем " + ProductsV2Path + ".");
            }
            // Only the key is sent as a parameter. An empty body becomes a JSON null token, fails
            // the JArray cast and is reported as an unexpected structure.
            JArray list = await GetJsonAsync(ProductsV2Path, requestId) as JArray;
            if (list == null)
            {
                throw new IikoServerApiException(
                    "server_error",
                    "Сервер iiko вернул список продуктов в неожиданном виде. Сообщите в техподдержку.",
                    "iikoServer product list returned an unexpected JSON structure.");
            }
            // Entries without an id or a non-blank name are skipped, and a repeated id keeps the
            // last entry. v2 entries carry no unit.
            Dictionary<string, CatalogProduct> result = new Dictionary<string, CatalogProduct>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken product in list)
            {
                string id = ReadString(product, "id");
                string name = ReadString(product, "name");
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                {
                    result[id] = new CatalogProduct { Name = name };
                }
            }
            KdsLog.Info("iikoServer", string.Format(
                "{0} Загружен справочник продуктов ({1}): {2}.", logPrefix, ProductsV2Path, result.Count));
            return result;
        }

        // /resto/api/products отвечает XML со строками productDto.
        private static Dictionary<string, CatalogProduct> ParseProductsV1(string xml)
        {
            XDocument document;
            try
            {
                // Parse errors are rethrown as server_error, so LoadProductCatalogAsync treats
                // them like any other v1 failure and tries v2.
                document = XDocument.Parse(xml);
            }
            catch (Exception e)
            {
                throw new IikoServerApiException(
                    "server_error",
                    "Сервер iiko вернул непонятный ответ. Сообщите в техподдержку.",
                    "iikoServer /resto/api/products returned invalid XML: " + e.Message);
            }
            Dictionary<string, CatalogProduct> result = new Dictionary<string, CatalogProduct>(StringComparer.OrdinalIgnoreCase);
            // Matches productDto by local name at any depth, so a namespace or an extra wrapping
            // element does not hide products.
            foreach (XElement product in document.Descendants().Where(x => x.Name.LocalName == "productDto"))
            {
                string id = ChildValue(product, "id");
                string name = ChildValue(product, "name");
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                {
                    // mainUnit is stored as the server sends it. When it is missing or blank,
                    // ChildValue gives null and only the menu unit can fill the field.
                    result[id] = new CatalogProduct { Name = name, Unit = ChildValue(product, "mainUnit") };
                }
            }
            return result;
        }

        private static string ChildValue(XElement element, string name)
        {
            // Takes the first direct child with that local name. A missing child, or one whose
            // trimmed text is empty, gives null.
            string value = element.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value?.Trim();
            return !string.IsNullOrEmpty(value) ? value : null;
        }

        /// <summary>
        /// Shared by all JSON endpoints. Status and sign-in handling happen in GetBodyAsync, and
        /// this layer only adds JSON parsing.
        /// </summary>
        private async Task<JToken> GetJsonAsync(string path, string requestId, params Tuple<string, string>[] query)
        {
            string body = await GetBodyAsync(path, requestId, false, query);
            try
            {
                // A blank body becomes a JSON null token instead of a parse error.
                return string.IsNullOrWhiteSpace(body) ? JValue.CreateNull() : JToken.Parse(body);
            }
            catch (Exception e)
            {
                KdsLog.Error("iikoServer", GetLogPrefix(requestId) + " GET " + path + ": ответ не JSON (" + e.GetType().Name + "): " + e.Message);
                throw new IikoServerApiException(
                    "server_error",
                    "Сервер iiko вернул непонятный ответ. Сообщите в техподдержку.",
                    "iikoServer GET " + path + " returned invalid JSON: " + e.Message);
            }
        }

        /// <summary>
        /// Runs one request with at most two tokens: the cached or new one first, then, after a
        /// rejection, a fresh sign-in and one retry. Other exceptions pass through unchanged on
        /// either attempt.
        /// </summary>
        private async Task<string> GetBodyAsync(string path, string requestId, bool xml, Tuple<string, string>[] query)
        {
            string token = await GetTokenAsync(requestId);
            try
            {
                return await GetBodyWithTokenAsync(path, token, requestId, xml, query);
            }
            catch (IikoServerUnauthorizedException)
            {
                // Токен перестал приниматься между кэшированием и запросом (сервер перезапускался,
                // сессия протухла): сбрасываем и входим заново один раз. Если и этот вход
                // отклонён — отказ сервера в доступе, а не холодный старт или обрыв связи.
                KdsLog.Warn("iikoServer", GetLogPrefix(requestId) + " iikoServer не принял токен (истёк или сервер перезапускался). Вход заново.");
                ClearToken();
            }
            // authToken is null now, so this signs in again, unless another caller already has, in
            // which case its new token is reused.
            token = await GetTokenAsync(requestId);
            try
            {
                return await GetBodyWithTokenAsync(path, token, requestId, xml, query);
            }
            catch (IikoServerUnauthorizedException)
            {
                // Cleared again so the next call starts with a new login instead of reusing the
                // rejected token.
                ClearToken();
                throw new IikoServerApiException(
                    "server_error",
                    "Сервер iiko не принимает вход пользователя «" + GetLogin() + "». Сообщите в техподдержку.",
                    "iikoServer rejected a fresh token on " + path + ".");
            }
        }

        private async Task<string> GetBodyWithTokenAsync(string path, string token, string requestId, bool xml, Tuple<string, string>[] query)
        {
            // key comes first and the caller's parameters follow. BuildUrl drops parameters with
            // blank values, such as departmentId = null.
            string url = BuildUrl(path, new[] { Tuple.Create("key", token) }.Concat(query).ToArray());

            string logPrefix = GetLogPrefix(requestId);
            // Logs only the caller's parameters through FormatQueryForLog, so the session key is
            // not written to the log.
            KdsLog.Info("iikoServer", logPrefix + " GET " + path + FormatQueryForLog(query) + ".");
            // SendAsync throws server_unreachable only for transport failures. Every HTTP status,
            // errors included, comes back as an HttpResult to be sorted here and in ThrowIfFailed.
            HttpResult result = await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), path, requestId);
            // Unauthorized — сессия истекла по таймауту или iiko перезапускался и забыл её.
            // BadRequest с «Wrong key value» — тот же случай, только iiko не поставил нужный код.
            if (result.Status == HttpStatusCode.Unauthorized ||
                (result.Status == HttpStatusCode.BadRequest &&
                 result.Body.IndexOf("Wrong key value", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                KdsLog.Warn("iikoServer", string.Format(
                    "{0} GET {1}: {2} за {3} мс. {4}", logPrefix, path, (int)result.Status, result.ElapsedMs, FormatBodyForLog(result.Body)));
                throw new IikoServerUnauthorizedException();
            }
            // Forbidden — сессия есть, но у пользователя нет прав на техкарты.
            if (result.Status == HttpStatusCode.Forbidden)
            {
                KdsLog.Error("iikoServer", string.Format(
                    "{0} GET {1}: 403 за {2} мс — у пользователя нет прав. {3}", logPrefix, path, result.ElapsedMs, FormatBodyForLog(result.Body)));
                throw new IikoServerApiException(
                    "access_denied",
                    "У пользователя «" + GetLogin() + "» на сервере iiko нет прав на техкарты. Сообщите в техподдержку.",
                    "iikoServer GET " + path + " returned 403: " + TrimBody(result.Body));
            }
            // Token rejections and 403 are handled above with their own outcomes; the generic
            // checks would report them as plain server errors.
            ThrowIfFailed(result, "GET " + path, requestId, xml);
            KdsLog.Info("iikoServer", string.Format(
                "{0} GET {1}: {2} за {3} мс, {4} байт.", logPrefix, path, (int)result.Status, result.ElapsedMs, Encoding.UTF8.GetByteCount(result.Body)));
            return result.Body;
        }

        /// <summary>
        /// Returns the cached session token, or signs in once under authLock to get one. Login and
        /// password come from settings with built-in defaults.
        /// </summary>
        private async Task<string> GetTokenAsync(string requestId)
        {
            if (!string.IsNullOrEmpty(authToken))
            {
                return authToken;
            }

            await authLock.WaitAsync();
            try
            {
                if (!string.IsNullOrEmpty(authToken))
                {
                    return authToken;
                }

                string login = GetLogin();
                string url = BuildUrl(AuthPath);
                string logPrefix = GetLogPrefix(requestId);
                KdsLog.Info("iikoServer", logPrefix + " Вход в iikoServer " + url + " пользователем «" + login + "».");
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
                // The form carries the login and the SHA-1 hex digest of the password, not the
                // password text itself.
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("login", login),
                    new KeyValuePair<string, string>("pass", Sha1Hex(GetPassword()))
                });
                HttpResult result = await SendAsync(request, AuthPath, requestId);
                // 401 and 403 on sign-in get their own codes, auth_rejected and access_denied,
                // each with its own message, instead of the generic server_error from
                // ThrowIfFailed.
                if (result.Status == HttpStatusCode.Unauthorized)
                {
                    KdsLog.Error("iikoServer", string.Format(
                        "{0} iikoServer не пустил «{1}» (401 за {2} мс): {3}. ",
                        logPrefix, login, result.ElapsedMs, FormatBodyForLog(result.Body))
                        + "Нужен пользователь kds с паролем kds в iikoOffice, см. docs/Recipes API setup.md.");
                    throw new IikoServerApiException(
                        "auth_rejected",
                        "Техкарты не настроены: сервер iiko не пустил пользователя «" + login + "». Сообщите в техподдержку — его нужно создать в iikoOffice.",
                        "iikoServer auth returned 401: " + TrimBody(result.Body));
                }
                // 403 на входе — обычно нехватка лицензии или занятые подключения API:
                // пароль тут не поможет.
                if (result.Status == HttpStatusCode.Forbidden)
                {
                    KdsLog.Error("iikoServer", string.Format(
                        "{0} iikoServer отказал во входе «{1}» (403 за {2} мс): {3}. ",
                        logPrefix, login, result.ElapsedMs, FormatBodyForLog(result.Body))
                        + "Обычно это нехватка лицензии или занятые подключения API.");
                    throw new IikoServerApiException(
                        "access_denied",
                        "Сервер iiko не пустил пользователя «" + login + "»: нет лицензии или свободного подключения API. Сообщите в техподдержку.",
                        "iikoServer auth returned 403: " + TrimBody(result.Body));
                }
                // Redirects, 409, other non-2xx answers and HTML pages on sign-in are sorted by
                // the same rules as data requests.
                ThrowIfFailed(result, "вход", requestId, false);
                // The token may arrive bare or as a JSON string; for example, a quoted value with
                // a trailing newline reduces to the bare value.
                string token = result.Body.Trim().Trim('"');
                if (string.IsNullOrEmpty(token))
                {
                    KdsLog.Error("iikoServer", string.Format("{0} iikoServer вернул пустой токен за {1} мс.", logPrefix, result.ElapsedMs));
                    throw new IikoServerApiException(
                        "server_error",
                        "Сервер iiko вернул пустой ответ на вход. Сообщите в техподдержку.",
                        "iikoServer auth returned an empty token.");
                }
                // Set only after every check passes, so a failed sign-in leaves authToken empty
                // and the next call tries again.
                authToken = token;
                KdsLog.Info("iikoServer", string.Format("{0} Вход выполнен за {1} мс.", logPrefix, result.ElapsedMs));
                return authToken;
            }
            finally
            {
                authLock.Release();
            }
        }

        /// <summary>
        /// Sends one request, always disposing both the request and the response, and times the
        /// round trip. Only HttpRequestException, TaskCanceledException and WebException become
        /// server_unreachable; other exceptions propagate unchanged.
        /// </summary>
        private async Task<HttpResult> SendAsync(HttpRequestMessage request, string path, string requestId)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                using (request)
                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    // The body is read before the stopwatch stops, so ElapsedMs includes download
                    // time.
                    string body = await response.Content.ReadAsStringAsync();
                    stopwatch.Stop();
                    // The response is copied into plain values so it can be disposed before the
                    // result is checked. Location is kept because redirects are not followed, and
                    // ThrowIfFailed logs it.
                    return new HttpResult
                    {
                        Status = response.StatusCode,
                        ReasonPhrase = response.ReasonPhrase,
                        Body = body ?? "",
                        ContentType = response.Content.Headers.ContentType?.MediaType,
                        Location = response.Headers.Location?.ToString(),
                        ElapsedMs = stopwatch.ElapsedMilliseconds
                    };
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is WebException)
            {
                stopwatch.Stop();
                // GetServerHost catches its own errors, so even a missing address still gives a
                // readable message here.
                string host = GetServerHost();
                // A TaskCanceledException here is how HttpClient reports an expired Timeout. It is
                // described by the configured seconds instead of its own message.
                string reason = e is TaskCanceledException
                    ? string.Format("нет ответа за {0:0} с", httpClient.Timeout.TotalSeconds)
                    : FlattenMessage(e);
                KdsLog.Error("iikoServer", string.Format(
                    "{0} {1}: нет связи с {2} за {3} мс — {4}", GetLogPrefix(requestId), path, host, stopwatch.ElapsedMilliseconds, reason));
                throw new IikoServerApiException(
                    "server_unreachable",
                    "Нет связи с сервером iiko (" + host + "). Проверьте интернет на кассе и попробуйте ещё раз.",
                    "iikoServer " + path + " is unreachable: " + reason);
            }
        }

        /// <summary>
        /// Throws when a finished response is not a usable API answer, and returns normally
        /// otherwise. Checks run in a fixed order: redirect, 409, any other non-2xx, then a 2xx
        /// answer that is a web page.
        /// </summary>
        private void ThrowIfFailed(HttpResult result, string operation, string requestId, bool xmlExpected)
        {
            string prefix = GetLogPrefix(requestId);
            int code = (int)result.Status;
            // With AllowAutoRedirect off, every 3xx status lands here, and Location is logged so
            // the configured address can be checked.
            if (code >= 300 && code < 400)
            {
                KdsLog.Error("iikoServer", string.Format(
                    "{0} {1}: {2} за {3} мс, перенаправление на {4}. Проверьте адрес сервера.",
                    prefix, operation, code, result.ElapsedMs, result.Location));
                throw new IikoServerApiException(
                    "server_error",
                    "Сервер iiko перенаправляет запросы на другой адрес. Сообщите в техподдержку.",
                    string.Format("iikoServer {0} returned {1} redirect to {2}", operation, code, result.Location));
            }
            // On 409, a body containing "not found" gives product_not_found. Anything else gives
            // server_rejected, and the cashier sees the body cut to 300 characters.
            if (result.Status == HttpStatusCode.Conflict)
            {
                bool notFound = result.Body.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0;
                KdsLog.Warn("iikoServer", string.Format(
                    "{0} {1}: 409 за {2} мс. {3}", prefix, operation, result.ElapsedMs, FormatBodyForLog(result.Body)));
                throw new IikoServerApiException(
                    notFound ? "product_not_found" : "server_rejected",
                    notFound
                        ? "Этого блюда нет на сервере iiko, к которому подключена касса. Сообщите в техподдержку."
                        : "Сервер iiko не выдал техкарту: " + TrimBody(result.Body.Trim()),
                    "iikoServer " + operation + " returned 409: " + TrimBody(result.Body));
            }
            // Anything outside 200–299 that is left after the earlier checks, including 1xx and
            // 5xx.
            if (code < 200 || code >= 300)
            {
                KdsLog.Error("iikoServer", string.Format(
                    "{0} {1}: {2} {3} за {4} мс. {5}", prefix, operation, code, result.ReasonPhrase, result.ElapsedMs, FormatBodyForLog(result.Body)));
                throw new IikoServerApiException(
                    "server_error",
                    string.Format("Сервер iiko ответил ошибкой {0}. Сообщите в техподдержку.", code),
                    string.Format("iikoServer {0} returned {1} {2}: {3}", operation, code, result.ReasonPhrase, TrimBody(result.Body)));
            }
            // For XML, the body always starts with '<', so only an HTML Content-Type counts. For
            // JSON, any body starting with '<' means something other than the API answered. A
            // missing Content-Type never counts as HTML.
            bool answeredWithPage = xmlExpected
                ? (result.ContentType ?? "").IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0
                : LooksLikeMarkup(result.Body);
            if (answeredWithPage)
            {
                KdsLog.Error("iikoServer", prefix + " " + operation + ": вместо ответа API пришла страница " + (result.ContentType ?? "HTML") + ". Проверьте адрес сервера.");
                throw new IikoServerApiException(
                    "server_error",
                    "По адресу " + GetServerHost() + " отвечает не сервер iiko. Сообщите в техподдержку.",
                    "iikoServer " + operation + " returned " + (result.ContentType ?? "markup") + " instead of API response.");
            }
        }

        private string GetLogin()
        {
            // Null settings at any level or a blank login fall back to a built-in default. A
            // configured login is trimmed.
            string login = config.data?.IikoServer?.Login;
            return !string.IsNullOrWhiteSpace(login) ? login.Trim() : Config.IikoServerSettings.DefaultLogin;
        }

        private string GetPassword()
        {
            // Unlike the login, the password is not trimmed, and only an empty value falls back,
            // so a password made of spaces is used as it is.
            string password = config.data?.IikoServer?.Password;
            return !string.IsNullOrEmpty(password) ? password : Config.IikoServerSettings.DefaultPassword;
        }

        /// <summary>
        /// The plugin setting wins and is normalized again on every call. Otherwise the first
        /// config.xml with a valid serverUrl is used and cached in cashServerUrl. A failed search
        /// is not cached, so each call searches again and throws server_url_not_found.
        /// </summary>
        private string GetServerUrl()
        {
            string configured = config.data?.IikoServer?.ServerUrl;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return NormalizeServerUrl(configured);
            }
            if (cashServerUrl != null)
            {
                return cashServerUrl;
            }
            List<string> candidates = new List<string>();
            // GetCashConfigCandidates yields one path at a time, so the search stops at the first
            // file with a usable address, and later files are never opened.
            foreach (string path in GetCashConfigCandidates())
            {
                candidates.Add(path);
                string fromCashConfig = TryReadServerUrl(path);
                if (fromCashConfig != null)
                {
                    cashServerUrl = NormalizeServerUrl(fromCashConfig);
                    KdsLog.Info("iikoServer", "Адрес iikoServer " + cashServerUrl + " взят из настроек кассы " + path + ".");
                    return cashServerUrl;
                }
            }
            KdsLog.Error("iikoServer", "Не найден адрес iikoServer: нет serverUrl в config.xml кассы. Проверены: " + string.Join("; ", candidates)
                + ". Адрес можно указать вручную в IikoServer.ServerUrl настроек плагина.");
            throw new IikoServerApiException(
                "server_url_not_found",
                "Не найден адрес сервера iiko в настройках кассы. Сообщите в техподдержку.",
                "serverUrl not found in cash config.xml: " + string.Join("; ", candidates));
        }

        // Адрес сервера для этой кассы берётся из её же настроек: config.xml ищется в папке
        // настроек плагина и до трёх уровней выше, затем в AppData\iiko\CashServer.
        private static IEnumerable<string> GetCashConfigCandidates()
        {
            // Drops duplicate paths, for example when the AppData location is also one of the
            // parent directories.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string integrationDir = null;
            try
            {
                // If the configs directory cannot be found, this is logged and only the AppData
                // location is tried.
                integrationDir = PluginContext.Integration.GetConfigsDirectoryPath();
            }
            catch (Exception e)
            {
                KdsLog.Warn("iikoServer", "Не удалось узнать папку настроек плагина: " + e.Message);
            }
            if (!string.IsNullOrWhiteSpace(integrationDir))
            {
                DirectoryInfo dir = new DirectoryInfo(Path.GetFullPath(integrationDir));
                // level runs from 0 to 3: the configs directory itself plus up to three parents.
                // The loop stops early at a drive root, where Parent is null.
                for (int level = 0; dir != null && level < 4; level += 1, dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, CashConfigFileName);
                    if (seen.Add(candidate))
                    {
                        yield return candidate;
                    }
                }
            }
            string appDataCandidate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer", CashConfigFileName);
            if (seen.Add(appDataCandidate))
            {
                yield return appDataCandidate;
            }
        }

        /// <summary>
        /// Returns the first serverUrl element anywhere in the file if it is an absolute http or
        /// https URI, and null otherwise. A missing file returns null silently; an unreadable or
        /// malformed file is logged and also gives null, so the search moves on.
        /// </summary>
        private static string TryReadServerUrl(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                string value = XDocument.Load(path).Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "serverUrl")?.Value?.Trim();
                // Returns the trimmed text, not uri.ToString(). GetServerUrl then strips trailing
                // slashes and resto suffixes with NormalizeServerUrl.
                return !string.IsNullOrEmpty(value)
                    && Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    ? value : null;
            }
            catch (Exception e)
            {
                KdsLog.Warn("iikoServer", "Не удалось прочитать " + path + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Used only in messages. Returns host and port from the resolved address, or a fixed text
        /// when resolving or parsing fails, including on server_url_not_found.
        /// </summary>
        private string GetServerHost()
        {
            try
            {
                return new Uri(GetServerUrl()).Authority;
            }
            catch
            {
                return "адрес неизвестен";
            }
        }

        /// <summary>
        /// A hit counts as a use and moves the key to the front. The caller gets the result of
        /// Clone, not the stored object.
        /// </summary>
        private RecipeResult TryGetCachedRecipe(string cacheKey)
        {
            lock (recipeCacheLock)
            {
                if (!recipeCache.TryGetValue(cacheKey, out CacheEntry entry))
                {
                    return null;
                }
                MoveCacheEntryToFront(cacheKey, entry);
                return entry.result.Clone();
            }
        }

        /// <summary>
        /// Stores the Clone of a result as the most recent entry and evicts from the least recent
        /// end to stay within the limit. A limit of zero or less turns the cache off: nothing is
        /// stored, so every lookup misses.
        /// </summary>
        private void SetCachedRecipe(string cacheKey, RecipeResult result)
        {
            int maxEntries = GetRecipeCacheMaxEntries();
            if (maxEntries <= 0)
            {
                return;
            }
            lock (recipeCacheLock)
            {
                if (!recipeCache.TryGetValue(cacheKey, out CacheEntry entry))
                {
                    // The cache is trimmed before adding, so the count never goes above
                    // maxEntries. For example, with a limit of 300 and 300 entries, the oldest key
                    // is removed, and the new one brings the count back to 300.
                    TrimRecipeCacheForInsert(maxEntries);

                    LinkedListNode<string> accessNode = recipeCacheAccessOrder.AddFirst(cacheKey);
                    recipeCache[cacheKey] = new CacheEntry
                    {
                        accessNode = accessNode,
                        result = result.Clone()
                    };
                    return;
                }

                // For an existing key, the value is replaced and the key moves to the front before
                // the limit is enforced; the count does not grow, so only entries above the limit go.
                entry.result = result.Clone();
                MoveCacheEntryToFront(cacheKey, entry);
                TrimRecipeCacheForInsert(maxEntries + 1);
            }
        }

        private int GetRecipeCacheMaxEntries()
        {
            // Null settings at any level give 300 entries.
            return config.data?.IikoServer?.RecipeCacheMaxEntries ?? 300;
        }

        /// <summary>
        /// Removes the key at Last, the least recently used, while the cache holds maxEntries or
        /// more. If the list is empty, the loop stops.
        /// </summary>
        private void TrimRecipeCacheForInsert(int maxEntries)
        {
            while (maxEntries > 0 && recipeCache.Count >= maxEntries)
            {
                LinkedListNode<string> node = recipeCacheAccessOrder.Last;
                if (node == null)
                {
                    return;
                }
                recipeCache.Remove(node.Value);
                recipeCacheAccessOrder.RemoveLast();
            }
        }

        /// <summary>
        /// Removing a LinkedList node by reference needs no search. The node added at the front is
        /// stored back in the entry so the next move finds it.
        /// </summary>
        private void MoveCacheEntryToFront(string cacheKey, CacheEntry entry)
        {
            if (entry.accessNode != null)
            {
                recipeCacheAccessOrder.Remove(entry.accessNode);
            }
            entry.accessNode = recipeCacheAccessOrder.AddFirst(cacheKey);
        }

        /// <summary>
        /// Joins mode, the trimmed lower-case product id and department, and the date without time
        /// with '|'. For example, assembled mode, product " AbC " and no department give
        /// "assembled|abc||" followed by the yyyy-MM-dd date. Null and blank departments share one
        /// key.
        /// </summary>
        private static string BuildCacheKey(string productId, string departmentId, DateTime date, bool prepared)
        {
            // departmentId входит в ключ: техкарты разных подразделений не делят одну запись кэша.
            return string.Join("|", new[] {
                prepared ? "prepared" : "assembled",
                productId.Trim().ToLowerInvariant(),
                (departmentId ?? "").Trim().ToLowerInvariant(),
                date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Builds a RecipeResult from a getPrepared or getAssembled body, reading preparedCharts or
        /// assemblyCharts to match. When the body object lacks that array, the result has no charts
        /// and knownRevision is null unless the body sends it.
        /// </summary>
        private static RecipeResult ParseRecipe(JToken raw, string productId, string departmentId, DateTime date, bool prepared)
        {
            RecipeResult result = new RecipeResult
            {
                productId = productId,
                departmentId = departmentId,
                date = date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                prepared = prepared,
                fromCache = false,
                knownRevision = ReadInt(raw, "knownRevision")
            };
            // The mode picks the property name, so a prepared request never reads assemblyCharts,
            // and the other way round.
            JArray charts = (raw?[prepared ? "preparedCharts" : "assemblyCharts"]) as JArray;
            if (charts == null)
            {
                return result;
            }
            // Charts keep the server's order. The mode chooses the parser, so every chart's type
            // matches the request mode.
            foreach (JToken chart in charts)
            {
                RecipeChart item = prepared ? ParsePreparedChart(chart) : ParseAssemblyChart(chart);
                result.charts.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Maps an assembly chart: output amount, write-off and size strategies, the text fields,
        /// and per-ingredient amounts (in, middle, out, plus three numbered in/out pairs).
        /// Ingredients carry only their productId here; EnrichProductNamesAsync adds names and
        /// units later.
        /// </summary>
        private static RecipeChart ParseAssemblyChart(JToken chartToken)
        {
            RecipeChart chart = new RecipeChart
            {
                type = "assembled",
                id = ReadString(chartToken, "id"),
                assembledProductId = ReadString(chartToken, "assembledProductId"),
                dateFrom = ReadString(chartToken, "dateFrom"),
                dateTo = ReadString(chartToken, "dateTo"),
                assembledAmount = ReadDecimal(chartToken, "assembledAmount"),
                productWriteoffStrategy = ReadString(chartToken, "productWriteoffStrategy"),
                productSizeAssemblyStrategy = ReadString(chartToken, "productSizeAssemblyStrategy"),
                technologyDescription = ReadString(chartToken, "technologyDescription"),
                description = ReadString(chartToken, "description"),
                appearance = ReadString(chartToken, "appearance"),
                organoleptic = ReadString(chartToken, "organoleptic"),
                outputComment = ReadString(chartToken, "outputComment")
            };
            JArray items = (chartToken?["items"]) as JArray;
            if (items != null)
            {
                foreach (JToken itemToken in items)
                {
                    // Size and store specifications are kept as raw JSON tokens without being
                    // read.
                    chart.items.Add(new RecipeItem
                    {
                        id = ReadString(itemToken, "id"),
                        productId = ReadString(itemToken, "productId"),
                        sortWeight = ReadDecimal(itemToken, "sortWeight"),
                        productSizeSpecification = itemToken?["productSizeSpecification"],
                        storeSpecification = itemToken?["storeSpecification"],
                        amountIn = ReadDecimal(itemToken, "amountIn"),
                        amountMiddle = ReadDecimal(itemToken, "amountMiddle"),
                        amountOut = ReadDecimal(itemToken, "amountOut"),
                        amountIn1 = ReadDecimal(itemToken, "amountIn1"),
                        amountOut1 = ReadDecimal(itemToken, "amountOut1"),
                        amountIn2 = ReadDecimal(itemToken, "amountIn2"),
                        amountOut2 = ReadDecimal(itemToken, "amountOut2"),
                        amountIn3 = ReadDecimal(itemToken, "amountIn3"),
                        amountOut3 = ReadDecimal(itemToken, "amountOut3"),
                        packageCount = ReadDecimal(itemToken, "packageCount"),
                        packageTypeId = ReadString(itemToken, "packageTypeId")
                    });
                }
            }
            return chart;
        }

        /// <summary>
        /// Prepared charts carry fewer fields: no amount or texts at chart level, and a single
        /// amount per ingredient instead of the in/out set.
        /// </summary>
        private static RecipeChart ParsePreparedChart(JToken chartToken)
        {
            RecipeChart chart = new RecipeChart
            {
                type = "prepared",
                id = ReadString(chartToken, "id"),
                assembledProductId = ReadString(chartToken, "assembledProductId"),
                dateFrom = ReadString(chartToken, "dateFrom"),
                dateTo = ReadString(chartToken, "dateTo"),
                productSizeAssemblyStrategy = ReadString(chartToken, "productSizeAssemblyStrategy")
            };
            JArray items = (chartToken?["items"]) as JArray;
            if (items != null)
            {
                foreach (JToken itemToken in items)
                {
                    chart.items.Add(new RecipeItem
                    {
                        id = ReadString(itemToken, "id"),
                        productId = ReadString(itemToken, "productId"),
                        sortWeight = ReadDecimal(itemToken, "sortWeight"),
                        productSizeSpecification = itemToken?["productSizeSpecification"],
                        storeSpecification = itemToken?["storeSpecification"],
                        amount = ReadDecimal(itemToken, "amount")
                    });
                }
            }
            return chart;
        }

        /// <summary>
        /// A missing property or an explicit JSON null gives null. Otherwise Value&lt;string&gt;
        /// converts the token, so a number comes back as its text.
        /// </summary>
        private static string ReadString(JToken token, string property)
        {
            JToken value = token?[property];
            return value == null || value.Type == JTokenType.Null ? null : value.Value<string>();
        }

        /// <summary>
        /// The same null handling gives null rather than 0, so a value the server did not send
        /// stays distinct from zero. Other values go through Value&lt;decimal&gt;.
        /// </summary>
        private static decimal? ReadDecimal(JToken token, string property)
        {
            JToken value = token?[property];
            return value == null || value.Type == JTokenType.Null ? null : (decimal?)value.Value<decimal>();
        }

        private static int? ReadInt(JToken token, string property)
        {
            JToken value = token?[property];
            return value == null || value.Type == JTokenType.Null ? null : (int?)value.Value<int>();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-1 and writes them as lower-case hex, two digits per
        /// byte, so 20 bytes give 40 characters.
        /// </summary>
        private static string Sha1Hex(string value)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                foreach (byte item in bytes)
                {
                    builder.Append(item.ToString("x2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Base address plus path, then the non-blank parameters, URL-encoded. The first kept
        /// parameter gets '?' and the rest '&amp;', so a skipped one never leaves a stray
        /// separator. For example, key=T, departmentId=null, date=D gives path?key=T&amp;date=D.
        /// </summary>
        private string BuildUrl(string path, params Tuple<string, string>[] query)
        {
            // GetServerUrl can throw server_url_not_found here, before any request is sent.
            StringBuilder builder = new StringBuilder(GetServerUrl());
            builder.Append(path);
            bool first = true;
            foreach (Tuple<string, string> item in query)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Item2))
                {
                    continue;
                }
                builder.Append(first ? '?' : '&');
                first = false;
                builder.Append(Uri.EscapeDataString(item.Item1));
                builder.Append('=');
                builder.Append(Uri.EscapeDataString(item.Item2));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Trims spaces and trailing slashes, then removes one trailing /resto/api or /resto
        /// (case-insensitive) so the constant paths can be appended. For example, a value ending in
        /// /resto/api/ ends up with neither, while a bare host is returned unchanged.
        /// </summary>
        private static string NormalizeServerUrl(string serverUrl)
        {
            string value = serverUrl.Trim().TrimEnd('/');
            if (value.EndsWith("/resto/api", StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring(0, value.Length - "/resto/api".Length);
            }
            if (value.EndsWith("/resto", StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring(0, value.Length - "/resto".Length);
            }
            return value;
        }

        private void ClearToken()
        {
            authToken = null;
        }

        /// <summary>
        /// Logs the session out so the server frees the API connection, then disposes the client
        /// and the locks. The token is detached first so no later call reuses it. Logout runs
        /// synchronously, and any failure, including an address that cannot be resolved, is only
        /// logged.
        /// </summary>
        public void Dispose()
        {
            string token = authToken;
            authToken = null;
            try
            {
                if (!string.IsNullOrEmpty(token))
                {
                    string url = BuildUrl(LogoutPath, Tuple.Create("key", token));
                    httpClient.GetAsync(url).GetAwaiter().GetResult();
                    KdsLog.Info("iikoServer", "Выход из iikoServer выполнен, подключение API освобождено.");
                }
            }
            catch (Exception e)
            {
                KdsLog.Warn("iikoServer", "Не удалось выйти из iikoServer: " + e.Message);
            }
            finally
            {
                httpClient.Dispose();
                authLock.Dispose();
                productCatalogLock.Dispose();
                chartProductsLock.Dispose();
            }
        }

        /// <summary>
        /// A blank body gives an empty string. Longer bodies are cut to their first 300 characters
        /// for exception texts.
        /// </summary>
        private static string TrimBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return "";
            }
            return body.Length <= 300 ? body : body.Substring(0, 300);
        }

        /// <summary>
        /// For example, requestId "r1" gives [iikoServer:r1], and a blank requestId gives
        /// [iikoServer].
        /// </summary>
        private static string GetLogPrefix(string requestId)
        {
            return !string.IsNullOrWhiteSpace(requestId) ? "[iikoServer:" + requestId + "]" : "[iikoServer]";
        }

        private static string FormatDepartmentId(string departmentId)
        {
            return !string.IsNullOrWhiteSpace(departmentId) ? departmentId : "<any>";
        }

        /// <summary>
        /// Uses the same blank-value filter as BuildUrl, so the log lists exactly the caller
        /// parameters that were sent. With no parameters it returns an empty string.
        /// </summary>
        private static string FormatQueryForLog(params Tuple<string, string>[] query)
        {
            string[] pairs = (query ?? new Tuple<string, string>[0])
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Item2))
                .Select(x => x.Item1 + "=" + x.Item2)
                .ToArray();
            return pairs.Length > 0 ? ": " + string.Join(", ", pairs) : "";
        }

        /// <summary>
        /// Line breaks become spaces so a log entry stays on one line; the text is then cut to 200
        /// characters.
        /// </summary>
        private static string FormatBodyForLog(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return "Ответ пустой.";
            }
            string value = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return "Ответ: " + (value.Length <= 200 ? value : value.Substring(0, 200));
        }

        /// <summary>
        /// Walks the InnerException chain and joins the distinct non-blank messages with an arrow,
        /// from outer to inner. For example, a request exception wrapping a socket error gives two
        /// messages, and a repeated message appears once.
        /// </summary>
        private static string FlattenMessage(Exception ex)
        {
            List<string> parts = new List<string>();
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(current.Message) && !parts.Contains(current.Message))
                {
                    parts.Add(current.Message);
                }
            }
            return string.Join(" → ", parts);
        }

        /// <summary>
        /// True when the body, after leading whitespace, starts with '&lt;'. Empty and
        /// whitespace-only bodies never count as markup.
        /// </summary>
        private static bool LooksLikeMarkup(string body)
        {
            return !string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith("<", StringComparison.Ordinal);
        }

        /// <summary>
        /// Plain copy of a finished response, taken in SendAsync so the response can be disposed
        /// before ThrowIfFailed and the callers check it.
        /// </summary>
        private sealed class HttpResult
        {
            public HttpStatusCode Status { get; set; }
            public string ReasonPhrase { get; set; }
            public string Body { get; set; }
            public string ContentType { get; set; }
            public string Location { get; set; }
            public long ElapsedMs { get; set; }
        }

        // Минимум полей справочника iikoServer, нужных для названия продукта в техкарте.
        private sealed class CatalogProduct
        {
            public string Name { get; set; }
            // Для entities/products/list — упрощённый элемент без единицы; единица подставится
            // из номенклатуры кассы в EnrichProductNamesAsync.
            public string Unit { get; set; }
        }

        /// <summary>
        /// Value stored in recipeCache. MoveCacheEntryToFront keeps accessNode pointing at the
        /// key's current node in recipeCacheAccessOrder.
        /// </summary>
        private sealed class CacheEntry
        {
            public RecipeResult result { get; set; }
            public LinkedListNode<string> accessNode { get; set; }
        }
    }
}
