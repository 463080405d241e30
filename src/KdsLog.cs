/*
 * Writes log lines through the Front API log, putting the area tag in square brackets before each
 * message. Every write runs inside a catch-all, so a failing log never throws into the caller.
 * Error can also pass the problem on to ErrorReporter.
 */
using Resto.Front.Api;
using System;

namespace KitchenDisplaySystem
{
    // Обёртка над журналом Front API. Каждая строка помечается своим тегом области.
    // Запись не должна ронять работу KDS.
    internal static class KdsLog
    {
        /// <summary>
        /// Marked volatile so that a change made on another thread is seen right away by Debug.
        /// </summary>
        public static volatile bool Verbose;
        public static string PluginVersion { get; } = GetPluginVersion();

        public static void Info(string area, string message)
        {
            Safe(() => PluginContext.Log.Info(Format(area, message)));
        }

        public static void Debug(string area, string message)
        {
            // Подробные сообщения пишем только при отладочном режиме.
            if (Verbose)
            {
                Safe(() => PluginContext.Log.Info(Format(area, "(подробно) " + message)));
            }
        }

        public static void Warn(string area, string message)
        {
            Safe(() => PluginContext.Log.Warn(Format(area, message)));
        }

        /// <summary>
        /// When an exception is given, its full ToString text, including the stack trace, goes on a
        /// new line. Reporting happens even if the log write itself failed, and callers switch it
        /// off with report: false.
        /// </summary>
        public static void Error(string area, string message, Exception ex = null, bool report = true)
        {
            var text = Format(area, message);
            if (ex != null) text += Environment.NewLine + ex;
            Safe(() => PluginContext.Log.Error(text));

            if (report)
            {
                ErrorReporter.Report(area, message, ex);
            }
        }

        private static string Format(string area, string message) => $"[{area}] {message}";

        /// <summary>
        /// Swallows every exception from the write, so logging cannot break the caller.
        /// </summary>
        private static void Safe(Action write)
        {
            try
            {
                write();
            }
            catch
            {
            }
        }

        private static string GetPluginVersion()
        {
            try
            {
                // ToString(3) keeps three version parts, for example 1.10.0 from 1.10.0.0. If
                // reading the version fails, the result is "?".
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch
            {
                return "?";
            }
        }
    }
}
