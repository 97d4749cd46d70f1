/*
 * Checks how Configuration resolves settings, and how tasks store per-Id registry values and
 * last-run times through extension methods. The tests use Mono's file-backed registry in a
 * temporary folder chosen when the class is first used. Dispose removes the SOFTWARE\Pelnotec tree
 * after every test, so each test starts without the service key unless it creates one. Values not
 * found in the registry are expected to be the test run's app settings.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Pelnotec.ONE.Collector.Tests
{
    public class ConfigurationTests : IDisposable
    {
        private const string ServiceKey = @"SOFTWARE\Pelnotec\Pelnotec ONE Collector Service";

        private class SampleTask : ITask
        {
            public string Id => "Sample Task";
            public string DisplayName => "Sample Task Display";
            public string Name => "Sample.Task";
            public void Run() { }
        }

        /// <summary>
        /// A new Guid for each process run keeps registry files left by earlier runs out of these
        /// tests.
        /// </summary>
        static ConfigurationTests()
        {
            // Mono keeps HKLM in files below this folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "one-registry-" + Guid.NewGuid().ToString("N")));
        }

        public void Dispose()
        {
            // Passing false means a missing tree raises no error, since some tests never create
            // the key.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Pelnotec", false);
        }

        [Fact]
        public void RegistryValueWinsOverAppSettingUnlessBlank()
        {
            // With no registry key, EnvironmentName comes from the app setting.
            Assert.Equal("http://app-setting", Configuration.EnvironmentName);

            using (var key = Registry.LocalMachine.CreateSubKey(ServiceKey))
            {
                // A blank registry value counts as missing and falls back to the app setting; a
                // non-blank value replaces it.
                key.SetValue("ENVIRONMENTNAME", " ");
                Assert.Equal("http://app-setting", Configuration.EnvironmentName);

                key.SetValue("ENVIRONMENTNAME", "http://registry");
                Assert.Equal("http://registry", Configuration.EnvironmentName);
            }
        }

        [Fact]
        public void PerIdValuesAndLastRunRoundTripBelowAnExistingKey()
        {
            // Only the service key is created here. The task's own subkey below it appears with
            // the first write.
            Registry.LocalMachine.CreateSubKey(ServiceKey).Dispose();
            var task = new SampleTask();

            Assert.True(string.IsNullOrEmpty(task.GetTaskValue("Folder")));
            task.WriteTaskValue("Folder", "/data");
            task.SetLastTaskRunDateTimeToNow();

            Assert.Equal("/data", task.GetTaskValue("Folder"));
            // The last run is read back as UTC and must fall within the past minute.
            var lastRun = task.GetLastTaskRunDateTime();
            Assert.Equal(DateTimeKind.Utc, lastRun.Kind);
            Assert.InRange(lastRun, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // The per-task subkey is named by Id, not by Name, and the write also stores Name and
            // DisplayName in it.
            using (var key = Registry.LocalMachine.OpenSubKey(ServiceKey + @"\Sample Task"))
            {
                Assert.Equal("Sample.Task", key.GetValue("Name"));
                Assert.Equal("Sample Task Display", key.GetValue("DisplayName"));
            }
        }

        [Fact]
        public void PerIdValuesAreSkippedWithoutTheServiceKey()
        {
            var task = new SampleTask();

            // Without the service key these writes change nothing and create no key.
            task.WriteTaskValue("Folder", "/data");
            task.SetLastTaskRunDateTimeToNow();

            Assert.True(string.IsNullOrEmpty(task.GetTaskValue("Folder")));
            // With no stored value, the last run reads as five years before now, give or take a
            // minute.
            Assert.InRange(task.GetLastTaskRunDateTime(), DateTime.UtcNow.AddYears(-5).AddMinutes(-1), DateTime.UtcNow.AddYears(-5));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pelnotec"));
        }

        [Fact]
        public void MissingSettingsGiveTheDefaults()
        {
            // These are the defaults when neither the app settings nor the registry set the
            // values.
            Assert.Equal(60000, Configuration.TasksTimerInterval);
            Assert.Equal(60000, Configuration.CollectorsTimerInterval);
            Assert.Equal(100, Configuration.UserFilesChunkSize);
            Assert.Equal(TimeSpan.FromHours(1), Configuration.APICallTimeout);
            Assert.False(Configuration.WriteCardsToFile);
        }
    }
}
