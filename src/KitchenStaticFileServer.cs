/*
 * Serves the web client's files over HTTP on a fixed port from a WebClient folder next to the
 * plugin assembly. Start runs a background loop that opens an HttpListener, accepts requests and
 * passes each one to HandleRequest on its own task. When opening or listening fails, the loop
 * reports the failure through one ListenerFailureReporter and retries every 5 seconds until
 * Dispose cancels the shared token. Each request path maps to a file under the root. Unknown
 * routes without an asset extension fall back to index.html, and every response gets the same CORS
 * and no-cache headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace KitchenDisplaySystem
{
    /// <summary>
    /// Простой HTTP-сервер плагина, отдающий файлы веб-клиента.
    /// </summary>
    internal sealed class KitchenStaticFileServer : IDisposable
    {
        /// <summary>
        /// This fixed port is also read by ListenerFailureReporter to build the command line for
        /// the port script.
        /// </summary>
        internal const int StaticPort = 4405;
        /// <summary>
        /// These extensions mark asset requests. A missing file with one of them gets 404 instead
        /// of index.html, so a lost script or image is never answered with the HTML page.
        /// </summary>
        private static readonly HashSet<string> AssetExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".js", ".css", ".png", ".jpg", ".jpeg", ".svg", ".ico", ".json", ".map", ".woff", ".woff2", ".ttf", ".wav", ".ftl"
        };

        /// <summary>
        /// Dispose cancels this token. The accept loop and the retry loop both check it, and the
        /// catch filters in Start use it to tell a shutdown from a real failure.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly TranslationService         l10n;
        /// <summary>
        /// Computed once per instance; if the assembly location yields no directory, the app domain
        /// base directory is used instead.
        /// </summary>
        private readonly string staticRootPath = Path.Combine(
    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
    ?? AppDomain.CurrentDomain.BaseDirectory,
    "WebClient");
        /// <summary>
        /// A new listener is created on every attempt. Dispose closes whichever one is current,
        /// which makes a pending GetContextAsync throw so the loop can end.
        /// </summary>
        private HttpListener listener;

        public KitchenStaticFileServer(TranslationService l10n)
        {
            this.l10n = l10n;
    }

        /// <summary>
        /// The returned task completes at once if the folder is missing; otherwise it completes
        /// only after cancellation is seen.
        /// </summary>
        public Task Start()
        => Task.Run(async () =>
        {
            if (!Directory.Exists(staticRootPath))
            {
                KdsLog.Warn("Веб-клиент", "Папка веб-клиента не найдена: " + staticRootPath);
                return;
            }

            // One reporter serves the whole loop, so it can tell that consecutive failures share a
            // reason and log the repeats only occasionally.
            var failure = new ListenerFailureReporter("Веб-клиент", StaticPort, l10n);
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    listener = new HttpListener();
                    // The wildcard host prefix listens on all interfaces, and this is the
                    // registration that can fail with the access-denied code the reporter
                    // explains.
                    listener.Prefixes.Add($"http://*:{StaticPort}/");
                    listener.Start();
                    // Clears the reporter's failure streak and logs a recovery if there was one.
                    failure.Started();

                    var ip = KitchenDisplaySystemPlugin.GetLocalIPAddress();
                    KdsLog.Info("Веб-клиент", $"Веб-клиент доступен по http://{ip}:{StaticPort}/ (папка {staticRootPath}).");

                    while (!cancellationTokenSource.IsCancellationRequested)
                    {
                        var context = await listener.GetContextAsync();
                        // The task is not awaited, so a slow transfer does not delay accepting the
                        // next connection; HandleRequest catches its own exceptions.
                        _ = Task.Run(() => HandleRequest(context));
                    }
                }
                catch (HttpListenerException) when (cancellationTokenSource.IsCancellationRequested)
                {
                    // During shutdown, closing the listener makes the pending accept throw; the
                    // filter keeps this path for cancellation only.
                    KdsLog.Info("Веб-клиент", "Сервер веб-клиента остановлен.");
                    return;
                }
                catch (ObjectDisposedException) when (cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    failure.Failed(ex);
                    // ContinueWith absorbs the cancellation of the delay when Dispose runs, so the
                    // while condition ends the loop instead of an exception escaping.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationTokenSource.Token)
                                .ContinueWith(_ => { });
                }
                finally
                {
                    // Runs after success, failure or shutdown, so the port is released and each
                    // retry starts with a fresh listener.
                    try { listener?.Close(); } catch { }
                    listener = null;
                }
            }
        });

        private async Task HandleRequest(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // Preflight requests get an empty 200 that carries the CORS header.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    SetHeaders(response);
                    response.Close();
                    return;
                }

                if (context.Request.HttpMethod != "GET")
                {
                    response.StatusCode = 405;
                    SetHeaders(response);
                    response.Close();
                    return;
                }

                // For example, /assets/app.js becomes assets\app.js on Windows, and / becomes
                // index.html.
                var relativePath = GetRelativePath(context.Request.Url.AbsolutePath);
                var filePath = ResolveFilePath(relativePath, staticRootPath);
                if (filePath == null)
                {
                    response.StatusCode = 404;
                    SetHeaders(response);
                    response.Close();
                    return;
                }

                byte[] fileBytes;
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The whole file is buffered so that ContentLength64 is known before any bytes
                    // are written.
                    fileBytes = new byte[fileStream.Length];
                    await fileStream.ReadAsync(fileBytes, 0, fileBytes.Length);
                }

                response.StatusCode    = 200;
                response.ContentType   = GetContentType(Path.GetExtension(filePath));
                response.ContentLength64 = fileBytes.Length;
                SetHeaders(response);
                await response.OutputStream.WriteAsync(fileBytes, 0, fileBytes.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                KdsLog.Error("Веб-клиент", "Сбой обработки запроса веб-клиента", ex, report: true);
                try
                {
                    // Setting the status can throw again if the headers were already sent; the
                    // connection is then aborted so that it is not left open.
                    response.StatusCode = 500;
                    SetHeaders(response);
                    response.Close();
                }
                catch { response.Abort(); }
            }
        }

        private static string GetRelativePath(string absolutePath)
        {
            // An empty or root path serves the entry page.
            if (string.IsNullOrWhiteSpace(absolutePath) || absolutePath == "/")
                return "index.html";
            return absolutePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        }

        private static string ResolveFilePath(string relativePath, string rootPath)
        {
            // GetFullPath collapses ".." segments, so the prefix test compares the final location
            // against the root.
            var combined = Path.GetFullPath(Path.Combine(rootPath, relativePath));
            if (!combined.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                return null;
            if (File.Exists(combined))
                return combined;
            if (!AssetExtensions.Contains(Path.GetExtension(relativePath)))
            {
                // SPA fallback: все маршруты Vue отдают index.html
                var indexPath = Path.Combine(rootPath, "index.html");
                if (File.Exists(indexPath))
                    return indexPath;
            }
            return null;
        }

        private static void SetHeaders(HttpListenerResponse response)
        {
            response.Headers["Access-Control-Allow-Origin"] = "*";
            response.Headers["Cache-Control"] = "no-cache";
        }

        private static string GetContentType(string extension)
        {
            // Lower-casing lets .PNG match .png; any unlisted extension is sent as
            // application/octet-stream.
            switch (extension.ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js":   return "application/javascript; charset=utf-8";
                case ".css":  return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".svg":  return "image/svg+xml";
                case ".png":  return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".ico":  return "image/x-icon";
                case ".woff": return "font/woff";
                case ".woff2": return "font/woff2";
                case ".ttf":  return "font/ttf";
                case ".wav":  return "audio/wav";
                case ".ftl":  return "text/plain; charset=utf-8";
                default:      return "application/octet-stream";
            }
        }

        public void Dispose()
        {
            // Cancelling first means the exceptions caused by closing the listener match the
            // shutdown filters in Start.
            cancellationTokenSource.Cancel();
            try { listener?.Close(); } catch { }
            cancellationTokenSource.Dispose();
        }
    }
}
