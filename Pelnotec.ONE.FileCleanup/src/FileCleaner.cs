/*
 * Deletes old files according to JSON rules stored beside the assembly, and is exported to MEF as
 * an ITask. Run first loads every FileCleaner_*.json rule through GetFileCleanerSettings and skips
 * disabled ones. For each remaining rule it lists the files matching the pattern in the target
 * folder. It then deletes those whose UTC creation time is at or before now minus the retention
 * days.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using Pelnotec.ONE.Collector;

namespace Pelnotec.ONE.FileCleanup
{
    [Export(typeof(ITask))]
    public class FileCleaner : ITask
    {
        private readonly Logger _logger = new Logger("File Cleaner");

        public string Id => "Pelnotec File Cleaner";
        public string DisplayName => "Pelnotec ONE File Cleaner";
        public string Name => GetType().Assembly.GetName().Name;

        public void Run()
        {
            _logger.Log("Cleaning files ...", EventLogEntryType.Information);

            foreach (var settings in GetFileCleanerSettings())
            {
                if (!settings.Enabled)
                {
                    continue;
                }

                // Only the target folder itself is searched; subfolders are not scanned.
                var files = Directory.GetFiles(settings.FileTargetFolder, settings.FilePattern);
                // Negating the days moves the cutoff into the past: retention 7 at noon UTC on the
                // 10th gives noon on the 3rd, and a file created exactly then is still deleted.
                var maxDateForFile = DateTime.UtcNow.AddDays(settings.FileRetentionDays * -1);
                // The query is lazy, so each FileInfo is built and filtered as the loop below
                // enumerates it.
                var filesToCleanup =
                    from file in files
                    let fileInfo = new FileInfo(file)
                    where fileInfo.CreationTimeUtc <= maxDateForFile
                    select fileInfo;

                foreach (var fileInfo in filesToCleanup)
                {
                    _logger.Log(
                        $"Removing File : {fileInfo.FullName} - UTC Create Time : {fileInfo.CreationTimeUtc}",
                        EventLogEntryType.Information);

                    fileInfo.Delete();
                }
            }

            _logger.Log("Finished Cleaning files", EventLogEntryType.Information);
        }

        private IEnumerable<FileCleanerSettings> GetFileCleanerSettings()
        {
            _logger.Log("Getting file cleaner definitions ...", EventLogEntryType.Information);

            string directory = Path.GetDirectoryName(GetType().Assembly.Location);
            // Without a resolvable assembly folder no rules load, so Run deletes nothing.
            if (string.IsNullOrWhiteSpace(directory))
            {
                return new FileCleanerSettings[0];
            }

            var files = Directory.GetFiles(directory, "FileCleaner_*.json");
            var settingsList = new List<FileCleanerSettings>();

            foreach (var file in files)
            {
                _logger.Log($"Found : {file}", EventLogEntryType.Information);

                var fileContents = File.ReadAllText(file);
                var settings = JsonConvert.DeserializeObject<FileCleanerSettings>(fileContents);
                settingsList.Add(settings);
            }

            _logger.Log("Done loading file cleaner definitions", EventLogEntryType.Information);

            return settingsList;
        }
    }
}
