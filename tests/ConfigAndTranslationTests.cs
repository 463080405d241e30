/*
 * Tests the settings file and the Fluent translations. Config is built straight against the shared
 * configs directory, and the file is rewritten between constructions to check defaults, partial
 * settings and broken JSON. TranslationService is tested on a hand-made message context and on
 * each language file embedded as a resource.
 */
using System.IO;
using System.Reflection;
using Fluent.Net;
using KitchenDisplaySystem.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KitchenDisplaySystem.Tests
{
    // J4 the settings file, and the translations J1 loads.
    public class ConfigAndTranslationTests : PluginTest
    {
        private string ConfigFile => Path.Combine(ConfigsDir, "KitchenDisplaySystem.config.json");

        [Fact]
        public void SettingsAreReadFromTheConfigsDirectoryAndWrittenWithDefaultsWhenMissing()
        {
            // The test reads the file right after this first Config, so constructing one must
            // write it when it is absent; reporting is on by default.
            var config = new Config();
            Assert.Equal(30, (int)JObject.Parse(File.ReadAllText(ConfigFile))["IikoServer"]["TimeoutSeconds"]);
            Assert.True(config.data.ErrorReporting.Enabled);

            // A partial file changes only the keys it names, so RecipeCacheMaxEntries keeps its
            // default of 300.
            File.WriteAllText(ConfigFile, "{ \"IikoServer\": { \"ServerUrl\": \"http://back-office:8080\" }, \"ErrorReporting\": { \"Enabled\": false } }");
            config = new Config();
            Assert.Equal("http://back-office:8080", config.data.IikoServer.ServerUrl);
            Assert.False(config.data.ErrorReporting.Enabled);
            Assert.Equal(300, config.data.IikoServer.RecipeCacheMaxEntries);
        }

        [Theory]
        [InlineData("{ \"IikoServer\": ")]
        [InlineData("null")]
        public void MalformedOrNullJsonGivesDefaultsAndLeavesTheFile(string content)
        {
            // Both an unfinished object and the literal null fall back to defaults, such as
            // TimeoutSeconds 30 and an empty Dsn, and the file is not rewritten.
            File.WriteAllText(ConfigFile, content);
            var config = new Config();
            Assert.Equal(30, config.data.IikoServer.TimeoutSeconds);
            Assert.Equal("", config.data.ErrorReporting.Dsn);
            Assert.Equal(content, File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void TranslationFillsArgumentsAndFallsBackToTheKeyPastNullContexts()
        {
            // UseIsolating off keeps Fluent from wrapping each placeable in Unicode isolation
            // marks, so results compare as plain strings; AddMessages returns the parse errors,
            // and none are expected.
            var context = new MessageContext("en", new MessageContextOptions { UseIsolating = false });
            Assert.Empty(context.AddMessages(new StringReader("# comment\nhello = Port { $port } of { $plugin }")));
            // The null context comes first and must be passed over; Args takes name and value
            // pairs, here plugin → KDS and port → 4400.
            var l10n = new TranslationService(new MessageContext[] { null, context });

            Assert.Equal("Port 4400 of KDS", l10n.GetString("hello", TranslationService.Args("plugin", "KDS", "port", "4400")));
            // An unknown key gives the key itself, and so does any lookup when every context is
            // null.
            Assert.Equal("missing-key", l10n.GetString("missing-key"));
            Assert.Equal("hello", new TranslationService(new MessageContext[] { null }).GetString("hello"));
        }

        [Theory]
        [InlineData("en")]
        [InlineData("uk")]
        [InlineData("ru")]
        public void EachShippedLanguageParsesAndHoldsEveryKey(string lang)
        {
            // Each language file is a byte array behind the nonpublic static Resources property
            // named like en_ftl.
            var bytes = (byte[])typeof(Resources).GetProperty(lang + "_ftl", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var context = new MessageContext(lang, new MessageContextOptions { UseIsolating = false });
            Assert.Empty(context.AddMessages(new StreamReader(new MemoryStream(bytes))));

            var l10n = new TranslationService(new[] { context });
            var args = TranslationService.Args("plugin", "KDS", "port", "4400", "script", "C:\\KDS-ports.cmd");
            // These messages must use $plugin; the two notifications must hold plugin, port and
            // script path in that order, and the doubled backslashes in the pattern match the
            // single one in the path.
            foreach (var key in new[] { "plbtn-qr", "plbtn-ip", "window-qr-title" })
                Assert.Contains("KDS", l10n.GetString(key, args));
            foreach (var key in new[] { "notification-port-access-denied", "notification-port-busy" })
                Assert.Matches("KDS.*4400.*C:\\\\KDS-ports.cmd", l10n.GetString(key, args));
            // Keys that take no arguments must exist in every language, since a missing one would
            // come back as the key.
            foreach (var key in new[] { "window-ip-title", "window-qr-close" })
                Assert.NotEqual(key, l10n.GetString(key));
        }
    }
}
