/*
 * Checks the group sync task. It reads groups and deleted users from each user-reader plug-in,
 * posts groups to the cloud and deletes users there, as directed by Tasks/GroupSyncSettings.json.
 * The tests use the JsonDirectory reader, fed by WriteDirectory. Sync edits the settings file,
 * runs the task timer until the worker writes LastGroupSyncEnd back, and returns the new settings.
 * Results are counted in the cloud server's console lines, and the groups that server keeps in
 * memory carry over between syncs within one test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelnotec.ONE.Collector.Tests
{
    public class GroupSyncTests
    {
        /// <summary>
        /// g1 has two members and g2 has one. When a group is posted, its Timestamp becomes the
        /// sync date that the cloud stores for it.
        /// </summary>
        private const string TwoGroups = "{ \"ExternalId\": \"g1\", \"Name\": \"Sales\", \"Timestamp\": \"2026-01-01T10:00:00Z\", \"Members\": [ \"ann@example.com\", \"bob@example.com\" ] },"
            + "{ \"ExternalId\": \"g2\", \"Name\": \"Support\", \"Timestamp\": \"2026-01-02T10:00:00Z\", \"Members\": [ \"cy@example.com\" ] }";

        private static void WriteDirectory(RunFolder run, string groups, string users = "")
        {
            // The reader reads Directory.json beside its assembly in Tasks/UserReaders. The user
            // list defaults to empty.
            run.Write("Tasks/UserReaders/Directory.json", $"{{ \"Groups\": [ {groups} ], \"Users\": [ {users} ] }}");
        }

        /// <summary>
        /// Runs the task timer once with the settings file changed as given, and returns the
        /// settings that the worker wrote back.
        /// </summary>
        private static JObject Sync(RunFolder run, Action<JObject> change = null)
        {
            // LastGroupSyncEnd is removed so that Written returns null until the worker records a
            // fresh end time. Other keys, such as ForceSyncTime or TestMode, carry over into later
            // syncs.
            var file = run["Tasks", "GroupSyncSettings.json"];
            var settings = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            settings.Remove("LastGroupSyncEnd");
            change?.Invoke(settings);
            File.WriteAllText(file, settings.ToString());
            run.Run("", x => Written(file) != null);
            return Written(file);
        }

        private static JObject Written(string file)
        {
            try
            {
                var settings = JObject.Parse(File.ReadAllText(file));
                // A missing or non-date LastGroupSyncEnd means this sync has not finished yet.
                return settings["LastGroupSyncEnd"]?.Type == JTokenType.Date ? settings : null;
            }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException)
            {
                // A settings file that is still being written may be locked or hold partial JSON;
                // both cases count as not yet written.
                return null;
            }
        }

        private static int Calls(OneCloud cloud, string call)
        {
            // Counts the call's literal text in all cloud lines. Callers end a path with a space
            // so that g1 does not also count longer paths that start with g1.
            return Regex.Matches(cloud.Output, Regex.Escape(call)).Count;
        }

        [Fact]
        public void SyncPostsNewerGroupsAndDeletesUsersDeletedSinceTheLastRun()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                run.CreateServiceKey();
                // ann has a deletion time and bob has none, so only ann's deletion is sent.
                WriteDirectory(run, TwoGroups, "{ \"Email\": \"ann@example.com\", \"DeletedAt\": \"2026-01-05T00:00:00Z\" }, { \"Email\": \"bob@example.com\" }");

                var settings = Sync(run);

                Assert.Contains("POST /api/v2/groupsync/external/g1 -> 200 group g1 Sales with 2 emails, sync date \"2026-01-01T10:00:00Z\"", cloud.Output);
                Assert.Contains("POST /api/v2/groupsync/external/g2 -> 200", cloud.Output);
                // ann belongs only to g1, so the cloud removes her from 1 group.
                Assert.Contains("DELETE /api/v2/groupsync/user/ann@example.com -> 200 user ann@example.com removed from 1 groups", cloud.Output);
                Assert.DoesNotContain("user/bob@example.com", cloud.Output);
                // The worker records when the sync began and ended, and the start must not come
                // after the end.
                Assert.True(settings["LastGroupSyncStart"].Value<DateTime>() <= settings["LastGroupSyncEnd"].Value<DateTime>());
                // The service key exists, so the worker's LastRun is kept in Mono's registry file
                // below the run folder.
                Assert.Contains("LastRun", File.ReadAllText(run["registry", "LocalMachine", "software", "pelnotec", "pelnotec one collector service", "one group sync worker", "values.xml"]));

                // The second run skips the groups that the cloud holds at their date and deletes
                // only the users deleted since the first run.
                WriteDirectory(run, TwoGroups.Replace("2026-01-02", "2026-01-03"), $"{{ \"Email\": \"ann@example.com\", \"DeletedAt\": \"2026-01-05T00:00:00Z\" }}, {{ \"Email\": \"cy@example.com\", \"DeletedAt\": \"{DateTime.UtcNow:o}\" }}");
                // cy's deletion time is now, which is after the first run. ann's is unchanged, and
                // g2's Timestamp is one day later. The counts below are totals over both runs.
                Sync(run);

                Assert.Equal(1, Calls(cloud, "POST /api/v2/groupsync/external/g1 "));
                Assert.Equal(2, Calls(cloud, "POST /api/v2/groupsync/external/g2 "));
                Assert.Equal(1, Calls(cloud, "DELETE /api/v2/groupsync/user/ann@example.com"));
                Assert.Equal(1, Calls(cloud, "DELETE /api/v2/groupsync/user/cy@example.com -> 200 user cy@example.com removed from 1 groups"));
            }
        }

        [Fact]
        public void EveryReaderDeletesTheUsersDeletedSinceTheLastRun()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                run.CreateServiceKey();
                // A second reader plug-in: the same reader under another file name.
                File.Copy(run["Tasks", "UserReaders", "JsonDirectory.UserReader.dll"], run["Tasks", "UserReaders", "Second.UserReader.dll"]);
                WriteDirectory(run, "", "{ \"Email\": \"ann@example.com\", \"DeletedAt\": \"2026-01-05T00:00:00Z\" }");

                // There are no groups, so only deletions are sent. Each of the two readers reports
                // ann, which gives two DELETE calls.
                Sync(run);

                Assert.Equal(2, Calls(cloud, "DELETE /api/v2/groupsync/user/ann@example.com"));
            }
        }

        [Fact]
        public void ForcedSyncIsResetAfterTheRunAndTheFilterKeepsOneGroup()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                WriteDirectory(run, TwoGroups);
                // This first sync posts both groups, so the cloud holds their timestamps as sync
                // dates.
                Sync(run);

                // ForceSyncAllGroups makes the task post g2 even though it is unchanged, while
                // GroupIdFilter keeps g1 out. The force flag is reset after the run, but the
                // filter stays.
                var settings = Sync(run, x => { x["ForceSyncAllGroups"] = true; x["GroupIdFilter"] = "g2"; });

                Assert.Equal(1, Calls(cloud, "POST /api/v2/groupsync/external/g1 "));
                Assert.Equal(2, Calls(cloud, "POST /api/v2/groupsync/external/g2 "));
                Assert.False(settings["ForceSyncAllGroups"].Value<bool>());
                Assert.Equal("g2", settings["GroupIdFilter"].Value<string>());
            }
        }

        [Fact]
        public void ForceSyncTimeSyncsOnceADayAndRecordsTheDay()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                WriteDirectory(run, TwoGroups);
                Sync(run);

                // A ForceSyncTime of 00:00 has always passed, so this sync posts every group and
                // records today as LastTimedSyncDate. The next Sync keeps ForceSyncTime but finds
                // today already recorded, so it posts nothing.
                var settings = Sync(run, x => x["ForceSyncTime"] = "00:00");
                Assert.Equal(DateTime.Now.Date, settings["LastTimedSyncDate"].Value<DateTime>());
                Sync(run);

                Assert.Equal(2, Calls(cloud, "POST /api/v2/groupsync/external/g1 "));
                Assert.Equal(2, Calls(cloud, "POST /api/v2/groupsync/external/g2 "));
            }
        }

        [Fact]
        public void TestModeSendsNothingAndLogsThePayloads()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                WriteDirectory(run, TwoGroups, "{ \"Email\": \"ann@example.com\", \"DeletedAt\": \"2026-01-05T00:00:00Z\" }");

                // In test mode nothing reaches the cloud, and each group's payload is written to
                // Tasks/Logs as ExternalId_*.json with its Emails.
                Sync(run, x => { x["TestMode"] = true; x["LogSyncPaylodInTestMode"] = true; });

                Assert.DoesNotContain("POST", cloud.Output);
                Assert.DoesNotContain("DELETE", cloud.Output);
                var payload = JObject.Parse(File.ReadAllText(Directory.GetFiles(run["Tasks", "Logs"], "g1_*.json").Single()));
                Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, payload["Emails"].Values<string>());
                Assert.Single(Directory.GetFiles(run["Tasks", "Logs"], "g2_*.json"));
            }
        }

        [Fact]
        public void CleanGroupsDeletesTheCloudGroupsThatTheReaderNoLongerHasAndIsReset()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                WriteDirectory(run, TwoGroups);
                Sync(run);
                // Keeps only the first group object: the text up to and including g1's closing
                // brace.
                WriteDirectory(run, TwoGroups.Substring(0, TwoGroups.IndexOf("},") + 1));
                // CleanGroups in test mode sends no DELETE to the cloud.
                Sync(run, x => { x["CleanGroups"] = true; x["TestMode"] = true; });
                Assert.DoesNotContain("DELETE", cloud.Output);

                // TestMode is set back to false because Sync keeps the previous settings. The
                // clean then lists the cloud's groups, deletes g2, which the reader no longer has,
                // and resets CleanGroups.
                var settings = Sync(run, x => { x["CleanGroups"] = true; x["TestMode"] = false; });

                Assert.Contains("GET /api/v2/groupsync/external/groups -> 200 [\"g1\",\"g2\"]", cloud.Output);
                Assert.Contains("DELETE /api/v2/groupsync/external/g2 -> 200 group g2 deleted", cloud.Output);
                Assert.DoesNotContain("DELETE /api/v2/groupsync/external/g1", cloud.Output);
                Assert.False(settings["CleanGroups"].Value<bool>());
            }
        }
    }
}
