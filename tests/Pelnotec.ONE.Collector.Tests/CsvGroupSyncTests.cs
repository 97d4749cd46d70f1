/*
 * Checks the CSV import task. Files dropped in Tasks/ImportFiles are uploaded in one multipart
 * POST to the cloud's groupsync/csv call and kept as backups, and then welcome cards are sent to
 * the imported users. The cloud server answers the upload with each part's file name and line
 * count. The tests compare those counts with the file sizes and the UsersFilesChunkSize setting.
 * Backups finds the copies that the task leaves beside the originals.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Pelnotec.ONE.Collector.Tests
{
    public class CsvGroupSyncTests
    {
        /// <summary>
        /// The data is a header row plus count users with no trailing newline, so the file has
        /// count + 1 lines; Users(250) gives 251.
        /// </summary>
        private static string Users(int count)
        {
            return "FirstName,LastName,Email\n" + string.Join("\n", Enumerable.Range(1, count).Select(i => $"First{i},Last{i},user{i}@example.com"));
        }

        /// <summary>
        /// Returns files that start with name and end with suffix plus .csv, but not the original
        /// file itself. The suffix -Error picks out the backups of a failed upload.
        /// </summary>
        private static string[] Backups(RunFolder run, string name, string suffix = "")
        {
            return Directory.GetFiles(run["Tasks", "ImportFiles"], $"{name}*{suffix}.csv").Where(x => Path.GetFileName(x) != $"{name}.csv").ToArray();
        }

        [Fact]
        public void RunUploadsThePresentFilesKeepsTheBackupsAndSendsWelcomeCardsInBatches()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                // 1000 is above the 250 users, so the whole users file goes up in one upload.
                run.Setting("UsersFilesChunkSize", "1000");
                run.Write("Tasks/ImportFiles/groups.csv", "ExternalId,Name\ng1,Group one\ng2,Group two");
                run.Write("Tasks/ImportFiles/userstosync.csv", Users(250));
                // This is the welcome card template; the task replaces {newid} in its CardId for
                // each card.
                run.Write("Tasks/ImportFiles/cards/welcome.json", "{ \"CardId\": \"welcome-{newid}\" }");

                var output = run.Run("", "Batch of 50 users", "Finished Cleaning files");

                // The cloud counts the lines in each multipart part: 3 for groups.csv and 251 for
                // userstosync.csv.
                Assert.Contains("POST /api/v2/groupsync/csv -> 200 {\"groups.csv\":3,\"userstosync.csv\":251}", cloud.Output);
                Assert.Contains("Response message : {\"groups.csv\":3,\"userstosync.csv\":251}", output);
                Assert.Single(Backups(run, "groups"));
                Assert.Single(Backups(run, "userstosync"));
                Assert.False(File.Exists(run["Tasks", "ImportFiles", "groups.csv"]));
                // 250 users sent in cards of at most 100 recipients give three cards, with 100,
                // 100 and 50 recipients.
                var cards = cloud.Output.Split('\n').Where(x => x.Contains("POST /api/v2/cards")).ToArray();
                Assert.Equal(3, cards.Length);
                Assert.Contains("action Action1 to 100: user1@example.com ; user2@example.com", cards[0]);
                Assert.Contains("to 100: user101@example.com", cards[1]);
                Assert.Contains("to 50: user201@example.com", cards[2]);
                // The header's third column is Email, so finding no recipient named Email shows
                // that the header row was not sent.
                Assert.DoesNotContain("Email", cards[0]);
                Assert.DoesNotContain("{newid}", cards[0]);
                // Word 5 of "POST /api/v2/cards -> 200 card <CardId> ..." is the CardId. Three
                // distinct IDs show that {newid} gave each batch a new one.
                Assert.Equal(3, cards.Select(x => x.Split(' ')[5]).Distinct().Count());
            }
        }

        [Fact]
        public void UserFilesOverTheChunkSizeLeaveTheRestForTheNextRun()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                // With a chunk size of 2, userstodelete.csv (a header and 4 users, 5 lines)
                // uploads 2 lines and keeps 3 for the next run. usersrolestosync.csv goes up whole
                // at 5 lines and is removed.
                run.Setting("UsersFilesChunkSize", "2");
                run.Write("Tasks/ImportFiles/userstodelete.csv", Users(4));
                run.Write("Tasks/ImportFiles/usersrolestosync.csv", Users(4));

                run.Run("", "Import files successfully sent.");

                Assert.Contains("{\"userstodelete.csv\":2,\"usersrolestosync.csv\":5}", cloud.Output);
                // The lines left are users 2 to 4 with no header, and the backup holds only the 2
                // lines that were uploaded.
                Assert.Equal(new[] { "user2@example.com", "user3@example.com", "user4@example.com" },
                    File.ReadAllLines(run["Tasks", "ImportFiles", "userstodelete.csv"]).Select(x => x.Split(',')[2]));
                Assert.Equal(2, File.ReadAllLines(Backups(run, "userstodelete").Single()).Length);
                Assert.False(File.Exists(run["Tasks", "ImportFiles", "usersrolestosync.csv"]));
            }
        }

        [Fact]
        public void FailedUploadMarksTheBackupsWithError()
        {
            using (var run = new RunFolder())
            {
                // Nothing listens at the App.config's ENVIRONMENTNAME in this run.
                run.Setting("ENVIRONMENTNAME", "http://127.0.0.1:9");
                run.Write("Tasks/ImportFiles/groupmembers.csv", "g1,ann@example.com");
                run.Write("Tasks/ImportFiles/userstosync.csv", Users(1));

                // The refused connection makes the upload fail with an HttpRequestException.
                var output = run.Run("", "Finished Cleaning files", "Writing group sync settings", "HttpRequestException");

                // Both files are backed up with the -Error suffix and the originals are removed,
                // so the folder holds only the two backups.
                Assert.Single(Backups(run, "groupmembers", "-Error"));
                Assert.Single(Backups(run, "userstosync", "-Error"));
                Assert.Equal(2, Directory.GetFiles(run["Tasks", "ImportFiles"]).Length);
            }
        }
    }
}
