/*
 * Sends plugin errors as Sentry-format JSON events to the store endpoint of a GlitchTip project.
 * Configure must succeed first: it turns the DSN into the store URL and auth header, creates the
 * shared HttpClient and collects host tags, and until storeUri is set Report does nothing. Report
 * fingerprints each error, lets ShouldSend apply the per-error interval and the hourly cap under
 * one lock, builds the payload with BuildEvent and BuildFrames, and posts it on a thread-pool task
 * through SendAsync. Failures on this path are logged or swallowed and never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace KitchenDisplaySystem
{
	// Отправка ошибок в GlitchTip (протокол Sentry, точка `store`).
	// Без DSN или при `Enabled = false` отправка выключена.
	internal static class ErrorReporter
	{
		public const string DefaultDsn = "https://YOUR_PUBLIC_KEY@errors.example/2";

		// Общий потолок отправок за час.
		private const int MaxPerHour = 60;

		// Одинаковая ошибка отправляется не чаще раза в этот интервал.
		private static readonly TimeSpan SameErrorInterval = TimeSpan.FromMinutes(10.0);

		private static readonly object Sync = new object();

		/// <summary>
		/// Fingerprints map to their last send time; entries are overwritten but not removed.
		/// </summary>
		private static readonly Dictionary<string, DateTime> LastSentByFingerprint = new Dictionary<string, DateTime>();

		/// <summary>
		/// Send times in arrival order, so the oldest is at the front and is dequeued once it is
		/// more than an hour old.
		/// </summary>
		private static readonly Queue<DateTime> SentTimes = new Queue<DateTime>();

		private static HttpClient httpClient;

		private static Uri storeUri;

		private static string authHeader;

		// Теги хоста: ресторан и терминал собираются один раз в `Configure` и прикладываются
		// к каждому событию.
		private static Dictionary<string, string> hostTags = new Dictionary<string, string>();

		public static bool IsEnabled => storeUri != null;

		// Настраивает отправку по `ErrorReporting`. Пустой DSN заменяется на `DefaultDsn`,
		// `Enabled = false` выключает отправку.
		public static void Configure(Config.ErrorReportingSettings settings)
		{
			try
			{
				// A null settings object counts as enabled with DefaultDsn, because
				// settings?.Enabled == false is false for null.
				string dsn = (string.IsNullOrWhiteSpace(settings?.Dsn) ? DefaultDsn : settings.Dsn.Trim());
				if (settings?.Enabled == false || string.IsNullOrWhiteSpace(dsn))
				{
					KdsLog.Info("Старт", "Отправка ошибок в GlitchTip выключена (нет DSN или ErrorReporting.Enabled = false).");
					return;
				}
				Uri uri = new Uri(dsn);
				string publicKey = uri.UserInfo.Split(':')[0];
				string projectId = uri.AbsolutePath.Trim('/').Split('/').Last();
				if (string.IsNullOrEmpty(publicKey) || string.IsNullOrEmpty(projectId))
				{
					KdsLog.Warn("Старт", "DSN для GlitchTip задан неверно, отправка ошибок выключена.");
					return;
				}
				// Adds TLS 1.2 to the process-wide protocol set without removing the ones already
				// enabled.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				httpClient = new HttpClient
				{
					Timeout = TimeSpan.FromSeconds(10.0)
				};
				storeUri = new Uri(uri.Scheme + "://" + uri.Authority + "/api/" + projectId + "/store/");
				authHeader = "Sentry sentry_version=7, sentry_client=kds-plugin/" + KdsLog.PluginVersion + ", sentry_key=" + publicKey;
				hostTags = CollectHostTags();
				KdsLog.Info("Старт", "Ошибки отправляются в GlitchTip: " + uri.Host + ", проект " + projectId + ".");
			}
			catch (Exception ex)
			{
				// Clearing storeUri keeps reporting off even if the failure came after it was
				// assigned.
				storeUri = null;
				KdsLog.Error("Старт", "Не удалось настроить отправку ошибок в GlitchTip", ex, report: false);
			}
		}

		// Принимает ошибку из `KdsLog.Error`: повторы и превышение потолка отбрасываются,
		// отправка идёт в фоне, собственные исключения глушатся.
		public static void Report(string area, string message, Exception ex)
		{
			if (!IsEnabled)
			{
				return;
			}
			try
			{
				// The fingerprint is area, exception type and the method of the throwing frame;
				// the message is used only when there is no exception, so one exception thrown
				// with varying texts counts as one error.
				string fingerprint = area + "|" + ex?.GetType().FullName + "|" + FirstFrame(ex) + "|" + ((ex == null) ? message : "");
				if (!ShouldSend(fingerprint))
				{
					return;
				}
				string payload = BuildEvent(area, message, ex);
				// The payload is built on the caller's thread, so the timestamp reflects the
				// moment of reporting; the send task is not awaited.
				Task.Run(() => SendAsync(payload));
			}
			catch
			{
			}
		}

		private static bool ShouldSend(string fingerprint)
		{
			DateTime utcNow = DateTime.UtcNow;
			lock (Sync)
			{
				DateTime lastSent;
				// The comparison is strict: an error sent at 12:00 is dropped at 12:09 and allowed
				// again from 12:10 if the hourly cap permits.
				if (LastSentByFingerprint.TryGetValue(fingerprint, out lastSent) && utcNow - lastSent < SameErrorInterval)
				{
					return false;
				}
				// Old entries are pruned first so the count covers only the last hour.
				while (SentTimes.Count > 0 && utcNow - SentTimes.Peek() > TimeSpan.FromHours(1.0))
				{
					SentTimes.Dequeue();
				}
				// At 60 sends within the hour every report is refused, new fingerprints included,
				// until the oldest send ages out.
				if (SentTimes.Count >= MaxPerHour)
				{
					return false;
				}
				// Both records change only when a send is allowed, so dropped reports neither
				// extend the interval nor count toward the cap.
				LastSentByFingerprint[fingerprint] = utcNow;
				SentTimes.Enqueue(utcNow);
				return true;
			}
		}

		// Событие формата Sentry: `message` и, если есть исключение, `exception.values`
		// с цепочкой вложенных исключений; `in_app` отмечает кадры плагина.
		private static string BuildEvent(string area, string message, Exception ex)
		{
			var sentryEvent = new Dictionary<string, object>
			{
				["event_id"] = Guid.NewGuid().ToString("N"),
				["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
				["level"] = "error",
				["platform"] = "csharp",
				["logger"] = area,
				["release"] = "kds-plugin@" + KdsLog.PluginVersion,
				["environment"] = "production",
				["server_name"] = Environment.MachineName,
				["message"] = new Dictionary<string, object>
				{
					["formatted"] = "[" + area + "] " + message
				},
				["tags"] = new Dictionary<string, string>(hostTags)
				{
					["area"] = area
				}
			};
			if (ex != null)
			{
				var values = new List<object>();
				// At most five exceptions are taken, from the outer one inward; Reverse then puts
				// the innermost first and the outermost last.
				for (Exception current = ex; current != null && values.Count < 5; current = current.InnerException)
				{
					values.Add(new Dictionary<string, object>
					{
						["type"] = current.GetType().FullName,
						["value"] = current.Message,
						["stacktrace"] = new Dictionary<string, object>
						{
							["frames"] = BuildFrames(current)
						}
					});
				}
				values.Reverse();
				sentryEvent["exception"] = new Dictionary<string, object>
				{
					["values"] = values
				};
				// The full ToString text keeps inner exceptions beyond the five listed and their
				// stack traces.
				sentryEvent["extra"] = new Dictionary<string, object>
				{
					["full"] = ex.ToString()
				};
			}
			return JsonConvert.SerializeObject(sentryEvent);
		}

		private static List<object> BuildFrames(Exception ex)
		{
			var list = new List<object>();
			// GetFrames lists the throwing frame first; the reversed loop puts it last so frames
			// run from oldest call to newest.
			StackFrame[] frames = new StackTrace(ex, fNeedFileInfo: true).GetFrames();
			if (frames == null)
			{
				return list;
			}
			foreach (StackFrame frame in frames.Reverse())
			{
				MethodBase method = frame.GetMethod();
				string module = (method?.DeclaringType?.FullName) ?? "?";
				var frameData = new Dictionary<string, object>
				{
					["function"] = (method?.Name) ?? "?",
					["module"] = module,
					["in_app"] = module.StartsWith("KitchenDisplaySystem", StringComparison.Ordinal)
				};
				string fileName = frame.GetFileName();
				if (!string.IsNullOrEmpty(fileName))
				{
					frameData["filename"] = Path.GetFileName(fileName);
					// File and line are added only when the frame carries a file name, which
					// requires symbol information.
					frameData["lineno"] = frame.GetFileLineNumber();
				}
				list.Add(frameData);
			}
			return list;
		}

		private static string FirstFrame(Exception ex)
		{
			try
			{
				// Frame 0 is the method where the exception was thrown; a null exception or
				// missing frame gives an empty part.
				MethodBase method = (ex == null ? null : new StackTrace(ex, fNeedFileInfo: false).GetFrame(0))?.GetMethod();
				if (method == null)
				{
					return "";
				}
				return (method.DeclaringType?.FullName) + "." + method.Name;
			}
			catch
			{
				return "";
			}
		}

		private static async Task SendAsync(string payload)
		{
			try
			{
				using (var request = new HttpRequestMessage(HttpMethod.Post, storeUri))
				{
					request.Headers.TryAddWithoutValidation("X-Sentry-Auth", authHeader);
					request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
					using (HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false))
					{
						if (!response.IsSuccessStatusCode)
						{
							KdsLog.Warn("Ошибка", string.Format("GlitchTip не принял ошибку: HTTP {0}.", (int)response.StatusCode));
						}
					}
				}
			}
			catch (Exception ex)
			{
				KdsLog.Debug("Ошибка", "Не удалось отправить ошибку в GlitchTip: " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		// Ресторан и терминал кассы; пустые значения отбрасываются.
		private static Dictionary<string, string> CollectHostTags()
		{
			var tags = new Dictionary<string, string>();
			try
			{
				var hostRestaurant = PluginContext.Operations.GetHostRestaurant();
				tags["restaurant"] = hostRestaurant?.Name;
				if (hostRestaurant != null)
				{
					if (hostRestaurant.CrmId.HasValue)
					{
						tags["crm_id"] = hostRestaurant.CrmId.ToString();
					}
				}
			}
			catch
			{
			}
			try
			{
				tags["terminal"] = PluginContext.Operations.GetHostTerminal()?.Name;
			}
			catch
			{
			}
			// Names that are null because the restaurant or terminal is absent, or whose lookup
			// threw, leave no tag.
			return tags.Where(t => !string.IsNullOrEmpty(t.Value)).ToDictionary(t => t.Key, t => t.Value);
		}
	}
}
