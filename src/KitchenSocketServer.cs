/*
 * Starts the HTTP and static-file servers for the kitchen screens and forwards Front notifications
 * to the HTTP server: any kitchen order change and every update of user sessions. Dispose stops
 * the subscriptions before disposing the servers.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Security;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace KitchenDisplaySystem
{
    class KitchenSocketServer : IDisposable
    {
        private readonly KitchenHttpServer httpServer;
        private readonly KitchenStaticFileServer staticFileServer;
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public KitchenSocketServer(TranslationService l10n, Config config)
        {
            httpServer = new KitchenHttpServer(
                l10n,
                config);
            staticFileServer = new KitchenStaticFileServer(l10n);
            // Both servers are started before the subscriptions exist, so notifications always
            // reach a running server.
            httpServer.Start();
            staticFileServer.Start();

            subscriptions.Push(PluginContext.Notifications
                .KitchenOrderChanged
                .Subscribe(x =>
                {
                    // The notification payload is ignored. The server is only told that something
                    // changed.
                    httpServer.NotifyOrderChanged();
                }));
            subscriptions.Push(PluginContext.Notifications
                .UserSessionChanged
                .Subscribe(users =>
                {
                    httpServer.UpdateUserSessions(users);
                }));
        }

        public void Dispose()
        {
            // Unsubscribing first means no notification can reach a server that is being disposed.
            foreach(var it in subscriptions)
            {
                it?.Dispose();
            }
            httpServer?.Dispose();
            staticFileServer?.Dispose();
        }
    }
}
