/*
 * Collects per-client request counts, timings and error codes for the polling endpoints, and
 * writes one summary line per client every five minutes from a timer. Record is called for each
 * request and updates that client's bucket under a lock. It then logs at once when a path switches
 * between success and error, or when a request is slow. Flush swaps out the buckets and prints
 * them. The last status per client and path is kept across summaries only for clients seen in the
 * latest interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace KitchenDisplaySystem
{
    /// <summary>
    /// Статистика запросов веб-клиентов, сгруппированная по ключу клиента.
    /// Сводка в общий лог раз в <see cref="SummaryInterval"/>, а исключительное событие
    /// уходит сразу: «клиент начал получать ошибки», «клиент снова ответил успешно»,
    /// «запрос обработан медленно».
    /// </summary>
    internal sealed class RequestStats : IDisposable
    {
        public static readonly TimeSpan SummaryInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Requests taking 2000 ms or longer are also logged one by one, on top of the summary.
        /// </summary>
        private const long SlowRequestMs = 2000;

        private readonly Timer             timer;
        /// <summary>
        /// Turns a client key into the text used in log lines; it is always called outside the
        /// lock.
        /// </summary>
        private readonly Func<string, string> describeClient;
        private readonly object            sync = new object();

        /// <summary>
        /// Holds totals for one client since the last Flush; ByStatus counts only codes 400 and
        /// above.
        /// </summary>
        private sealed class Bucket
        {
            public int Total;
            public int WithUpdates;
            public long TotalMs;
            public long MaxMs;
            public readonly Dictionary<string, int> ByPath = new Dictionary<string, int>();
            public readonly Dictionary<int, int> ByStatus = new Dictionary<int, int>();
        }

        private readonly Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>();

        /// <summary>Последний код ответа по ключу+пути — чтобы заметить начало и конец полосы ошибок.</summary>
        private readonly Dictionary<string, int> lastStatusByKey = new Dictionary<string, int>();

        public RequestStats(Func<string, string> describeClient)
        {
            this.describeClient = describeClient;
            // The first summary fires one interval after construction and then every interval.
            // Callbacks run on thread-pool threads, which is why the shared state is locked.
            timer = new Timer(_ => Flush(), null, SummaryInterval, SummaryInterval);
        }

        /// <summary>
        /// Рутинный опрос: /update, /ping, GET /orders и любые OPTIONS-запросы.
        /// </summary>
        public static bool IsPolling(string method, string path)
            => path == "/update"
                || path == "/ping"
                || (path == "/orders" && method == "GET")
                || method == "OPTIONS";

        public void Record(string key, string method, string path, int statusCode, long elapsedMs, bool hadUpdates, string error)
        {
            // Null or empty keys are grouped under "?".
            key = string.IsNullOrEmpty(key) ? "?" : key;

            int prevStatus;
            lock (sync)
            {
                if (!buckets.TryGetValue(key, out var b))
                    buckets[key] = b = new Bucket();

                b.Total++;
                b.ByPath[path] = b.ByPath.TryGetValue(path, out var byPathCount) ? byPathCount + 1 : 1;
                if (hadUpdates)                    b.WithUpdates++;
                if (statusCode >= 400)             b.ByStatus[statusCode] = b.ByStatus.TryGetValue(statusCode, out var s) ? s + 1 : 1;
                b.TotalMs += elapsedMs;
                b.MaxMs    = Math.Max(b.MaxMs, elapsedMs);

                var pathKey = key + " " + path;
                // A path seen for the first time counts as previously successful, so an initial
                // error is reported as the start of an error streak.
                if (!lastStatusByKey.TryGetValue(pathKey, out prevStatus))
                    prevStatus = 200;
                lastStatusByKey[pathKey] = statusCode;
            }

            // These comparisons run outside the lock, using values captured inside it.
            var wasOk = prevStatus < 400;
            var isOk  = statusCode < 400;

            // Neither a 429 nor the return to success after a 429 is announced. For example, 200
            // then 500 logs a warning, 500 then 200 logs info, and 429 then 200 logs nothing.
            if (wasOk && !isOk && statusCode != 429)
                KdsLog.Warn("Опрос", $"{describeClient(key)}: {method} {path} начал получать {statusCode}"
                                    + (string.IsNullOrEmpty(error) ? "" : $" ({error})") + ". Дальше такие ответы — только в сводке.");
            else if (!wasOk && isOk && prevStatus != 429)
                KdsLog.Info("Опрос", $"{describeClient(key)}: {method} {path} снова отвечает {statusCode}.");

            if (elapsedMs >= SlowRequestMs)
                KdsLog.Warn("Опрос", $"{describeClient(key)}: {method} {path} обработан за {elapsedMs} мс (медленно).");
        }

        /// <summary>Пишет в лог сводку по каждому клиенту и обнуляет счётчики.</summary>
        public void Flush()
        {
            List<KeyValuePair<string, Bucket>> snapshot;
            lock (sync)
            {
                // Copying and clearing under the lock lets Record keep filling new buckets while
                // the summary is written.
                snapshot = buckets.ToList();
                buckets.Clear();

                // Последние коды ответа хранятся только для клиентов, обращавшихся за интервал.
                var activeKeys = new HashSet<string>(snapshot.Select(s => s.Key));
                // The part before the first space is the client key, as built in Record. Entries
                // for clients absent this interval are dropped, so their next request is compared
                // against 200 again.
                foreach (var stale in lastStatusByKey.Keys.Where(k => !activeKeys.Contains(k.Substring(0, k.IndexOf(' ')))).ToList())
                    lastStatusByKey.Remove(stale);
            }

            foreach (var pair in snapshot)
            {
                var key = pair.Key;
                var b   = pair.Value;
                // Paths are listed most frequent first, and error codes in ascending order.
                var paths  = string.Join(", ", b.ByPath.OrderByDescending(p => p.Value).Select(p => $"{p.Key} {p.Value}"));
                var errors = b.ByStatus.Count > 0
                                ? "ошибки: " + string.Join(", ", b.ByStatus.OrderBy(s => s.Key).Select(s => $"{s.Key}×{s.Value}"))
                                : "ошибок нет";

                // For example, 3 requests totalling 450 ms report an average of 150 ms; Math.Max
                // keeps the division away from zero.
                KdsLog.Info("Опрос", $"{describeClient(key)}: за {SummaryInterval.TotalMinutes:0} мин {b.Total} запросов ({paths}), "
                                   + $"с новыми данными {b.WithUpdates}, {errors}, ответ в среднем {b.TotalMs / Math.Max(1, b.Total)} мс, максимум {b.MaxMs} мс.");
            }
        }

        public void Dispose()
        {
            // Stops further timer callbacks, then writes whatever was recorded since the last
            // summary.
            timer.Dispose();
            Flush();
        }
    }
}
