using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace KitchenDisplaySystem.Tests
{
    // J8 hidden sections, J9 listen failures, J10 error reports, J11 request statistics.
    public class RulesTests : PluginTest
    {
        /// <summary>
        /// New ids on each run; the tests only need them to be distinct.
        /// </summary>
        private static readonly Guid HotKitchen = Guid.NewGuid(), Bar = Guid.NewGuid(), Pastry = Guid.NewGuid();

        [Fact]
        public void SectionsWithKitchenScreenOffAreHiddenOnlyWhenSomeSectionIsOn()
        {
            // Hot kitchen on and bar off, plus a row whose id isn't a GUID, which doesn't spoil
            // the read. Sections with the flag off are hidden only while some listed section has
            // it on: the pastry section has no row and stays shown, and without the hot kitchen
            // nothing is hidden.
            WriteEntitiesDb((HotKitchen.ToString(), true), (Bar.ToString(), false), ("not a guid", true));
            Assert.Equal(new[] { Bar }, KitchenScreenSections.Hidden(new[] { (HotKitchen, "Горячий цех"), (Bar, "Бар"), (Pastry, "Кондитерская") }));
            Assert.Empty(KitchenScreenSections.Hidden(new[] { (Bar, "Бар"), (Pastry, "Кондитерская") }));

            // The flags are kept for a minute.
            File.Delete(EntitiesDb);
            Assert.Equal(new[] { Bar }, KitchenScreenSections.Hidden(new[] { (HotKitchen, "Горячий цех"), (Bar, "Бар") }));
        }

        [Fact]
        public void WithoutTheDatabaseEverySectionIsShownAndTheFailureIsKept()
        {
            // With no database every section shows. The failure is remembered, so a database
            // written right after changes nothing, and two calls log the warning once.
            Assert.Empty(KitchenScreenSections.Hidden(new[] { (HotKitchen, "Горячий цех"), (Bar, "Бар") }));
            WriteEntitiesDb((HotKitchen.ToString(), true), (Bar.ToString(), false));
            Assert.Empty(KitchenScreenSections.Hidden(new[] { (HotKitchen, "Горячий цех"), (Bar, "Бар") }));
            Assert.Equal(1, Log.Count("WARN [Отделения] Не удалось прочитать признак кухонного экрана"));
        }

        [Theory]
        [InlineData(5, "нет прав открыть порт 4400")]
        [InlineData(32, "порт 4400 занят")]
        [InlineData(183, "порт 4400 занят")]
        public void AccessDeniedAndBusyPortNotifyTheCashierAndAreNotReported(int code, string text)
        {
            // The test names treat codes 5, 32 and 183 as access denied and port busy. Each one
            // notifies the cashier with the path of the port script, logs one ERROR and sends no
            // GlitchTip event; the pause gives such an event time to appear.
            var glitchTip = StartGlitchTip();
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                new ListenerFailureReporter("Экраны", 4400, Russian()).Failed(new HttpListenerException(code));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Matches($"^\\[notification from KitchenDisplaySystem\\] KitchenDisplaySystem: {text}.*{Regex(ListenerFailureReporter.PortsScriptPath)}",
                output.ToString());
            Assert.Equal(1, Log.Count("ERROR [Экраны] "));
            Thread.Sleep(300);
            Assert.Empty(glitchTip.Events);
        }

        /// <summary>
        /// Escapes the script path so that its characters are matched literally, not read as
        /// pattern syntax.
        /// </summary>
        private static string Regex(string text) => System.Text.RegularExpressions.Regex.Escape(text);

        [Fact]
        public void SameReasonIsQuietUntilEverySixtiethRepeatAndRecoveryIsLogged()
        {
            // 121 failures with the same code 50: the first logs the ERROR, then a WARN comes
            // every 60th repeat, at attempts 61 and 121, with the count in parentheses.
            var reporter = new ListenerFailureReporter("Экраны", 4400, Russian());
            for (var i = 0; i < 121; i++)
                reporter.Failed(new HttpListenerException(50));
            Assert.Equal(1, Log.Count("ERROR [Экраны] Сервер на порту 4400 не запустился (код 50)"));
            Assert.Equal(new[] { 61, 121 }, Log.Lines.Where(l => l.StartsWith("WARN [Экраны] Порт 4400 всё ещё не открыт"))
                .Select(l => int.Parse(l.Split('(')[1].Split(' ')[0])));

            // A new code starts a new count, so the recovery line says 2 attempts, not 123, and
            // the second Started logs nothing more.
            reporter.Failed(new HttpListenerException(51));
            reporter.Failed(new HttpListenerException(51));
            reporter.Started();
            reporter.Started();
            Assert.Equal(1, Log.Count("INFO [Экраны] Порт 4400 открыт после 2 неудачных попыток"));
        }

        /// <summary>
        /// Thrown and caught so that the exception has a stack trace; an exception that is only
        /// constructed has none.
        /// </summary>
        private static Exception Thrown(string message)
        {
            try
            {
                throw new InvalidOperationException(message);
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        [Fact]
        public void ErrorsReachGlitchTipOncePerIntervalWithHostTags()
        {
            // Two errors in a row send only the first, and report: false sends nothing. The
            // event's logger is the area, its message is the tagged text, and its tags come from
            // the terminal data.
            var glitchTip = StartGlitchTip();
            KdsLog.Error("Тест", "сбой", Thrown("первый"));
            KdsLog.Error("Тест", "сбой опять", Thrown("второй"));
            KdsLog.Error("Тест", "не отправлять", report: false);

            var sent = WaitFor(() => glitchTip.Events.SingleOrDefault());
            Assert.Equal("Тест", (string)sent["logger"]);
            Assert.Equal("[Тест] сбой", (string)sent["message"]["formatted"]);
            Assert.Equal("System.InvalidOperationException", (string)sent["exception"]["values"][0]["type"]);
            Assert.Equal(("Кафе «Пример»", "1001", "Касса 1"), ((string)sent["tags"]["restaurant"], (string)sent["tags"]["crm_id"], (string)sent["tags"]["terminal"]));
            Thread.Sleep(300);
            Assert.Single(glitchTip.Events);
        }

        [Theory]
        [InlineData(true, "http://127.0.0.1:9/7", "WARN [Старт] DSN для GlitchTip задан неверно")]
        [InlineData(true, "not a uri", "ERROR [Старт] Не удалось настроить отправку ошибок")]
        [InlineData(false, "http://key@127.0.0.1:9/7", "INFO [Старт] Отправка ошибок в GlitchTip выключена")]
        public void BadDsnOrDisabledSettingTurnsReportingOff(bool enabled, string dsn, string line)
        {
            // A DSN without the key part gives a warning, an unparsable one logs an error, and
            // Enabled false is logged as off; reporting stays disabled in all three.
            ErrorReporter.Configure(new Config.ErrorReportingSettings { Enabled = enabled, Dsn = dsn });
            Assert.False(ErrorReporter.IsEnabled);
            Assert.Equal(1, Log.Count(line));
        }

        [Fact]
        public void AtMostSixtyErrorsAnHourAreSent()
        {
            var glitchTip = StartGlitchTip();
            // Called directly, Report sends a burst of 60 of the 61; the hourly cap holds back the
            // 61st, and the pause lets it show up if it were sent.
            for (var i = 0; i < 61; i++)
                ErrorReporter.Report("Тест", "ошибка " + i, null);
            WaitFor(() => glitchTip.Events.Count == 60);
            Thread.Sleep(300);
            Assert.Equal(60, glitchTip.Events.Count);
        }

        [Fact]
        public void StatisticsLogErrorStreaksSlowRequestsAndASummaryPerClient()
        {
            // The function names the client from its key, and a null key shows as ?. Lines appear
            // as calls happen, and each client's summary appears when stats is disposed at the end
            // of using.
            using (var stats = new RequestStats(key => "Экран " + key))
            {
                stats.Record("a", "GET", "/update", 200, 5, false, null);
                // The first 500 opens a streak with one WARN, the repeat is silent, and the next
                // 200 closes it with an INFO. The 429 starts no line of its own but counts in the
                // summary.
                stats.Record("a", "GET", "/update", 500, 5, false, "boom");
                stats.Record("a", "GET", "/update", 500, 5, false, "boom");
                stats.Record("a", "GET", "/update", 200, 5, true, null);
                stats.Record("a", "GET", "/orders", 429, 5, false, null);
                // 2500 ms is logged as slow. The average for client a is (5×5 + 2500) / 6 = 420.8,
                // shown as 420, so the fraction is dropped; the maximum is 2500.
                stats.Record("a", "GET", "/orders", 200, 2500, false, null);
                stats.Record(null, "GET", "/ping", 200, 1, false, null);
            }
            Assert.Equal(new[]
            {
                "WARN [Опрос] Экран a: GET /update начал получать 500 (boom). Дальше такие ответы — только в сводке.",
                "INFO [Опрос] Экран a: GET /update снова отвечает 200.",
                "WARN [Опрос] Экран a: GET /orders обработан за 2500 мс (медленно).",
                "INFO [Опрос] Экран a: за 5 мин 6 запросов (/update 4, /orders 2), с новыми данными 1, ошибки: 429×1, 500×2, ответ в среднем 420 мс, максимум 2500 мс.",
                "INFO [Опрос] Экран ?: за 5 мин 1 запросов (/ping 1), с новыми данными 0, ошибок нет, ответ в среднем 1 мс, максимум 1 мс."
            }, Log.Lines);
        }
    }
}
