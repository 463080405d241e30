/*
 * Tests for the plugin's static file server, run against the real server on its fixed port. Each
 * test instance writes app.js into the WebClient folder and starts a server owned by the base
 * class, so it is disposed when the test ends. It then polls with OPTIONS until it gets a 200. The
 * path-resolution test calls the private ResolveFilePath through reflection, so it needs no
 * running request.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using Xunit;

namespace KitchenDisplaySystem.Tests
{
    // J5 the web client's files on port 4405, from WebClient/ beside the plugin dll.
    public class StaticFileServerTests : PluginTest
    {
        private static readonly string Root = Path.Combine(Folder, "WebClient");
        private static readonly string Url = $"http://127.0.0.1:{KitchenStaticFileServer.StaticPort}";

        public StaticFileServerTests()
        {
            File.WriteAllText(Path.Combine(Root, "app.js"), "console.log(1);");
            Own(new KitchenStaticFileServer(null)).Start();
            // OPTIONS on the root serves as a readiness probe. WaitFor retries refused connections
            // until the listener answers 200.
            WaitFor(() => Send(HttpMethod.Options, Url + "/").Status == 200);
        }

        [Fact]
        public void ServesFilesWithContentTypeCorsAndNoCache()
        {
            var index = Send(HttpMethod.Get, Url + "/");
            Assert.Equal(File.ReadAllText(Path.Combine(Root, "index.html")), index.Body);
            Assert.Equal("text/html; charset=utf-8", index.Response.Content.Headers.ContentType.ToString());
            Assert.Equal("*", string.Join(",", index.Response.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Equal("no-cache", index.Response.Headers.CacheControl.ToString());

            var script = Send(HttpMethod.Get, Url + "/app.js");
            Assert.Equal("console.log(1);", script.Body);
            Assert.Equal("application/javascript; charset=utf-8", script.Response.Content.Headers.ContentType.ToString());
        }

        [Fact]
        public void RoutesFallBackToIndexWhileMissingAssetsAndOtherMethodsAreRefused()
        {
            var route = Send(HttpMethod.Get, Url + "/orders/12");
            // The status and the body are compared together as one tuple. A client route such as
            // /orders/12 has no matching file, so it gets index.html with a 200 rather than a 404.
            Assert.Equal((200, File.ReadAllText(Path.Combine(Root, "index.html"))), (route.Status, route.Body));
            // A path with a file extension gets no index fallback, so a missing asset gives a 404.
            Assert.Equal(404, Send(HttpMethod.Get, Url + "/missing.js").Status);
            Assert.Equal(405, Send(HttpMethod.Post, Url + "/", "{}").Status);
        }

        [Fact]
        public void PathOutsideTheRootIsRefused()
        {
            var resolve = typeof(KitchenStaticFileServer).GetMethod("ResolveFilePath", BindingFlags.NonPublic | BindingFlags.Static);
            // This check proves the config file really exists, so the null below comes from the
            // root check and not from a missing file.
            Assert.True(File.Exists(Path.Combine(Folder, "KitchenDisplaySystemPlugin.dll.config")));
            Assert.Null(resolve.Invoke(null, new object[] { Path.Combine("..", "KitchenDisplaySystemPlugin.dll.config"), Root }));
            // Resolution normalizes the path first, so sub/../app.js reduces to Root/app.js and
            // stays inside the root.
            Assert.Equal(Path.Combine(Root, "app.js"), resolve.Invoke(null, new object[] { Path.Combine("sub", "..", "app.js"), Root }));
        }
    }
}
