using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZXing;

namespace KitchenDisplaySystem.Tests
{
    // J1 plugin start and stop, J2 the QR window, J3 the IP list, J12 the log.
    public class PluginTests : PluginTest
    {
        [Theory]
        [InlineData("uk-UA", "KitchenDisplaySystem: QR-код для кухонних екранів", "KitchenDisplaySystem: IP-адреси")]
        [InlineData("de-DE", "KitchenDisplaySystem: QR-код для кухонных экранов", "KitchenDisplaySystem: IP-адреса")]
        public void StartPicksLanguageRegistersButtonsAndServersAndDisposeUndoesIt(string culture, string qrCaption, string ipCaption)
        {
            // A Ukrainian terminal gets Ukrainian captions, while a German one, which has no
            // translation, falls back to the Russian captions.
            UseFront(new FrontHost.FrontStandIn(DataFile(d => d["terminal"]["culture"] = culture), ConfigsDir));
            // A DSN with a key and a project turns reporting on; the port is only free, so nothing
            // has to receive events.
            File.WriteAllText(Path.Combine(ConfigsDir, "KitchenDisplaySystem.config.json"),
                "{ \"ErrorReporting\": { \"Dsn\": \"http://key@127.0.0.1:" + FreePort() + "/3\" } }");

            var plugin = new KitchenDisplaySystemPlugin();
            try
            {
                Assert.Equal(new[] { qrCaption, ipCaption }, Front.MenuButtons.Select(b => b.Caption));
                Assert.True(ErrorReporter.IsEnabled);
                // Both servers may start listening after the constructor returns, hence the
                // polling.
                Assert.Equal(200, WaitFor(() => Send(HttpMethod.Get, $"http://127.0.0.1:{Port}/ping").Status));
                Assert.Equal(200, WaitFor(() => Send(HttpMethod.Get, $"http://127.0.0.1:{KitchenStaticFileServer.StaticPort}/").Status));
            }
            finally
            {
                plugin.Dispose();
            }
            // After Dispose the buttons are gone and the socket port no longer answers.
            Assert.Empty(Front.MenuButtons);
            Assert.ThrowsAny<Exception>(() => Send(HttpMethod.Get, $"http://127.0.0.1:{Port}/ping"));
            Assert.Equal(1, Log.Count("[Старт] KitchenDisplaySystem stopped"));
        }

        [Fact]
        public void QrButtonOpensWindowWithAddressCodeThatClosesOnClickAndOpensAgain()
        {
            var plugin = Own(new KitchenDisplaySystemPlugin());

            Front.MenuButtons[0].Callback((Front, null));
            // The window lives on its own thread, so its controls are read through Invoke; ZXing
            // decodes the shown image back into JSON holding the local address and the socket
            // port.
            var form = WaitFor(() => Application.OpenForms.Cast<Form>().SingleOrDefault());
            var thread = (Thread)form.Invoke(new Func<Thread>(() => Thread.CurrentThread));
            var code = (string)form.Invoke(new Func<string>(() =>
                new BarcodeReader().Decode((Bitmap)form.Controls.OfType<PictureBox>().Single().Image).Text));
            Assert.Equal($"{{\"ip\":\"{KitchenDisplaySystemPlugin.GetLocalIPAddress()}\", \"port\": {Port}}}", code);
            Assert.Equal("KitchenDisplaySystem: подключение экрана", form.Controls.OfType<Label>().First().Text);

            // The close button closes the window, and pressing the menu button again opens a new
            // one rather than reusing it.
            form.Invoke(new Action(() => form.Controls.OfType<Button>().Single().PerformClick()));
            WaitFor(() => Application.OpenForms.Count == 0);

            Front.MenuButtons[0].Callback((Front, null));
            var again = WaitFor(() => Application.OpenForms.Cast<Form>().SingleOrDefault());
            Assert.NotSame(form, again);
            // Clicking the code closes the window too.
            var picture = again.Controls.OfType<PictureBox>().Single();
            // OnClick is protected, so it is called through reflection to raise Click on the
            // picture without a real mouse.
            again.Invoke(new Action(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(picture, new object[] { EventArgs.Empty })));
            WaitFor(() => Application.OpenForms.Count == 0);

            // Dispose ends the window's thread, which never keeps the process alive.
            Stop(plugin);
            // A background thread doesn't keep the process alive, and after Stop this one must end
            // within 5 seconds.
            Assert.True(thread.IsBackground);
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void IpButtonShowsEveryLocalAddressWithTheSocketPort()
        {
            Own(new KitchenDisplaySystemPlugin());
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Front.MenuButtons[1].Callback((Front, null));
            }
            finally
            {
                Console.SetOut(console);
            }
            // After the heading, every line must be an address with the socket port, the main
            // local address among them.
            var lines = output.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("[popup] Адреса для кухонных экранов", lines[0]);
            Assert.Contains($"{KitchenDisplaySystemPlugin.GetLocalIPAddress()}:{Port}", lines);
            Assert.All(lines.Skip(1), line => Assert.EndsWith(":" + Port, line));
        }

        [Fact]
        public void LogTagsEveryLineWithItsAreaAndNeverThrows()
        {
            // Each line is the level, then the area in brackets, then the text; an exception
            // follows on a new line.
            KdsLog.Info("Тест", "строка");
            KdsLog.Error("Тест", "сбой", new InvalidOperationException("причина"), report: false);
            Assert.Equal("INFO [Тест] строка", Log.Lines.First());
            Assert.StartsWith("ERROR [Тест] сбой" + Environment.NewLine + "System.InvalidOperationException: причина", Log.Lines.Last());

            // The context is set up again with null as the third argument, as the messages say, no
            // log is available; the calls after it pass as long as they don't throw.
            Resto.Front.Api.PluginContext.Initialize(Front, Front, null, Front);
            KdsLog.Warn("Тест", "журнала нет");
            KdsLog.Error("Тест", "журнала нет", report: false);
        }
    }
}
