// Stand-in for a collector plug-in, which is made outside this product: it collects the CardRouting
// JSON files dropped into its folder since its last run. The folder is its registry value "Folder",
// else DropFolder beside this assembly.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Pelnotec.ONE.CardPublisher;
using Pelnotec.ONE.Collector;

namespace DropFolder.Collector
{
    [Export(typeof(ICollector))]
    public class DropFolderCollector : ICollector
    {
        public string Id => "Drop Folder Collector";
        public string DisplayName => "Drop Folder Collector";
        public string Name => "DropFolder";

        public List<CardRouting> CollectCards()
        {
            var folder = this.GetCollectorValue("Folder");
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "DropFolder");
            }

            var lastRun = this.GetLastCollectorRunDateTime().ToUniversalTime();
            Directory.CreateDirectory(folder);
            return Directory.GetFiles(folder, "*.json")
                .Where(x => File.GetLastWriteTimeUtc(x) > lastRun)
                .Select(x => JsonConvert.DeserializeObject<CardRouting>(File.ReadAllText(x)))
                .ToList();
        }

        public void AfterCardsCollected()
        {
            this.SetLastCollectorRunDateTimeToNow();
        }
    }
}
