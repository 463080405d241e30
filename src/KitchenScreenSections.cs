/*
 * Decides which restaurant sections to hide because their kitchen screen is switched off. The
 * flags come from reading section entities in the cash register's local SQLite database. Get
 * caches the flags per section under a lock: a good result is reused for one minute, while a
 * failure gives null for five minutes. Hidden turns the flags into a set of section ids and logs
 * only when that set changes. The SQLite connection type is found through reflection, so no
 * reference to that library is needed at compile time.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace KitchenDisplaySystem
{
    // Признак кухонного экрана отделения (Resto.CashServer.Data.RestaurantSection,
    // поле IsKitchen) читаем прямо из внутренней базы кассы.
    // Если чтение по какой-то причине не удалось — других источников нет, поэтому
    // показываем все отделения, как и без этой настройки.
    internal static class KitchenScreenSections
    {
        /// <summary>
        /// A successful read is reused for one minute. After a failure, Get returns null for five
        /// minutes before trying again.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan FailureRetry = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Matches the flag whatever the letter case and with spaces allowed around true. Any other
        /// content counts as false.
        /// </summary>
        private static readonly Regex IsKitchenTrue = new Regex(@"<isKitchen>\s*true\s*</isKitchen>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly object Sync = new object();
        private const string SectionEntityType = "Resto.CashServer.Data.RestaurantSection";

        /// <summary>
        /// Starts at MinValue so the first Get always reads the database.
        /// </summary>
        private static DateTime _nextReadUtc = DateTime.MinValue;
        private static IReadOnlyDictionary<Guid, bool> _cached;
        private static string _lastError;
        private static Type _connectionType;
        private static string _lastHiddenLog;

        // Id -> признак кухонного экрана. null: отделения не прочитаны — показываем всё.
        public static IReadOnlyDictionary<Guid, bool> Get()
        {
            // The whole check-and-read runs under Sync, so at most one database read happens at a
            // time and other callers wait for its result.
            lock (Sync)
            {
                if (DateTime.UtcNow < _nextReadUtc)
                {
                    return _cached;
                }
                try
                {
                    _cached = Read();
                    _nextReadUtc = DateTime.UtcNow + CacheTtl;
                    // Recovery after a failure is logged once, and the error text is reset.
                    if (_lastError != null)
                    {
                        KdsLog.Info("Отделения", "Признак кухонного экрана снова читается из базы кассы.");
                        _lastError = null;
                    }
                }
                catch (Exception e)
                {
                    // Null tells Hidden to show every section.
                    _cached = null;
                    _nextReadUtc = DateTime.UtcNow + FailureRetry;
                    var message = e.GetType().Name + ": " + e.Message;
                    // A warning is written only when the error text changes, so the same failure
                    // is not logged again every five minutes.
                    if (message != _lastError)
                    {
                        KdsLog.Warn("Отделения", "Не удалось прочитать признак кухонного экрана из базы кассы, показываем все отделения. " + message);
                        _lastError = message;
                    }
                }
                return _cached;
            }
        }

        // Отделения плана, у которых признак явно выключен. Отделение, которого
        // в базе нет, показываем.
        public static HashSet<Guid> Hidden(IEnumerable<(Guid Id, string Name)> hostSections)
        {
            var hidden = new HashSet<Guid>();
            var flags = Get();
            var sections = hostSections.ToList();
            // Sections are hidden only if at least one host section is explicitly marked as a
            // kitchen. For example, with flags A true and B false and host sections A, B and C,
            // only B is hidden, and C is shown because the database has no row for it. If no host
            // section is true, nothing is hidden.
            if (flags != null && sections.Any(s => flags.TryGetValue(s.Id, out var isKitchen) && isKitchen))
            {
                foreach (var section in sections)
                {
                    if (flags.TryGetValue(section.Id, out var isKitchen) && !isKitchen)
                    {
                        hidden.Add(section.Id);
                    }
                }
            }

            // Hidden names are joined in host-section order. An empty string means nothing is
            // hidden.
            var hiddenNames = string.Join(", ", sections.Where(s => hidden.Contains(s.Id)).Select(s => s.Name));
            // Sync also guards _lastHiddenLog, so the info line is written only when the hidden
            // list changes.
            lock (Sync)
            {
                if (hiddenNames != _lastHiddenLog)
                {
                    KdsLog.Info("Отделения", hiddenNames.Length > 0
                        ? "Кухонный экран выключен в отделениях: " + hiddenNames + " — их блюда не показываем."
                        : "Показываем все отделения.");
                    _lastHiddenLog = hiddenNames;
                }
            }
            return hidden;
        }

        private static Dictionary<Guid, bool> Read()
        {
            // The database path sits under the current user's roaming application data folder.
            var dbPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "iiko", "CashServer", "EntitiesStorage", "Entities", "entities.db");
            if (!File.Exists(dbPath))
            {
                throw new FileNotFoundException("Нет базы кассы " + dbPath);
            }

            var result = new Dictionary<Guid, bool>();
            // Opens the connection read-only, without pooling, with a five-second timeout, and
            // fails if the file is missing.
            using (var connection = (DbConnection)Activator.CreateInstance(GetConnectionType(),
                "Data Source=" + dbPath + ";Read Only=True;Pooling=False;FailIfMissing=True;Default Timeout=5;"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The type name is passed as a parameter, not put into the SQL text.
                    command.CommandText = "SELECT Id, Xml FROM Entities WHERE Type = @type";
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@type";
                    parameter.Value = SectionEntityType;
                    command.Parameters.Add(parameter);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows whose Id is null or not a GUID are skipped.
                            if (reader.IsDBNull(0) || !Guid.TryParse(reader.GetValue(0).ToString(), out var id))
                            {
                                continue;
                            }
                            var xml = reader.IsDBNull(1) ? "" : reader.GetValue(1).ToString();
                            // A null Xml counts as false. If an Id appears twice, the later row
                            // wins.
                            result[id] = IsKitchenTrue.IsMatch(xml);
                        }
                    }
                }
            }
            // An empty result is treated as a failure, so Get returns null and all sections are
            // shown.
            if (result.Count == 0)
            {
                throw new InvalidDataException("В базе кассы нет отделений " + SectionEntityType);
            }
            return result;
        }

        // Тип подключения берём из уже загруженной сборки фронта либо грузим её из папки
        // фронта — так плагину не нужна ссылка на System.Data.SQLite.dll в проекте сборки.
        private static Type GetConnectionType()
        {
            // The type is found once and then reused. This runs only from Read, which Get calls
            // under Sync.
            if (_connectionType != null)
            {
                return _connectionType;
            }
            // Prefers an assembly the front has already loaded, so a second copy is not loaded
            // from disk.
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "System.Data.SQLite");
            if (assembly == null)
            {
                var path = FindFrontSqlite();
                if (path == null)
                {
                    throw new FileNotFoundException("Не найдена System.Data.SQLite.dll в папке фронта");
                }
                assembly = Assembly.LoadFrom(path);
            }
            // Passing true makes a missing type throw, and Get turns that into the failure path.
            _connectionType = assembly.GetType("System.Data.SQLite.SQLiteConnection", true);
            return _connectionType;
        }

        // Ищем библиотеку от папки сборки плагина, базовой папки домена и папки процесса,
        // поднимаясь не более чем на четыре уровня вверх.
        private static string FindFrontSqlite()
        {
            var candidates = new List<string>();
            try
            {
                // If a start folder cannot be determined, that folder is simply skipped.
                candidates.Add(Path.GetDirectoryName(typeof(KitchenScreenSections).Assembly.Location));
            }
            catch
            {
            }
            candidates.Add(AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                candidates.Add(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName));
            }
            catch
            {
            }
            // Null or empty start folders are ignored. The first folder that holds the file wins,
            // in the order they were added.
            foreach (var folder in candidates.Where(s => !string.IsNullOrEmpty(s)))
            {
                var directory = new DirectoryInfo(folder);
                // Checks four directories per start folder: the folder itself, then up to three
                // parents. The search stops early at the filesystem root.
                for (var i = 0; directory != null && i < 4; i++, directory = directory.Parent)
                {
                    var candidate = Path.Combine(directory.FullName, "System.Data.SQLite.dll");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }
    }
}
