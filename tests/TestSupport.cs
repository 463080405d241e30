using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using FrontHost;
using KitchenDisplaySystem.Properties;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using ServerStandIns;
using Xunit;

// The plugin's state is process-wide (PluginContext, ErrorReporter, the section cache, fixed ports).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KitchenDisplaySystem.Tests
{
    /// <summary>Keeps every line the plugin writes to the Front API log.</summary>
    internal sealed class RecordingLog : ILog
    {
        /// <summary>
        /// A ConcurrentQueue lets lines be added from other threads while a test reads or counts
        /// them.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public void Info(string message) => Lines.Enqueue("INFO " + message);
        public void Warn(string message) => Lines.Enqueue("WARN " + message);
        public void Error(string message) => Lines.Enqueue("ERROR " + message);

        /// <summary>
        /// Matches any substring, so Count("ERROR ") counts error lines, but Count("WARN") also
        /// counts lines whose message merely contains WARN.
        /// </summary>
        public int Count(string part) => Lines.Count(l => l.Contains(part));
    }

    /// <summary>An HttpListener of the test on a loopback port, answering as the test says.</summary>
    internal sealed class ScriptedServer : StandInServer
    {
        /// <summary>
        /// Receives the request and its body text and returns status, content type and body, in
        /// Handle's order.
        /// </summary>
        private readonly Func<HttpListenerRequest, string, (int, string, string)> answer;

        public ScriptedServer(int port, Func<HttpListenerRequest, string, (int, string, string)> answer) : base(port)
        {
            this.answer = answer;
        }

        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        protected override (int Status, string ContentType, string Body) Handle(HttpListenerRequest request, string body)
        {
            // The request is recorded before the delegate runs, so it is kept even if the delegate
            // throws. An example entry is "POST /x?a=1 {}".
            Requests.Enqueue(request.HttpMethod + " " + request.Url.PathAndQuery + " " + body);
            return answer(request, body);
        }
    }

    /// <summary>
    /// Each test starts with the stand-in host's classes as PluginContext over a copy of the sample
    /// data, a configs directory of its own, a free SOCKET_PORT, error reporting off and the
    /// section cache empty.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// A fresh Guid gives each test instance its own directory, so tests never see each other's
        /// files.
        /// </summary>
        protected readonly string TempDir = Path.Combine(Path.GetTempPath(), "kds-tests", Guid.NewGuid().ToString("N"));
        protected readonly List<IDisposable> Disposables = new List<IDisposable>();
        internal RecordingLog Log = new RecordingLog();
        protected readonly int Port = FreePort();
        protected FrontStandIn Front;

        protected PluginTest()
        {
            // Creating ConfigsDir also creates TempDir above it.
            Directory.CreateDirectory(ConfigsDir);
            // KitchenScreenSections and the cash register's config.xml are found under ApplicationData.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(TempDir, "appdata"));
            // This changes only the in-memory settings, so each test's free port is what the
            // plugin reads as SOCKET_PORT.
            Settings.Default["SOCKET_PORT"] = Port;
            // A null storeUri turns reporting off. The two collections cleared next hold
            // per-fingerprint and overall send times, so rate limits from earlier tests cannot
            // suppress reports.
            SetStatic(typeof(ErrorReporter), "storeUri", null);
            Static<Dictionary<string, DateTime>>(typeof(ErrorReporter), "LastSentByFingerprint").Clear();
            Static<Queue<DateTime>>(typeof(ErrorReporter), "SentTimes").Clear();
            // A read time of MinValue is always in the past, so the next section lookup reads
            // again instead of using the cache.
            SetStatic(typeof(KitchenScreenSections), "_nextReadUtc", DateTime.MinValue);
            // This runs last, so PluginContext is initialized only after the settings and statics
            // above are reset.
            UseFront(new FrontStandIn(DataFile(), ConfigsDir));
        }

        protected string ConfigsDir => Path.Combine(TempDir, "configs");

        protected string EntitiesDb => Path.Combine(TempDir, "appdata", "iiko", "CashServer", "EntitiesStorage", "Entities", "entities.db");

        protected void UseFront(FrontStandIn front)
        {
            Front = front;
            PluginContext.Initialize(front, front, Log, front);
        }

        /// <summary>A copy of the sample data file, changed as the test says.</summary>
        protected string DataFile(Action<JObject> change = null)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "sample-data.json")));
            change?.Invoke(data);
            // Each call writes a new uniquely named file, so changed copies never overwrite one
            // another.
            var path = Path.Combine(TempDir, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, data.ToString());
            return path;
        }

        protected T Own<T>(T disposable) where T : IDisposable
        {
            Disposables.Add(disposable);
            // Returning the argument allows chaining, as in Own(new X()).Start().
            return disposable;
        }

        /// <summary>Disposes what the test owns before the test ends, and once only.</summary>
        protected void Stop(IDisposable disposable)
        {
            // Removing it first keeps Dispose from disposing it a second time.
            Disposables.Remove(disposable);
            disposable.Dispose();
        }

        protected IikoServerStandIn StartIikoServer(int port)
            => Own(new IikoServerStandIn(port, Path.Combine(Folder, "iiko-data.json")));

        /// <summary>Starts the GlitchTip stand-in and points error reporting at it.</summary>
        protected GlitchTipStandIn StartGlitchTip()
        {
            var port = FreePort();
            var glitchTip = Own(new GlitchTipStandIn(port, "pubkey"));
            ErrorReporter.Configure(new Config.ErrorReportingSettings { Dsn = $"http://pubkey@127.0.0.1:{port}/7" });
            return glitchTip;
        }

        /// <summary>Points the plugin at a server the way the cash register does: its config.xml.</summary>
        protected void WriteCashConfig(string serverUrl)
            => File.WriteAllText(Path.Combine(ConfigsDir, "config.xml"), $"<config><serverUrl>{serverUrl}</serverUrl></config>");

        /// <summary>Kitchen screen flags: section id and the value of isKitchen in its Xml.</summary>
        protected void WriteEntitiesDb(params (string Id, bool IsKitchen)[] sections)
        {
            // The table is created without IF NOT EXISTS, so a second call in the same test fails
            // on the existing table.
            Directory.CreateDirectory(Path.GetDirectoryName(EntitiesDb));
            using (var connection = new SQLiteConnection("Data Source=" + EntitiesDb))
            {
                connection.Open();
                new SQLiteCommand("CREATE TABLE Entities (Id TEXT, Type TEXT, Xml TEXT)", connection).ExecuteNonQuery();
                foreach (var section in sections)
                {
                    var insert = new SQLiteCommand("INSERT INTO Entities VALUES (@id, 'Resto.CashServer.Data.RestaurantSection', @xml)", connection);
                    insert.Parameters.AddWithValue("@id", section.Id);
                    // ToLower turns bool's "True" or "False" into the "true" or "false" that the
                    // Xml holds.
                    insert.Parameters.AddWithValue("@xml", $"<restaurantSection><isKitchen>{section.IsKitchen.ToString().ToLower()}</isKitchen></restaurantSection>");
                    insert.ExecuteNonQuery();
                }
            }
        }

        protected static (int Status, string Body, HttpResponseMessage Response) Send(HttpMethod method, string url, string body = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // The call blocks on Result. HttpClient returns error statuses rather than throwing,
            // so a test can assert a 404 or 405 directly.
            var response = Http.SendAsync(request).Result;
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result, response);
        }

        protected static JObject GetJson(string url) => JObject.Parse(Send(HttpMethod.Get, url).Body);

        /// <summary>Waits up to 10 s for the condition, then fails.</summary>
        protected static T WaitFor<T>(Func<T> value)
        {
            // 200 tries with a 50 ms sleep give about 10 s. Null or false counts as not yet met,
            // but 0 or an empty string counts as met.
            for (var i = 0; i < 200; i++)
            {
                try
                {
                    var result = value();
                    if (result != null && !Equals(result, false))
                        return result;
                }
                catch (Exception) when (i < 199)
                {
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("Condition not met in time.");
        }

        protected static int FreePort()
        {
            // Port 0 lets the OS choose a port. The listener is stopped at once, so the port is
            // only likely to be free when the test uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The plugin's Russian messages, loaded the way the plugin loads them.</summary>
        internal static TranslationService Russian()
            => new TranslationService(new[] { (Fluent.Net.MessageContext)typeof(KitchenDisplaySystemPlugin)
                .GetMethod("GetMessages", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "ru" }) });

        protected static T Static<T>(Type type, string name)
            => (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        protected static void SetStatic(Type type, string name, object value)
            => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        public virtual void Dispose()
        {
            // Reverse works in place, so objects owned last, such as servers started later, are
            // disposed first.
            Disposables.Reverse();
            Disposables.ForEach(d => d.Dispose());
        }
    }
}
