/*
 * Turns HTTP listener start failures into log messages and, for two recognised causes, a
 * notification on the front's screen. A caller creates one reporter per retry loop, calls Failed
 * after each failed attempt and calls Started after a successful one. Between calls the reporter
 * keeps the last reason text and a repeat count. Reasons are compared as whole strings, so any
 * change in the text counts as a new reason and is reported in full again.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using Resto.Front.Api;
using KitchenDisplaySystem.Properties;

namespace KitchenDisplaySystem
{
    /// <summary>
    /// Сообщает о неудачных запусках HTTP-сервера плагина: каждую новую причину — сразу
    /// (при нехватке прав или занятом порте — ещё и уведомлением на кассе), повторы той же
    /// причины — лишь раз в <see cref="RemindEveryAttempts"/> попыток.
    /// </summary>
    internal sealed class ListenerFailureReporter
    {
        /// <summary>
        /// These values are compared with HttpListenerException.ErrorCode in Describe.
        /// </summary>
        private const int ErrorAccessDenied  = 5;
        private const int ErrorSharingViolation = 32;
        private const int ErrorAlreadyExists = 183;
        /// <summary>
        /// With the caller's 5-second retry, 60 repeats produce a reminder about every five
        /// minutes.
        /// </summary>
        private const int RemindEveryAttempts = 60;

        public const string PortsScriptName = "KDS-ports.cmd";

        public static string PortsScriptPath
            => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                            ?? AppDomain.CurrentDomain.BaseDirectory,
                            PortsScriptName);

        /// <summary>
        /// Produces the quoted script path followed by both plugin ports, ready to run from an
        /// administrator prompt.
        /// </summary>
        public static string PortsScriptCommand
            => $"\"{PortsScriptPath}\" {Settings.Default.SOCKET_PORT} {KitchenStaticFileServer.StaticPort}";

        private readonly string area;
        private readonly int    port;
        private readonly TranslationService l10n;

        /// <summary>
        /// Null means no failure has occurred since construction or since the last Started.
        /// </summary>
        private string lastReason;
        /// <summary>
        /// Counts repeats of lastReason after its first report, so the number of failed attempts is
        /// repeats + 1.
        /// </summary>
        private int   repeats;

        public ListenerFailureReporter(string area, int port, TranslationService l10n)
        {
            this.area = area;
            this.port = port;
            this.l10n = l10n;
        }

        /// <summary>Сбоя не было, но раньше он был — считаю это выздоровлением.</summary>
        public void Started()
        {
            // For example, three failures with the same reason leave repeats at 2, and the log
            // then reports 3 attempts.
            if (lastReason != null)
                KdsLog.Info(area, $"Порт {port} открыт после {repeats + 1} неудачных попыток, сервер работает.");
            lastReason = null;
            repeats    = 0;
        }

        public void Failed(Exception ex)
        {
            var reason = Describe(ex, out var notificationKey);

            // A new reason resets the count and is logged at once. Causes that also get a
            // notification are logged with report off.
            if (reason != lastReason)
            {
                lastReason = reason;
                repeats    = 0;
                KdsLog.Error(area, reason, ex, report: notificationKey == null);
                if (notificationKey != null)
                    Notify(notificationKey);
                return;
            }

            repeats++;
            // Warnings fire when repeats reaches 60, 120 and so on, and report 61, 121, …
            // attempts.
            if (repeats % RemindEveryAttempts == 0)
                KdsLog.Warn(area, $"Порт {port} всё ещё не открыт ({repeats + 1} попыток подряд, повтор каждые 5 с). {reason}");
        }

        private string Describe(Exception ex, out string notificationKey)
        {
            notificationKey = null;

            // Any exception that is not an HttpListenerException gets a generic text with its
            // message and no notification.
            if (!(ex is HttpListenerException hex))
                return $"Сервер на порту {port} не запустился, повтор через 5 с: {ex.Message}";

            switch (hex.ErrorCode)
            {
                case ErrorAccessDenied:
                    notificationKey = "notification-port-access-denied";
                    return $"Нет прав открыть порт {port}: Windows не даёт обычному пользователю слушать http://*:{port}/. "
                         + "Один раз запустите от администратора " + PortsScriptCommand + " (или запускайте iikoFront от администратора). "
                         + "Перезапускать кассу после скрипта не нужно — плагин сам откроет порт в течение 5 с.";

                case ErrorSharingViolation:
                case ErrorAlreadyExists:
                    notificationKey = "notification-port-busy";
                    return $"Порт {port} занят другой программой или второй копией плагина (код {hex.ErrorCode}). "
                         + $"Закройте её или смените порт (SOCKET_PORT в KitchenDisplaySystemPlugin.dll.config) и разрешите новый порт скриптом {PortsScriptName}.";

                // Unknown codes include the code in the text, so each distinct code counts as a
                // separate reason.
                default:
                    return $"Сервер на порту {port} не запустился (код {hex.ErrorCode}), повтор через 5 с: {hex.Message}";
            }
        }

        private void Notify(string key)
        {
            // If showing the notification fails, the failure is only logged as a warning, so
            // Failed still returns normally.
            try
            {
                // The translated text receives the port and the full script path as arguments.
                PluginContext.Operations.AddNotificationMessage(
                    l10n.GetString(key, TranslationService.Args(
                        "plugin",            KitchenDisplaySystemPlugin.PLUGIN_NAME,
                        "port",   port.ToString(),
                        "script", PortsScriptPath)),
                    KitchenDisplaySystemPlugin.PLUGIN_NAME);
            }
            catch (Exception ex)
            {
                KdsLog.Warn(area, "Не удалось показать уведомление на кассе: " + ex.Message);
            }
        }
    }
}
