/*
 * Serves the kitchen screen API on SOCKET_PORT. Start runs a background loop like the one of
 * KitchenStaticFileServer: it opens an HttpListener, passes each request to HandleRequest on its
 * own task, reports listen failures through one ListenerFailureReporter and retries every 5 seconds
 * until Dispose. Kitchen order changes and user session updates move a revision, so a polling
 * screen learns from /update whether to read /orders again. Orders leave out the items of sections
 * whose kitchen screen is off. Recipe cards come from iikoServer through IikoServerApiClient.
 * Polling requests are counted by RequestStats; every other request gets one log line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KitchenDisplaySystem.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Security;

namespace KitchenDisplaySystem
{
    /// <summary>
    /// HTTP-сервер кухонных экранов: заказы, смена статусов, сотрудники на смене и техкарты.
    /// </summary>
    internal sealed class KitchenHttpServer : IDisposable
    {
        private const string Area = "Экраны";

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly TranslationService l10n;
        private readonly IikoServerApiClient iikoServer;
        private readonly RequestStats stats = new RequestStats(key => "Экран " + key);
        /// <summary>
        /// Users whose personal session is open, by id. Filled from UserSessionChanged only.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IUser> usersOnShift = new ConcurrentDictionary<Guid, IUser>();
        private long revision;
        private long lastRequestId;
        private HttpListener listener;

        /// <summary>
        /// An expected refusal: answered with its status and a readable JSON body, not logged as an
        /// error.
        /// </summary>
        private sealed class HttpError : Exception
        {
            public HttpError(int status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }

            public int Status { get; }
            public string Code { get; }
        }

        /// <summary>Body of POST /orders.</summary>
        private sealed class StatusChange
        {
            public Guid orderId { get; set; }
            public List<Guid> itemIds { get; set; }
            public string status { get; set; }
        }

        public KitchenHttpServer(TranslationService l10n, Config config)
        {
            this.l10n = l10n;
            iikoServer = new IikoServerApiClient(config);
        }

        public void NotifyOrderChanged()
        {
            // Each call moves the revision by one, so any revision a screen has stored stops
            // matching and its next /update reports changes.
            Interlocked.Increment(ref revision);
        }

        /// <summary>
        /// The list may hold users whose session closed; they are removed from usersOnShift. The
        /// revision moves once per call, even for an empty list, because the user list is part of
        /// the /orders answer.
        /// </summary>
        public void UpdateUserSessions(IReadOnlyList<IUser> users)
        {
            foreach (var user in users)
            {
                if (user.IsSessionOpen)
                    usersOnShift[user.Id] = user;
                else
                    usersOnShift.TryRemove(user.Id, out _);
            }
            Interlocked.Increment(ref revision);
        }

        public Task Start()
        => Task.Run(async () =>
        {
            // The port is read once, so every retry after a failure listens on the same port.
            var port = Settings.Default.SOCKET_PORT;
            var failure = new ListenerFailureReporter(Area, port, l10n);
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // A new HttpListener is built on each attempt because the finally block closes
                    // the previous one.
                    listener = new HttpListener();
                    listener.Prefixes.Add($"http://*:{port}/");
                    listener.Start();
                    // This tells the reporter the listener is up again. A later failure is then
                    // reported afresh through Failed.
                    failure.Started();
                    KdsLog.Info(Area, $"API кухонных экранов слушает порт {port}.");

                    while (!cancellationTokenSource.IsCancellationRequested)
                    {
                        // GetContextAsync takes no token. Dispose ends this wait by closing the
                        // listener, which makes the await throw into the first catch below.
                        var context = await listener.GetContextAsync();
                        // The request is not awaited, so one slow request, such as a recipe
                        // lookup, does not hold up accepting the next. HandleRequest catches its
                        // own errors, and Respond catches the rest.
                        _ = Task.Run(() => HandleRequest(context));
                    }
                }
                catch (Exception ex) when (cancellationTokenSource.IsCancellationRequested
                                           && (ex is HttpListenerException || ex is ObjectDisposedException))
                {
                    // This is reached only when the listener failed because Dispose cancelled
                    // first. A shutdown is logged as a stop, not as a failure.
                    KdsLog.Info(Area, "API кухонных экранов остановлен.");
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a port already taken, is reported here and
                    // retried after five seconds.
                    failure.Failed(ex);
                    // ContinueWith swallows the cancellation that Dispose causes during the delay.
                    // The while condition then ends the loop instead of an exception leaving the
                    // task.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationTokenSource.Token)
                                .ContinueWith(_ => { });
                }
                finally
                {
                    // The finally block runs on every path, including the return above. Errors
                    // while closing an already failed listener are ignored.
                    try { listener?.Close(); } catch { }
                    listener = null;
                }
            }
        });

        private async Task HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var method = request.HttpMethod;
            var path = request.Url.AbsolutePath;
            // Read before the answer is sent: a closed connection no longer knows the client.
            var client = request.RemoteEndPoint?.Address.ToString();
            var stopwatch = Stopwatch.StartNew();
            var status = 200;
            var hadUpdates = false;
            string error = null;
            object body = null;
            try
            {
                // Any OPTIONS request, whatever its path, is a CORS preflight and is answered with
                // no body. Other requests are matched on method and path together, for example
                // "GET /orders". The query string is not part of the key, and the match is
                // case-sensitive.
                switch (method == "OPTIONS" ? "OPTIONS" : method + " " + path)
                {
                    case "OPTIONS":
                        break;
                    case "GET /ping":
                        body = new { ok = true };
                        break;
                    case "GET /update":
                        var current = Interlocked.Read(ref revision);
                        // The revisions are compared as strings. If the current revision is 4,
                        // then revision=4 gives false, while revision=04 or a missing parameter
                        // gives true. A screen that never sent a revision therefore always reads
                        // /orders.
                        hadUpdates = request.QueryString["revision"] != current.ToString(CultureInfo.InvariantCulture);
                        body = new { revision = current, hasUpdates = hadUpdates };
                        break;
                    case "GET /orders":
                        body = GetOrders();
                        break;
                    case "POST /orders":
                        // The body is always decoded as UTF-8. An empty body or the literal null
                        // deserializes to null, and ChangeStatus then refuses it with 400.
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                            body = ChangeStatus(JsonConvert.DeserializeObject<StatusChange>(reader.ReadToEnd()));
                        break;
                    case "GET /recipe":
                        // ParseDate runs before the call, so a malformed date is refused with 400
                        // without contacting iikoServer. Only the exact text "true" counts as
                        // prepared.
                        body = await iikoServer.GetRecipeAsync(request.QueryString["productId"], request.QueryString["departmentId"],
                            ParseDate(request.QueryString["date"]), request.QueryString["prepared"] == "true", NextRequestId());
                        break;
                    case "GET /recipes":
                        // The resolved date is sent back in the answer. A screen that sent no date
                        // learns which day "today" was.
                        var date = ParseDate(request.QueryString["date"]);
                        body = new
                        {
                            date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            productIds = await iikoServer.GetProductIdsWithChartsAsync(date, NextRequestId())
                        };
                        break;
                    default:
                        throw new HttpError(404, "not_found", "Нет такого адреса: " + method + " " + path);
                }
            }
            catch (HttpError ex)
            {
                (status, error, body) = (ex.Status, ex.Message, new { code = ex.Code, message = ex.Message });
            }
            catch (IikoServerApiException ex)
            {
                (status, error, body) = (502, ex.Code, new { code = ex.Code, message = ex.UserMessage });
            }
            // A recipe asked for without productId, or a body that is not the JSON asked for.
            catch (Exception ex) when (ex is ArgumentException || ex is JsonException)
            {
                (status, error, body) = (400, ex.Message, new { code = "bad_request", message = ex.Message });
            }
            catch (Exception ex)
            {
                // Only unexpected failures are logged as errors with their exception. Refusals,
                // upstream errors and bad requests are logged in the request line alone.
                KdsLog.Error(Area, $"Сбой обработки запроса {method} {path}", ex);
                (status, error, body) = (500, ex.Message, new { code = "server_error", message = ex.Message });
            }

            // Every path answers exactly once, errors included. Respond does not throw, so the
            // logging below always runs.
            await Respond(context.Response, status, body);
            stopwatch.Stop();
            // hadUpdates stays false for every request except GET /update.
            if (RequestStats.IsPolling(method, path))
                stats.Record(client, method, path, status, stopwatch.ElapsedMilliseconds, hadUpdates, error);
            else
                KdsLog.Info(Area, $"Экран {client}: {method} {request.Url.PathAndQuery} — {status} за {stopwatch.ElapsedMilliseconds} мс"
                                  + (error == null ? "." : $" ({error})."));
        }

        /// <summary>
        /// The kitchen orders without deleted items and without the items of hidden sections; an
        /// order left with no items is not sent.
        /// </summary>
        private object GetOrders()
        {
            // Items whose section is hidden are dropped below. An item with no kitchen has no
            // section to hide it, so it is always kept.
            var hidden = KitchenScreenSections.Hidden(
                PluginContext.Operations.GetHostTerminalRestaurantSections().Select(s => (s.Id, s.Name)));
            // All kitchen orders are read and projected again on each call.
            var orders = PluginContext.Operations.GetKitchenOrders()
                .Select(order => new
                {
                    id = order.Id,
                    number = order.Number,
                    table = order.Table == null ? null : new { number = order.Table.Number, name = order.Table.Name },
                    waiter = order.Waiter?.Name,
                    items = order.Items.OfType<IKitchenOrderProductItem>()
                        .Where(item => !item.Deleted && (item.Kitchen == null || !hidden.Contains(item.Kitchen.Id)))
                        .Select(item => new
                        {
                            id = item.Id,
                            productId = item.Product?.Id,
                            productName = item.Product?.Name,
                            amount = item.Amount,
                            status = item.ProcessingStatus.ToString(),
                            kitchenId = item.Kitchen?.Id,
                            kitchenName = item.Kitchen?.Name,
                            comment = item.Comment == null || item.Comment.Deleted ? null : item.Comment.Comment,
                            printTime = item.PrintTime,
                            modifiers = item.Modifiers.Select(modifier => new
                            {
                                id = modifier.Id,
                                productId = modifier.Product?.Id,
                                productName = modifier.Product?.Name,
                                amount = modifier.Amount,
                                isSeparate = modifier.IsSeparate,
                                status = modifier.ProcessingStatus.ToString()
                            }).ToList()
                        }).ToList()
                })
                .Where(order => order.items.Count > 0)
                .ToList();
            // The revision is returned with the orders so that the screen can pass it back to
            // /update.
            return new
            {
                revision = Interlocked.Read(ref revision),
                orders,
                users = usersOnShift.Values.Select(user => new { id = user.Id, name = user.Name }).ToList()
            };
        }

        /// <summary>
        /// Sets the status of the given items and separate modifiers of one order. False from the
        /// cash register means the order changed meanwhile: it is read again and tried once more.
        /// </summary>
        private object ChangeStatus(StatusChange change)
        {
            // A null body or an empty itemIds list is refused here. A missing orderId stays
            // Guid.Empty and falls through to the order_not_found check.
            if (change?.itemIds == null || change.itemIds.Count == 0)
                throw new HttpError(400, "bad_request", "Нужны orderId, itemIds и status.");
            // Checking the exact, case-sensitive enum names first matters because Enum.Parse would
            // also accept a numeric string such as "1". A null status fails this check too.
            if (!Enum.GetNames(typeof(KitchenOrderItemProcessingStatus)).Contains(change.status))
                throw new HttpError(400, "bad_status", "Неизвестный статус: " + change.status);
            var newStatus = (KitchenOrderItemProcessingStatus)Enum.Parse(typeof(KitchenOrderItemProcessingStatus), change.status);
            // Duplicate ids collapse here. The count check below therefore compares against
            // distinct ids.
            var ids = new HashSet<Guid>(change.itemIds);

            // The loop runs at most twice. The first false result retries, and the second returns
            // 409.
            for (var attempt = 1; ; attempt++)
            {
                // The order is read again on each attempt, so the retry works on the version the
                // cash register changed.
                var order = PluginContext.Operations.GetKitchenOrders().FirstOrDefault(o => o.Id == change.orderId)
                            ?? throw new HttpError(404, "order_not_found", "Заказ не найден: " + change.orderId);
                // Items are matched whatever their type. Modifiers below are matched only when
                // they are separate and belong to product items.
                var items = order.Items.Where(item => ids.Contains(item.Id)).ToList();
                var modifiers = order.Items.OfType<IKitchenOrderProductItem>()
                    .SelectMany(item => item.Modifiers)
                    .Where(modifier => modifier.IsSeparate && ids.Contains(modifier.Id))
                    .ToList();
                // For example, with three distinct ids and two items found but no modifiers, 2 < 3
                // gives 404. The message lists every requested id, not only the missing ones.
                if (items.Count + modifiers.Count < ids.Count)
                    throw new HttpError(404, "item_not_found", "В заказе " + order.Number + " нет части позиций: " + string.Join(", ", ids));

                // On success the current revision is returned. The screen can compare it with its
                // own.
                if (PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(order, items, modifiers, newStatus))
                    return new { ok = true, revision = Interlocked.Read(ref revision) };
                if (attempt == 2)
                    throw new HttpError(409, "order_changed", "Заказ " + order.Number + " меняется на кассе, попробуйте ещё раз.");
                // This is logged before the second attempt, which starts again from a fresh copy
                // of the order.
                KdsLog.Info(Area, $"Заказ {order.Number} изменился на кассе, статус ставим повторно.");
            }
        }

        /// <summary>An empty date means today; any other form than yyyy-MM-dd is a bad request.</summary>
        private static DateTime ParseDate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return DateTime.Today;
            // The format is exact, so a single-digit month or day without its leading zero is
            // refused.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new HttpError(400, "bad_request", "Дата не в виде yyyy-MM-dd: " + value);
            return date;
        }

        /// <summary>
        /// Handlers run concurrently, so an atomic increment keeps ids unique. The first id is "1".
        /// </summary>
        private string NextRequestId()
            => Interlocked.Increment(ref lastRequestId).ToString(CultureInfo.InvariantCulture);

        private static async Task Respond(HttpListenerResponse response, int status, object body)
        {
            try
            {
                // The status and headers must be set before anything is written to the output
                // stream.
                response.StatusCode = status;
                // The web client is served from another port, so every answer allows any origin,
                // and the preflight of a JSON POST is answered with the methods and header it asks for.
                response.Headers["Access-Control-Allow-Origin"] = "*";
                response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                response.Headers["Cache-Control"] = "no-cache";
                // A null body, as for OPTIONS, sends headers only, followed by Close.
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    response.ContentType = "application/json; charset=utf-8";
                    // The length is the count of UTF-8 bytes, not characters. A Cyrillic letter in
                    // a message takes two bytes.
                    response.ContentLength64 = bytes.Length;
                    await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
                // Close finishes the response and sends it to the screen.
                response.Close();
            }
            catch (Exception ex)
            {
                // The screen went away before the answer was written.
                KdsLog.Debug(Area, "Ответ не отправлен: " + ex.Message);
                // Abort drops the connection without trying to send the response again.
                response.Abort();
            }
        }

        public void Dispose()
        {
            // Cancelling first matters: the catch filter in Start then sees the cancellation when
            // closing the listener breaks the pending wait.
            cancellationTokenSource.Cancel();
            // This unblocks GetContextAsync. The close in the finally block of Start may then meet
            // an already closed listener, which is ignored.
            try { listener?.Close(); } catch { }
            stats.Dispose();
            iikoServer.Dispose();
            // The token source is disposed last, after the other resources are released.
            cancellationTokenSource.Dispose();
        }
    }
}
