/*
 * Discovers collector plugins at run time and sends the cards they produce either to local files
 * or to the ONE publisher. Collect first composes the plugins into _collectors and only then walks
 * them, so both steps must run in that order on one instance. Errors are caught for the whole run,
 * for each collector and for each card, so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Pelnotec.ONE.CardPublisher;

namespace Pelnotec.ONE.Collector
{
    public class CollectorManager
    {
        readonly Logger _logger = new Logger("CollectorManager");

        /// <summary>
        /// Set by ComposeParts in LoadCollectors to every ICollector export found in the scanned
        /// files.
        /// </summary>
        [ImportMany(typeof(ICollector))]
        private ICollector[] _collectors;

        /// <summary>
        /// A null or empty collectorName runs every loaded collector. Exceptions not handled
        /// further down are logged here and not rethrown, such as a composition error other than a
        /// type load failure.
        /// </summary>
        public void Collect(string collectorName = null)
        {
            try
            {
                LoadCollectors();

                CollectAndPublishCards(collectorName);
            }
            catch (Exception e)
            {
                _logger.Log(e.ToString(), EventLogEntryType.Error);
            }
        }

        private void LoadCollectors()
        {
            // Plugins are looked for only in *.Collector.dll files in a Collectors folder beside
            // the running assembly, not in the working directory.
            var collectorsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Collectors");
            _logger.Log($"Loading collectors at : {collectorsFolder}  ...", EventLogEntryType.Information);

            try
            {
                var directoryCatalog = new DirectoryCatalog(collectorsFolder,
                    "*.Collector.dll");
                var container = new CompositionContainer(directoryCatalog);
                container.ComposeParts(this);

                foreach (var filePath in directoryCatalog.LoadedFiles)
                {
                    _logger.Log($"Looked at [{filePath}] for collectors", EventLogEntryType.Information);
                }

                foreach (var collector in _collectors)
                {
                    _logger.Log($"Loaded collector : Id [{collector.Id}] Name: [{collector.Name}] DisplayName : [{collector.DisplayName}] ", EventLogEntryType.Information);
                }
            }
            catch (ReflectionTypeLoadException reflectionTypeLoadException)
            {
                // Type load errors are logged together with each loader exception, and loading
                // still reports that it finished.
                _logger.Log(reflectionTypeLoadException.ToString(), EventLogEntryType.Error);
                foreach (var loadError in reflectionTypeLoadException.LoaderExceptions)
                {
                    _logger.Log(loadError.ToString(), EventLogEntryType.Error);
                }
            }

            _logger.Log("Collectors finished loading.", EventLogEntryType.Information);
        }

        private void CollectAndPublishCards(string collectorName)
        {
            // Names are compared ignoring case, so "mail" selects a collector named "Mail" but not
            // one named "Mailbox". ToArray fixes the selection before any collector runs.
            var collectorsQuery = _collectors.Where(x => string.IsNullOrEmpty(collectorName) || string.Equals(x.Name, collectorName, StringComparison.CurrentCultureIgnoreCase));
            foreach (var collector in collectorsQuery.ToArray())
            {
                try
                {
                    _logger.Log($"Publishing cards for collector : [{collector.Name}] Display Name: [{collector.DisplayName}] ID : [{collector.Id}]", EventLogEntryType.Information);

                    var collectorCards = collector.CollectCards();

                    // Read again for each collector, so a registry change can switch the output
                    // mode in the middle of a run.
                    if (Configuration.WriteCardsToFile)
                    {
                        WriteCardsToFile(collector.Id, collectorCards);
                    }
                    else
                    {
                        PublishCards(collectorCards);
                    }

                    // Reached only if collecting and the write or publish step did not throw.
                    // Per-card failures are caught inside those methods and do not prevent this
                    // call.
                    collector.AfterCardsCollected();
                }
                catch (Exception e)
                {
                    _logger.Log(e.ToString(), EventLogEntryType.Error);
                }
            }
        }

        private void WriteCardsToFile(string collectorId, IEnumerable<CardRouting> collectorCards)
        {
            // Each call writes a new file, named by a fresh GUID, under a Cards folder in a
            // subfolder named by the collector Id.
            var filesPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Cards", collectorId);
            if (!Directory.Exists(filesPath))
            {
                Directory.CreateDirectory(filesPath);
            }

            filesPath = Path.Combine(filesPath, $"{Guid.NewGuid()}.txt");

            _logger.Log($"Writing cards to file : [{filesPath}]", EventLogEntryType.Information);

            using (var streamWriter = new StreamWriter(filesPath))
            {
                foreach (var cardRouting in collectorCards)
                {
                    try
                    {
                        _logger.Log($"Writing card [{cardRouting.CardId}]", EventLogEntryType.Information);
                        // One JSON document per line; a card that fails is logged and skipped.
                        streamWriter.WriteLine(cardRouting.ToJson());
                    }
                    catch (Exception e)
                    {
                        _logger.Log(e.ToString(), EventLogEntryType.Error);
                    }
                }
            }
        }

        private void PublishCards(IEnumerable<CardRouting> collectorCards)
        {
            _logger.Log($"Sending cards to ONE @ [{Configuration.EnvironmentName}]", EventLogEntryType.Information);
            // One publisher is built per batch. CompanyId throws if the configured id is not a
            // GUID, which ends this collector's attempt before any card is sent and skips
            // AfterCardsCollected.
            var publisher = new Publisher(Configuration.CompanyPassword, Configuration.CompanyId, Configuration.EnvironmentName);
            foreach (var cardRouting in collectorCards)
            {
                try
                {
                    _logger.Log(cardRouting.SendTo != null
                        ? $"Sending card [{cardRouting.CardId}] action : [{cardRouting.ActionType}] to : [{string.Join(" ; ", cardRouting.SendTo.Select(x => x.Email))}]"
                        : $"Sending card [{cardRouting.CardId}] action : [{cardRouting.ActionType}]", EventLogEntryType.Information);

                    // Each card is sent on its own, so a failure is logged and the next card is
                    // still tried.
                    publisher.PublishCard(cardRouting);
                }
                catch (Exception e)
                {
                    _logger.Log(e.ToString(), EventLogEntryType.Error);
                }
            }
        }
    }
}
