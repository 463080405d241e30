/*
 * Keeps the plugin's settings as a ConfigData tree that is stored as indented JSON in the host's
 * configs directory. The constructor calls Load and, if Load throws, calls Save so the current
 * defaults are written to disk. Load replaces malformed or null JSON with defaults without
 * throwing, so in that case the file is not rewritten.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace KitchenDisplaySystem
{
	public sealed class Config
	{
		public class ConfigData
		{
			public int VirtualDevicesCount { get; set; }

			public IikoServerSettings IikoServer { get; set; } = new IikoServerSettings();

			public ErrorReportingSettings ErrorReporting { get; set; } = new ErrorReportingSettings();

			/// <summary>
			/// This is a public field, not a property; Json.NET still reads and writes it, and it
			/// keeps DateTime.MinValue when the key is absent.
			/// </summary>
			public DateTime LastLicenseServerResponseDateTime = DateTime.MinValue;
		}

		public class IikoServerSettings
		{
			public const string DefaultLogin = "kds";

			public const string DefaultPassword = "kds";

			public string ServerUrl { get; set; } = "";

			public string Login { get; set; } = "";

			public string Password { get; set; } = "";

			public int TimeoutSeconds { get; set; } = 30;

			public int RecipeCacheMaxEntries { get; set; } = 300;
		}

		public class ErrorReportingSettings
		{
			public bool Enabled { get; set; } = true;

			public string Dsn { get; set; } = "";
		}

		private const string ConfigFileName = "KitchenDisplaySystem.config.json";

		private static string ConfigFilePath =>
			Path.GetFullPath(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName));

		public ConfigData data = new ConfigData();

		public Config()
		{
			// Resolving the path here, before the try, lets a failure to get the configs directory
			// escape the constructor instead of leading to Save.
			_ = ConfigFilePath;
			try
			{
				Load();
			}
			catch (Exception)
			{
				Save();
			}
		}

		public void Load()
		{
			try
			{
				KdsLog.Info("Настройки", "Загрузка настроек плагина из " + ConfigFilePath);
				using (FileStream fileStream = new FileStream(ConfigFilePath, FileMode.Open, FileAccess.Read))
				{
					using (StreamReader streamReader = new StreamReader(fileStream))
					{
						string value = streamReader.ReadToEnd();
						try
						{
							// Json.NET returns null for an empty file or a literal null, which the
							// check below turns into defaults.
							data = JsonConvert.DeserializeObject<ConfigData>(value);
							if (data == null)
							{
								KdsLog.Warn("Настройки", "Конфигурационный файл содержит null данные. Используются настройки по умолчанию.");
								data = new ConfigData();
							}
						}
						catch (JsonException ex)
						{
							KdsLog.Error("Настройки", "Ошибка в JSON файла настроек плагина, используются настройки по умолчанию", ex);
							data = new ConfigData();
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (ex is FileNotFoundException)
				{
					KdsLog.Info("Настройки", "Файла настроек ещё нет — будет создан с настройками по умолчанию.");
				}
				else
				{
					KdsLog.Error("Настройки", "Не удалось загрузить настройки плагина, используются настройки по умолчанию", ex);
				}
				// Any failure, including a missing file, becomes a plain Exception so the
				// constructor falls back to Save; the original exception is only logged.
				throw new Exception("Can't load configuration from " + ConfigFilePath);
			}
		}

		public void Save()
		{
			// Serialization runs outside the try, so its errors reach the caller, while file
			// errors are only logged; FileMode.Create truncates an existing file.
			string value = JsonConvert.SerializeObject(data, Formatting.Indented);
			try
			{
				KdsLog.Info("Настройки", "Сохранение настроек плагина в " + ConfigFilePath);
				using (Stream stream = new FileStream(ConfigFilePath, FileMode.Create))
				{
					using (StreamWriter streamWriter = new StreamWriter(stream))
					{
						streamWriter.Write(value);
						streamWriter.Flush();
					}
				}
			}
			catch (Exception ex)
			{
				KdsLog.Error("Настройки", "Ошибка сохранения настроек плагина", ex);
			}
		}
	}
}
