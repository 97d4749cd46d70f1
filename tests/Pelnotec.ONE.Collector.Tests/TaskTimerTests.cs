/*
 * These end-to-end tests run the collector in console mode inside a RunFolder, then check its
 * printed output and the files left on disk. The first test writes task definition JSON under
 * Tasks. It checks that file cleanup deletes only files that match, are old and belong to an
 * enabled definition. The second feeds bad input to two tasks and checks that all three tasks
 * still report running. Each Run waits for texts marking task completion before sending Enter.
 */
using System;
using System.IO;
using Xunit;

namespace Pelnotec.ONE.Collector.Tests
{
    public class TaskTimerTests
    {
        [Fact]
        public void ConsoleRunCleansOnlyFilesPastTheRetentionOfEnabledDefinitionsAndStopsOnEnter()
        {
            using (var run = new RunFolder())
            {
                var oldFile = run.Write("logs/old.log", "old");
                var newFile = run.Write("logs/new.log", "new");
                var otherLog = run.Write("logs/other.txt", "old, other pattern");
                var disabledOld = run.Write("kept/old.log", "old, disabled definition");
                foreach (var file in new[] { oldFile, otherLog, disabledOld })
                    File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-40));
                // Only old.log is both past retention and matches *.log in this enabled folder;
                // other.txt is old but fails the pattern.
                run.Write("Tasks/FileCleaner_logs.json", $"{{ \"Enabled\": true, \"FilePattern\": \"*.log\", \"FileTargetFolder\": \"{run["logs"]}\", \"FileRetentionDays\": 30 }}");
                // Same pattern and age in "kept", but disabled, so kept/old.log must survive.
                run.Write("Tasks/FileCleaner_off.json", $"{{ \"Enabled\": false, \"FilePattern\": \"*.log\", \"FileTargetFolder\": \"{run["kept"]}\", \"FileRetentionDays\": 30 }}");

                var output = run.Run("", "Finished Cleaning files", "Collectors finished loading.");

                Assert.Contains("* Pelnotec ONE Collector *", output);
                Assert.Contains("Running task : [Pelnotec.One.GroupSync.Task]", output);
                Assert.Contains("Running task : [Pelnotec.ONE.CsvGroupSync.Task]", output);
                Assert.Contains($"Removing File : {oldFile}", output);
                // Printed only after the Enter that Run sends.
                Assert.Contains("The Collector service has completed and is shutting down.", output);
                Assert.False(File.Exists(oldFile));
                Assert.True(File.Exists(newFile));
                Assert.True(File.Exists(otherLog));
                Assert.True(File.Exists(disabledOld));
            }
        }

        [Fact]
        public void ThrowingTaskDoesNotStopTheOthers()
        {
            using (var run = new RunFolder())
            {
                // Two of the three tasks throw, so whatever the load order one of them runs before
                // another task.
                run.Write("Tasks/CsvGroupSyncSettings.json", "{ not json");
                // The target folder is never created, so cleanup fails with
                // DirectoryNotFoundException.
                run.Write("Tasks/FileCleaner_missing.json", $"{{ \"Enabled\": true, \"FilePattern\": \"*\", \"FileTargetFolder\": \"{run["missing"]}\", \"FileRetentionDays\": 1 }}");

                // Waits for the working task's message and both exception names before sending
                // Enter.
                var output = run.Run("", "Writing group sync settings", "JsonReaderException", "DirectoryNotFoundException");

                Assert.Contains("Running task : [Pelnotec.One.GroupSync.Task]", output);
                Assert.Contains("Running task : [Pelnotec.ONE.CsvGroupSync.Task]", output);
                Assert.Contains("Running task : [Pelnotec.ONE.FileCleanup.Task]", output);
                Assert.Contains("JsonReaderException", output);
                Assert.Contains("DirectoryNotFoundException", output);
            }
        }
    }
}
