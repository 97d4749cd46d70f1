/*
 * Settings are read from the registry first and from app settings second, with nothing cached, so
 * each property access reopens the registry. Collectors and tasks keep their own values, including
 * the last-run timestamp, in a subkey named by their Id. Every write there also records their Name
 * and DisplayName once. Timer, chunk size and timeout settings come only from app settings, with
 * defaults when they are missing or unparsable.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Pelnotec.ONE.Collector
{
    /// <summary>
    /// Reads settings from HKLM\SOFTWARE\Pelnotec\Pelnotec ONE Collector Service, falling back to app
    /// settings, and stores per-collector or per-task values in a subkey named by their Id.
    /// </summary>
    public static class Configuration
    {
        private const string LastRunKey = "LastRun";
        private const string NameKey = "Name";
        private const string DisplayNameKey = "DisplayName";
        private const string BaseKey = "SOFTWARE";
        private const string ApplicationKey = "Pelnotec";
        private const string CollectorKey = "Pelnotec ONE Collector Service";

        /// <summary>
        /// Throws if the setting is missing or is not a GUID, because the Guid constructor rejects
        /// null and malformed text.
        /// </summary>
        public static Guid CompanyId => new Guid(GetValue("CUSTOMERID"));

        public static string CompanyPassword => GetValue("CUSTOMERSECRET");

        public static string EnvironmentName => GetValue("ENVIRONMENTNAME");

        public static DateTime GetLastCollectorRunDateTime(this ICollector collector)
        {
            return GetLastRunDateTime(collector.Id);
        }

        public static void SetLastCollectorRunDateTimeToNow(this ICollector collector)
        {
            // Stored in UTC in the round-trip "o" format, so GetLastRunDateTime can parse it back
            // with its kind preserved.
            collector.WriteCollectorValue(LastRunKey, DateTime.UtcNow.ToString("o"));
        }

        public static DateTime GetLastTaskRunDateTime(this ITask task)
        {
            return GetLastRunDateTime(task.Id);
        }

        public static void SetLastTaskRunDateTimeToNow(this ITask task)
        {
            task.WriteTaskValue(LastRunKey, DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// A missing, blank or unparsable value yields a time five years before now, so a first run
        /// looks back that far. RoundtripKind keeps a stored UTC value as UTC.
        /// </summary>
        public static DateTime GetLastRunDateTime(string id)
        {
            var lastUpdateString = GetValue(LastRunKey, id);
            var isDate = DateTime.TryParse(lastUpdateString, 
                                        null, 
                                        System.Globalization.DateTimeStyles.RoundtripKind, 
                                        out var lastRunDateTime
                                        );

            if(string.IsNullOrWhiteSpace(lastUpdateString) || !isDate)
            {
                return DateTime.UtcNow.AddYears(-5);
            }

            return lastRunDateTime;
        }

        public static void WriteTaskValue(this ITask task, string key, string value)
        {
            WriteValue(key, value, task.Id, task.Name, task.DisplayName);
        }

        public static void WriteCollectorValue(this ICollector collector, string key, string value)
        {
            WriteValue(key, value, collector.Id, collector.Name, collector.DisplayName);
        }

        /// <summary>
        /// Name and DisplayName are written only when they are absent or blank, so a later change
        /// in a plugin's labels does not overwrite the first recorded ones. The requested key is
        /// then written.
        /// </summary>
        static void WriteValue(string key, string value, string id, string name, string displayName)
        {
            if (!HasKey(id, NameKey))
                WriteValue(NameKey, name, id);

            if (!HasKey(id, DisplayNameKey))
                WriteValue(DisplayNameKey, displayName, id);

            WriteValue(key, value, id);
        }

        /// <summary>
        /// A blank value is still returned, but first an empty entry is created under the
        /// collector's subkey so the setting shows up in the registry. Through GetValue, an app
        /// setting with the same key can supply the value.
        /// </summary>
        public static string GetCollectorValue(this ICollector collector, string key)
        {
            var value = GetValue(key, collector.Id);
            if (string.IsNullOrWhiteSpace(value))
            {
                collector.EnsureRegistryEntry(key);
            }

            return value;
        }

        public static string GetTaskValue(this ITask task, string key)
        {
            var value = GetValue(key, task.Id);
            if (string.IsNullOrWhiteSpace(value))
            {
                task.EnsureRegistryEntry(key);
            }

            return value;
        }

        /// <summary>
        /// Writes the default only when the key is absent or blank; an existing non-blank value is
        /// never replaced.
        /// </summary>
        public static void EnsureRegistryEntry(this ITask task, string key, string value = "")
        {
            if (HasTaskKey(task, key))
                return;

            task.WriteTaskValue(key, value);
        }

        public static void EnsureRegistryEntry(this ICollector collector, string key, string value = "")
        {
            if (HasCollectorKey(collector, key))
                return;

            collector.WriteCollectorValue(key, value);
        }

        /// <summary>
        /// Returns milliseconds for a whole number of minutes. An unset or non-integer value such
        /// as "2.5" falls back to 1 minute, or 60000.
        /// </summary>
        public static double TasksTimerInterval
        {
            get
            {
                if (!int.TryParse(ConfigurationManager.AppSettings["TasksTimerIntervallMinutes"], out var minutes))
                {
                    minutes = 1;
                }

                return minutes * 60 * 1000;
            }
        }

        /// <summary>
        /// Unlike the task interval, this accepts fractions: "2.5" gives 2.5 * 60 * 1000 = 150000
        /// ms, and anything unparsable gives 60000.
        /// </summary>
        public static double CollectorsTimerInterval
        {
            get
            {
                if (!double.TryParse(ConfigurationManager.AppSettings["CollectorsTimerIntervallMinutes"], out var minutes))
                {
                    minutes = 1;
                }

                return minutes * 60 * 1000;
            }
        }

        /// <summary>
        /// Defaults to 100 when unset or not an integer.
        /// </summary>
        public static int UserFilesChunkSize
        {
            get
            {
                if (!int.TryParse(ConfigurationManager.AppSettings["UsersFilesChunkSize"], out var chunkSize))
                {
                    chunkSize = 100;
                }

                return chunkSize;
            }
        }

        /// <summary>
        /// Both parts default to 0, and 0h 0m becomes one hour. A negative hour gives an infinite
        /// timeout whatever the minutes are: Hour -1 with Minutes 30 is infinite, while Hour unset
        /// with Minutes 30 is 30 minutes.
        /// </summary>
        public static TimeSpan APICallTimeout
        {
            get
            {
                if (!int.TryParse(ConfigurationManager.AppSettings["APICallTimeout.Hour"], out var hourSet))
                {
                    hourSet = 0;
                }

                if (!int.TryParse(ConfigurationManager.AppSettings["APICallTimeout.Minutes"], out var minuteSet))
                {
                    minuteSet = 0;
                }

                if (hourSet == 0 && minuteSet == 0)
                {
                    hourSet = 1;
                }

                return hourSet >= 0 ? new TimeSpan(hourSet, minuteSet, 0) : Timeout.InfiniteTimeSpan;
            }
        }

        /// <summary>
        /// Unset or unparsable text reads as false; bool.TryParse accepts true or false in any
        /// letter case.
        /// </summary>
        public static bool WriteCardsToFile
        {
            get
            {
                var writeCardsToFileValue = GetValue("WriteCardsToFile");
                if (string.IsNullOrEmpty(writeCardsToFileValue))
                {
                    return false;
                }

                bool.TryParse(writeCardsToFileValue, out var result);

                return result;
            }
        }

        /// <summary>
        /// Filters only event log output; Logger prints every level when logging to the console.
        /// </summary>
        public static bool LogErrorsOnly
        {
            get
            {
                var logErrorsOnlyValue = GetValue("LogErrorsOnly");
                if (string.IsNullOrEmpty(logErrorsOnlyValue))
                {
                    return false;
                }

                bool.TryParse(logErrorsOnlyValue, out var result);

                return result;
            }
        }

        /// <summary>
        /// Held in memory only, never read from the registry or app settings.
        /// </summary>
        public static bool LogToConsole { get; set; }

        /// <summary>
        /// The registry value is checked first, in the subkey when one is given. If that value is
        /// blank, or any key along the path is missing, the app setting with the same key name is
        /// used and subKey is ignored. Null or empty is returned when neither source has a value.
        /// </summary>
        public static string GetValue(string key, string subKey = null)
        {
            var value = String.Empty;

            // Check Registry
            var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            // The view follows the operating system's bitness, so a 32-bit process still reads the
            // 64-bit hive on a 64-bit system.
            var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);

            var baseKey = localMachineKey.OpenSubKey(BaseKey);
            baseKey = baseKey?.OpenSubKey(ApplicationKey);
            baseKey = baseKey?.OpenSubKey(CollectorKey);

            if (baseKey != null)
            {
                if (!string.IsNullOrWhiteSpace(subKey))
                {
                    baseKey = baseKey.OpenSubKey(subKey);
                }

                value = baseKey?.GetValue(key, string.Empty).ToString();
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            //Check AppSettings
            if (ConfigurationManager.AppSettings.AllKeys.Contains(key))
                value = ConfigurationManager.AppSettings[key];

            return value;
        }

        static bool HasCollectorKey(ICollector collector, string key)
        {
            return HasKey(collector.Id, key);
        }

        static bool HasTaskKey(ITask task, string key)
        {
            return HasKey(task.Id, key);
        }

        /// <summary>
        /// Treats a whitespace-only value the same as a missing one.
        /// </summary>
        static bool HasKey(string id, string key)
        {
            var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            var softwareKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView)
                .OpenSubKey(BaseKey)?.OpenSubKey(ApplicationKey);
            var dataKey = softwareKey?.OpenSubKey(CollectorKey)?.OpenSubKey(id);

            var value = dataKey?.GetValue(key, string.Empty).ToString();
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Opens the existing path for writing and creates only the per-id subkey on demand. When
        /// the application key is missing, nothing is written and no error is raised.
        /// </summary>
        static void WriteValue(string key, string value, string subKey = null)
        {
            var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);

            var baseKey = localMachineKey.OpenSubKey(BaseKey, true);
            baseKey = baseKey?.OpenSubKey(ApplicationKey, true);
            baseKey = baseKey?.OpenSubKey(CollectorKey, true);
            if (!string.IsNullOrWhiteSpace(subKey))
            {
                baseKey = baseKey?.CreateSubKey(subKey);
            }

            baseKey?.SetValue(key, value);
        }
    }
}
