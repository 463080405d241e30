/*
 * The plugin entry point the Front host creates. The constructor picks a language, loads Fluent
 * messages from embedded resources, builds the config, sets up error reporting and process-wide
 * exception logging, then starts the buttons and the kitchen socket server. Dispose undoes all of
 * this in reverse order.
 */
using Fluent.Net;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;

namespace KitchenDisplaySystem
{
    [PluginLicenseModuleId(19011701)]
    public class KitchenDisplaySystemPlugin : IFrontPlugin
    {
        public const string PLUGIN_NAME = "KitchenDisplaySystem";
        public const int SOCKET_PORT = 4400;
        public const int EXTERNAL_MODULE_ID = 82077018;

        /// <summary>
        /// These are the languages with embedded message resources. Any other host culture keeps
        /// the default from settings.
        /// </summary>
        private string[] LOCALES = new string[] { "en","uk", "ru" };
        private string locale = Properties.Settings.Default.DEFAULT_LOCALE;

        public TranslationService l10n;
        public Config config;
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public KitchenDisplaySystemPlugin()
        {
            KdsLog.Info("Старт", "Initializing KitchenDisplaySystem");

            // This takes the parent of the host culture, for example ru from ru-RU, so regional
            // variants match the language list.
            var hostCulture = PluginContext.Operations.GetHostTerminalSettings().Culture.Parent.ToString();
            if (Array.IndexOf(LOCALES, hostCulture) != -1)
            {
                locale = hostCulture;
            }
            // When the resource is missing or unreadable, GetMessages returns null, and that value
            // is passed to TranslationService as it is.
            var messages = GetMessages(locale);
            l10n = new TranslationService(new MessageContext[] { messages });
            config = new Config();
            ErrorReporter.Configure(config.data.ErrorReporting);

            // These handlers are process-wide, and Dispose removes them.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            KdsLog.Info("Старт",
                $"Плагин KDS {KdsLog.PluginVersion}, язык {locale}, " +
                $"подробный лог {(KdsLog.Verbose ? "включён" : "выключен")}.");

            // The stack makes Dispose release these in reverse: first the socket server, then the
            // buttons.
            subscriptions.Push(new PluginButtons(l10n));
            subscriptions.Push(new KitchenSocketServer(l10n, config));
        }

        /// <summary>
        /// This returns the first IPv4 address in the host's DNS entry, in list order. If the
        /// machine has none, it throws.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        private static MessageContext GetMessages(string lang)
        {
            // Looks for a non-public static property on the generated resources class named after
            // the language, for example ru_ftl.
            PropertyInfo messageResource = typeof(Properties.Resources).GetProperty(lang + "_ftl", BindingFlags.NonPublic | BindingFlags.Static);
            if (messageResource != null)
            {
                if (messageResource.GetValue(null, null) is byte[] messageBytes)
                {
                    using (var memoryStream = new MemoryStream(messageBytes))
                    using (var sr = new StreamReader(memoryStream))
                    {
                        // UseIsolating false means Fluent does not wrap inserted values in
                        // bidirectional isolation marks.
                        var options = new MessageContextOptions { UseIsolating = false };
                        MessageContext messageContext = new MessageContext(lang, options);
                        // Each parse error is logged, but the message context is still returned
                        // with whatever messages did parse.
                        var errors = messageContext.AddMessages(sr);

                        foreach (var e in errors)
                        {
                            KdsLog.Error("Старт", e.Message);
                        }
                        return messageContext;
                    }
                }
                else
                {
                    KdsLog.Error("Старт", $"Ресурс {lang}_ftl не является файлом.");
                }
            }
            else
            {
                KdsLog.Error("Старт", $"Ресурс {lang}_ftl не найден.");
            }
            return null;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            KdsLog.Error("Ошибка", $"Необработанное исключение в процессе плагина (завершение процесса: {e.IsTerminating})", e.ExceptionObject as Exception);
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            KdsLog.Error("Ошибка", "Необработанное исключение в фоновой задаче", e.Exception);
            // Marks the exception as observed, so the runtime does not escalate it after logging.
            e.SetObserved();
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            // A RemotingException is ignored so the remaining items still get disposed. Any other
            // exception leaves the loop and propagates.
            while (subscriptions.Any())
            {
                var subscription = subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                { }
            }
            KdsLog.Info("Старт", "KitchenDisplaySystem stopped");
        }
    }
}
