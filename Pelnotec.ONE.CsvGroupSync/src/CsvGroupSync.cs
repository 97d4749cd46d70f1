/*
 * Collects up to five fixed-name CSV files from an import folder, gives each found file a unique
 * GUID-suffixed name, and posts them together as one multipart request to the groupsync endpoint.
 * The two user files are split first, so only their first chunk is sent and the rest stays under
 * the original name for a later run. If anything throws, the renamed files get an "-Error" suffix.
 * When no exception occurs, even if the server answers with a failure status, welcome cards from a
 * "cards" subfolder are published in batches to the users in the sent sync file. An optional JSON
 * file beside the assembly can set the import folder.
 */
using Pelnotec.ONE.Collector;
using Pelnotec.ONE.CardPublisher;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Pelnotec.ONE.CsvGroupSync
{
    /// <summary>
    /// Exported through MEF under the ITask contract, so a composition container can discover the
    /// class and call Run.
    /// </summary>
    [Export(typeof(ITask))]
    public class CsvGroupSync : ITask
    {
        public string Id => "ONE CSV Group Sync";
        public string DisplayName => @"Pelnotec ONE CSV Group Sync";
        /// <summary>
        /// Resolves to the simple name of the assembly that contains this class.
        /// </summary>
        public string Name => GetType().Assembly.GetName().Name;

        private readonly Logger _logger = new Logger("ONE CSV Group Sync");

        /// <summary>
        /// Reads the settings file again on every call; only a null FilesPath falls back to the
        /// "ImportFiles" folder beside the executing assembly, so an empty string is used as it is.
        /// </summary>
        private string GetPath()
        {
            var settings = GetSettings();
            return settings.FilesPath ?? Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ImportFiles");
        }

        public void Run()
        {
            _logger.LogInfo($"Starting CSV GroupSync {DateTime.Now.ToShortTimeString()}");
            var path = GetPath();
            _logger.LogInfo($"Looking for import files at : {path}  ...");
            // The FileInfo objects are built before the folder check, so the catch block can pass
            // them to RenameFilesToShowError whatever point the run reached.
            var groupsFile = new FileInfo(Path.Combine(path, "groups.csv"));
            var groupmembersFile = new FileInfo(Path.Combine(path, "groupmembers.csv"));
            var deleteUsersFile = new FileInfo(Path.Combine(path, "userstodelete.csv"));
            var importUsersFile = new FileInfo(Path.Combine(path, "userstosync.csv"));
            var updateUsersRolesFile = new FileInfo(Path.Combine(path, "usersrolestosync.csv"));

            try
            {
                // A missing folder or a folder with none of the five files ends the run before the
                // welcome-card step.
                if (!Directory.Exists(path))
                {
                    _logger.LogInfo($"ImportFiles folder doesn't exist: {path}.  ");
                    return;
                }

                if (!groupsFile.Exists && !groupmembersFile.Exists && !deleteUsersFile.Exists && !importUsersFile.Exists && !updateUsersRolesFile.Exists)
                {
                    _logger.LogInfo($"groups.csv, groupmembers.csv, userstodelete.csv, userstosync.csv and usersrolestosync.csv not found in {path} folder.");
                    return;
                }

                // Moving the file to a GUID-suffixed name, e.g. groups.csv to groups<guid>.csv,
                // frees the original name for the next drop; the reassigned FileInfo makes every
                // later step work on the renamed copy.
                if (groupsFile.Exists)
                {
                    _logger.LogInfo("groups.csv found.");
                    var backupfile = Path.Combine(groupsFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(groupsFile.FullName)}{Guid.NewGuid()}.csv");
                    groupsFile.MoveTo(backupfile);
                    groupsFile = new FileInfo(backupfile);
                }
                if (groupmembersFile.Exists)
                {
                    _logger.LogInfo("groupmembers.csv found.");
                    var backupfile = Path.Combine(groupmembersFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(groupmembersFile.FullName)}{Guid.NewGuid()}.csv");
                    groupmembersFile.MoveTo(backupfile);
                    groupmembersFile = new FileInfo(backupfile);
                }


                if (deleteUsersFile.Exists)
                {
                    _logger.LogInfo("userstodelete.csv found.");
                    var backupfile = Path.Combine(deleteUsersFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(deleteUsersFile.FullName)}{Guid.NewGuid()}.csv");
                    // ChunkFile is used instead of a move, so the backup may hold only the first
                    // UserFilesChunkSize lines while the remainder stays in userstodelete.csv.
                    ChunkFile(deleteUsersFile, backupfile);
                    deleteUsersFile = new FileInfo(backupfile);
                }

                if (importUsersFile.Exists)
                {
                    _logger.LogInfo("userstosync.csv found.");
                    var backupfile = Path.Combine(importUsersFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(importUsersFile.FullName)}{Guid.NewGuid()}.csv");
                    ChunkFile(importUsersFile, backupfile);
                    importUsersFile = new FileInfo(backupfile);
                }

                if (updateUsersRolesFile.Exists)
                {
                    _logger.LogInfo("usersrolestosync.csv found.");
                    var backupfile = Path.Combine(updateUsersRolesFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(updateUsersRolesFile.FullName)}{Guid.NewGuid()}.csv");
                    updateUsersRolesFile.MoveTo(backupfile);
                    updateUsersRolesFile = new FileInfo(backupfile);
                }

                // A new HttpClient is created for each run and disposed when the upload finishes.
                using (var client = new HttpClient())
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        // Each Exists check now refers to the renamed copy, so only files found
                        // above are attached.
                        if (groupsFile.Exists)
                        {
                            // The open file streams belong to the multipart content, which
                            // disposes its parts when its using block ends; an exception inside
                            // the block therefore releases the files before the catch block
                            // renames them.
                            var fileContent = new StreamContent(groupsFile.OpenRead());
                            // The part name and file name keep the original fixed names, not the
                            // GUID names, so the endpoint always receives the same field names.
                            content.Add(fileContent, "groups.csv", "groups.csv");

                        }
                        if (groupmembersFile.Exists)
                        {
                            var fileContent = new StreamContent(groupmembersFile.OpenRead());
                            content.Add(fileContent, "groupmembers.csv", "groupmembers.csv");
                        }

                        if (deleteUsersFile.Exists)
                        {
                            var fileContent = new StreamContent(deleteUsersFile.OpenRead());
                            content.Add(fileContent, "userstodelete.csv", "userstodelete.csv");
                        }
                        if (importUsersFile.Exists)
                        {
                            var fileContent = new StreamContent(importUsersFile.OpenRead());
                            content.Add(fileContent, "userstosync.csv", "userstosync.csv");
                        }
                        if (updateUsersRolesFile.Exists)
                        {
                            var fileContent = new StreamContent(updateUsersRolesFile.OpenRead());
                            content.Add(fileContent, "usersrolestosync.csv", "usersrolestosync.csv");
                        }


                        // EnvironmentName forms the start of the request URI.
                        var address = $"{Configuration.EnvironmentName}/api/v2/groupsync/csv";
                        // The helper returns a request that already carries the authorization;
                        // content, URI and method are filled in afterwards.
                        var request = OneWebClientHelper.AuthorizeHttpRequest(Configuration.CompanyPassword, Configuration.CompanyId);
                        request.Content = content;
                        request.RequestUri = new Uri(address);
                        request.Method = HttpMethod.Post;

                        client.Timeout = Configuration.APICallTimeout;
                        // The call blocks until the whole response body is read; a timeout or
                        // transport failure throws and leads to the error renaming.
                        HttpResponseMessage responseMessage = client.SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();

                        // A non-success status is only logged: the files keep their GUID names
                        // without "-Error" and the welcome cards are still sent.
                        if (responseMessage != null && responseMessage.IsSuccessStatusCode)
                        {
                            _logger.LogInfo("Import files successfully sent.");

                            var responseString = responseMessage.Content?.ReadAsStringAsync().Result;

                            if (!string.IsNullOrWhiteSpace(responseString))
                                _logger.LogInfo($"Response message : {responseString}");
                        }
                        else
                        {
                            _logger.LogInfo("Error occured.");
                            var responseString = responseMessage.Content?.ReadAsStringAsync().Result;

                            if (!string.IsNullOrWhiteSpace(responseString))
                                _logger.LogInfo($"Response message : {responseString}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(ex.ToString(), EventLogEntryType.Error);
                // Renamed copies get the suffix, e.g. groups<guid>.csv becomes
                // groups<guid>-Error.csv; a file that failed before its own rename gets it on its
                // original name, e.g. groups-Error.csv.
                RenameFilesToShowError(groupsFile, groupmembersFile, deleteUsersFile, importUsersFile, updateUsersRolesFile);
                return;
            }

            // Receives the renamed sync file, which is the chunk that was actually sent.
            SendWelcomeCards(path, importUsersFile);
        }


        private void RenameFilesToShowError(FileInfo groupsFile, FileInfo groupmembersFile, FileInfo deleteUsersFile, FileInfo importUsersFile, FileInfo updateUsersRolesFile)
        {
            if (groupsFile.Exists)
            {
                var errorname = Path.Combine(groupsFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(groupsFile.FullName)}-Error.csv");
                groupsFile.MoveTo(errorname);
            }
            if (groupmembersFile.Exists)
            {
                var errorname = Path.Combine(groupmembersFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(groupmembersFile.FullName)}-Error.csv");
                groupmembersFile.MoveTo(errorname);
            }
            if (deleteUsersFile.Exists)
            {
                var errorname = Path.Combine(deleteUsersFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(deleteUsersFile.FullName)}-Error.csv");
                deleteUsersFile.MoveTo(errorname);
            }
            if (importUsersFile.Exists)
            {
                var errorname = Path.Combine(importUsersFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(importUsersFile.FullName)}-Error.csv");
                importUsersFile.MoveTo(errorname);
            }
            if (updateUsersRolesFile.Exists)
            {
                var errorname = Path.Combine(updateUsersRolesFile.DirectoryName, $"{Path.GetFileNameWithoutExtension(updateUsersRolesFile.FullName)}-Error.csv");
                updateUsersRolesFile.MoveTo(errorname);
            }
        }

        private void ChunkFile(FileInfo sourceImportFile, string targetFile)
        {
            var lines = File.ReadAllLines(sourceImportFile.FullName);
            if (lines.Length <= Configuration.UserFilesChunkSize)
            {
                sourceImportFile.MoveTo(targetFile);
                return;
            }

            var targetLines = lines.Take(Configuration.UserFilesChunkSize).ToArray();
            var remainingLines = lines.Skip(Configuration.UserFilesChunkSize).ToArray();

            File.WriteAllLines(targetFile, targetLines);
            File.WriteAllLines(sourceImportFile.FullName, remainingLines);
        }

        private void SendWelcomeCards(string path, FileInfo importUsersFile)
        {
            var cardsPath = Path.Combine(path, "cards");
            // Nothing is sent unless a sync file exists at the given FileInfo path and a "cards"
            // folder with at least one JSON file is present.
            if (!importUsersFile.Exists || !Directory.Exists(cardsPath))
                return;

            var cardFiles = Directory.GetFiles(cardsPath, "*.json");
            if (cardFiles.Length < 1)
                return;

            _logger.LogInfo("Sending welcome cards to new users");

            var newUsers = GetUpnsFromCsvFile(importUsersFile);

            foreach (var cardFile in cardFiles)
            {
                _logger.LogInfo($"Sending card : {cardFile}");
                // A new publisher is created for each card file.
                var publisher = new Publisher(Configuration.CompanyPassword, Configuration.CompanyId, Configuration.EnvironmentName);
                var json = File.ReadAllText(cardFile);
                var cardRouting = JsonConvert.DeserializeObject<CardRouting>(json);
                // The original CardId is kept as a template because CardId is overwritten on every
                // batch; without this copy the "{newid}" placeholder would be gone after the first
                // batch.
                var cardId = cardRouting.CardId;

                // Users are sent in groups of 100, e.g. 250 users give batches of 100, 100 and 50;
                // the same CardRouting object is reused and changed for each batch.
                foreach (IEnumerable<SimplePerson> upnBatch in Batch(newUsers, 100))
                {
                    var currentBatch = upnBatch.ToArray();
                    _logger.LogInfo($"Batch of {currentBatch.Length} users");
                    cardRouting.SendTo = currentBatch;
                    cardRouting.CardDate = DateTime.UtcNow;
                    cardRouting.ActionType = CardActionType.Action1;
                    // Each batch gets a fresh GUID in place of "{newid}"; a template without the
                    // placeholder keeps the same id for every batch.
                    cardRouting.CardId = cardId.Replace("{newid}", Guid.NewGuid().ToString());
                    publisher.PublishCard(cardRouting);
                }
            }

        }

        /// <summary>
        /// Returns one SimplePerson per usable line, taking the third field as Email; a read error
        /// is logged and the people read so far are returned.
        /// </summary>
        private SimplePerson[] GetUpnsFromCsvFile(FileInfo csvEmailsFile)
        {
            List<SimplePerson> upnList = new List<SimplePerson>();

            try
            {
                using (FileStream fileStream = csvEmailsFile.OpenRead())
                {
                    // The file is decoded with the system's default encoding.
                    using (StreamReader streamReader = new StreamReader(fileStream, Encoding.Default))
                    {
                        string line = "";
                        // The loop starts with a non-null empty line and stops once ReadLine
                        // returns null at the end of the file.
                        while (line != null)
                        {
                            line = streamReader.ReadLine();

                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                string[] values = null;

                                // The separator is the first of comma, semicolon and pipe that
                                // yields at least three fields, e.g. "a;b;c" gives one field with
                                // a comma and three with a semicolon, so the email is "c"; lines
                                // with fewer fields in every case are skipped.
                                if (line.Split(',').Length >= 3)
                                {
                                    values = line.Split(',');
                                }
                                else if (line.Split(';').Length >= 3)
                                {
                                    values = line.Split(';');
                                }
                                else if (line.Split('|').Length >= 3)
                                {
                                    values = line.Split('|');
                                }

                                if (values != null)
                                {
                                    values = values.Select(x => x.Trim()).ToArray();

                                    // Skips a header whose first field is "firstname" in any case,
                                    // and lines whose first three fields are all empty after
                                    // trimming.
                                    if (values[0].ToLowerInvariant() != "firstname" && (values[0] != "" || values[1] != "" || values[2] != ""))
                                        upnList.Add(new SimplePerson { Email = values[2] });

                                }

                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                _logger.Log(ex.ToString(), EventLogEntryType.Error);

            }

            return upnList.ToArray();
        }

        /// <summary>
        /// Lazily yields lists of up to batchSize items, with a shorter final list for the
        /// remainder; empty input yields nothing, and a batchSize of 0 never matches the count, so
        /// all items arrive in one final list.
        /// </summary>
        public IEnumerable<IEnumerable<SimplePerson>> Batch(IEnumerable<SimplePerson> collection, int batchSize)
        {
            var nextbatch = new List<SimplePerson>(batchSize);
            foreach (var item in collection)
            {
                nextbatch.Add(item);
                if (nextbatch.Count == batchSize)
                {
                    yield return nextbatch;
                    nextbatch = new List<SimplePerson>(batchSize);
                }
            }
            if (nextbatch.Count > 0)
                yield return nextbatch;
        }

        /// <summary>
        /// Looks only for CsvGroupSyncSettings.json in the assembly's own folder; without it a
        /// default instance is returned, whose null FilesPath selects the default import folder.
        /// </summary>
        private CsvGroupSyncSettings GetSettings()
        {
            _logger.Log("Getting settings for csv sync ...", EventLogEntryType.Information);

            var dir = Path.GetDirectoryName(GetType().Assembly.Location);

            if (string.IsNullOrWhiteSpace(dir))
                return new CsvGroupSyncSettings();

            var files = Directory.GetFiles(dir, "CsvGroupSyncSettings.json");
            if (files.Length < 1)
                return new CsvGroupSyncSettings();

            var file = files[0];

            _logger.Log($"Found : {file}", EventLogEntryType.Information);

            CsvGroupSyncSettings csvGroupSyncSettings = JsonConvert.DeserializeObject<CsvGroupSyncSettings>(File.ReadAllText(file));

            _logger.Log("Done settings for csv sync", EventLogEntryType.Information);
            return csvGroupSyncSettings;
        }
    }
}
