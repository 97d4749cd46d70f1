/*
 * Runs the collector service against the DropFolder collector plug-in and checks what it publishes
 * to the cloud or writes to files. RunFolder prepares a folder with App.config settings, dropped
 * card files and, where needed, the service registry key. Run takes a collector name (empty in the
 * timer test) and what to wait for in the log, and returns that log. OneCloud exposes the cloud
 * server's console lines as Output, and their wording comes from that server's Answer method.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelnotec.ONE.Collector.Tests
{
    public class CollectorTests
    {
        /// <summary>
        /// a.json has one recipient and c.json has none. The DropFolder collector takes each *.json
        /// file written after its last-run time, so both cards are collected in a new run folder.
        /// </summary>
        private static void DropCards(RunFolder run)
        {
            run.Write("Collectors/DropFolder/a.json", "{ \"CardId\": \"c1\", \"SendTo\": [ { \"Email\": \"ann@example.com\" } ] }");
            run.Write("Collectors/DropFolder/c.json", "{ \"CardId\": \"c3\" }");
        }

        [Fact]
        public void CollectorTimerPublishesEachCardToOneAndAFailingCardDoesNotStopTheOthers()
        {
            using (var cloud = new OneCloud())
            using (var run = new RunFolder())
            {
                run.Setting("ENVIRONMENTNAME", cloud.Address);
                DropCards(run);
                // b.json has no CardId, so the cloud answers 400 with "a card needs a CardId" and
                // the publisher's WebClient throws. c1 and c3 must still arrive in whatever order
                // Directory.GetFiles lists the files.
                run.Write("Collectors/DropFolder/b.json", "{ \"ActionType\": \"Action1\" }");

                // c1's line shows action Action1 although a.json sets none, because the enum's
                // default value is serialized by name. c3 has no SendTo, so its null token is not
                // a JArray and the cloud counts 0 recipients.
                var output = run.Run("", x => new[] { "card c1 action Action1 to 1: ann@example.com", "card c3", "needs a CardId" }.All(cloud.Output.Contains));

                Assert.Contains("Sending card [c1] action : [Action1] to : [ann@example.com]", output);
                // The cloud's 400 answer reaches the service log as the WebException's message.
                Assert.Contains("(400) Bad Request", output);
            }
        }

        [Fact]
        public void SingleRunByNameWritesTheCardsToFilesAndAnotherNameRunsNoCollector()
        {
            using (var run = new RunFolder())
            {
                run.Setting("WriteCardsToFile", "true");
                DropCards(run);

                // No collector has the Name Other, so nothing is published and, although
                // WriteCardsToFile is set, no Cards folder is created.
                var output = run.Run("Other", "[END] Single instance");
                Assert.DoesNotContain("Publishing cards for collector", output);
                Assert.False(Directory.Exists(run["Cards"]));

                // Name matching ignores case, so dropFOLDER selects DropFolder. Its cards go into
                // a folder named by its Id, as a single .txt file with one JSON card per line.
                run.Run("dropFOLDER", "[END] Single instance");
                var lines = File.ReadAllLines(Directory.GetFiles(run["Cards", "Drop Folder Collector"], "*.txt").Single());
                // The card IDs are sorted because the file enumeration order is not fixed.
                Assert.Equal(new[] { "c1", "c3" }, lines.Select(x => (string)JObject.Parse(x)["CardId"]).OrderBy(x => x));
            }
        }

        [Fact]
        public void ThrowingCollectorIsSkippedAndAFailedRunsCardsAreCollectedAgain()
        {
            using (var run = new RunFolder())
            {
                // The later runs depend on DropFolder's last-run time being kept between runs, and
                // that needs the service key.
                run.CreateServiceKey();
                run.Setting("WriteCardsToFile", "true");
                run.Write("Collectors/DropFolder/a.json", "{ \"CardId\": \"c1\" }");
                // A plain file named Cards stands where the cards folder must go, so writing
                // DropFolder's cards throws an IOException.
                run.Write("Cards", "a file where the cards folder goes, so writing them throws");
                var source = run.Write("Failing.cs", "using System.Collections.Generic; using System.ComponentModel.Composition; using Pelnotec.ONE.CardPublisher; using Pelnotec.ONE.Collector; "
                    + "[Export(typeof(ICollector))] public class Failing : ICollector { public string Id { get { return \"Failing\"; } } public string DisplayName { get { return Id; } } public string Name { get { return Id; } } "
                    + "public List<CardRouting> CollectCards() { throw new System.InvalidOperationException(\"Failing collector throws\"); } public void AfterCardsCollected() { } }");
                // mcs resolves the -r libraries and the -out path against the run folder, which is
                // its working directory, so the new collector lands in Collectors beside
                // DropFolder.
                using (var mcs = Process.Start(new ProcessStartInfo("mcs", $"-target:library -r:System.ComponentModel.Composition.dll -r:Pelnotec.ONE.Collector.dll -r:Pelnotec.ONE.CardPublisher.dll -out:Collectors/Failing.Collector.dll \"{source}\"") { WorkingDirectory = run.Dir, UseShellExecute = false }))
                {
                    mcs.WaitForExit();
                }

                // Both collectors throw, so whatever their order one of them runs after the other threw.
                var output = run.Run("", "Failing collector throws", "IOException");
                Assert.Contains("Publishing cards for collector : [Failing]", output);
                Assert.Contains("Publishing cards for collector : [DropFolder]", output);

                // With the blocking file gone, one DropFolder run writes c1 again because the
                // failed run left DropFolder's last-run time unchanged. That run does move it
                // forward, so the next run finds no newer file.
                File.Delete(run["Cards"]);
                Assert.Contains("Writing card [c1]", run.Run("DropFolder", "[END] Single instance"));
                Assert.DoesNotContain("Writing card [c1]", run.Run("DropFolder", "[END] Single instance"));
            }
        }
    }
}
