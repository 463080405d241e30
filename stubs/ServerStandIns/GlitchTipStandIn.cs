/*
 * Stand-in for a GlitchTip server (Sentry store protocol), which can't be had here. It accepts
 * POST /api/{project}/store/ when X-Sentry-Auth carries its sentry_key (403 otherwise), keeps each
 * event and prints its logger, message and exception types.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ServerStandIns
{
    public sealed class GlitchTipStandIn : StandInServer
    {
        private static readonly Regex StorePath = new Regex(@"^/api/(\d+)/store/?$");
        private readonly string key;

        public GlitchTipStandIn(int port, string key) : base(port)
        {
            this.key = key;
        }

        public ConcurrentQueue<JObject> Events { get; } = new ConcurrentQueue<JObject>();

        protected override (int Status, string ContentType, string Body) Handle(HttpListenerRequest request, string body)
        {
            var store = StorePath.Match(request.Url.AbsolutePath);
            if (request.HttpMethod != "POST" || !store.Success)
                return (404, "application/json", "{\"detail\":\"Not found\"}");
            // Only this header is read, so a key sent as the sentry_key query parameter, which the
            // Sentry protocol also allows, gets 403. The project number is not checked against the
            // key.
            var auth = Regex.Match(request.Headers["X-Sentry-Auth"] ?? "", @"sentry_key=([^,\s]+)");
            if (!auth.Success || auth.Groups[1].Value != key)
                return (403, "application/json", "{\"detail\":\"Invalid api key\"}");

            var sentEvent = JObject.Parse(body);
            Events.Enqueue(sentEvent);
            var types = sentEvent.SelectTokens("exception.values[*].type").Select(t => (string)t);
            Console.WriteLine($"[glitchtip] project {store.Groups[1].Value}: logger={sentEvent["logger"]}, "
                              + $"message={sentEvent.SelectToken("message.formatted")}, exceptions=[{string.Join(", ", types)}]");
            return (200, "application/json", new JObject { ["id"] = sentEvent["event_id"] }.ToString());
        }
    }
}
