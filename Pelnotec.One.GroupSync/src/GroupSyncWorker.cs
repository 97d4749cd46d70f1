/*
 * Runs as an exported ITask that loads IUserReader plugins through MEF from a UserReaders folder.
 * It sends their groups and user deletions to a remote groupsync HTTP API. Run loads the readers,
 * then Sync reads the settings file into Settings, which every later step consults for test mode,
 * the group filter and the forced flags. For each reader, Sync posts changed groups, deletes users
 * changed since the last task run, and optionally deletes cloud groups that no reader reports. It
 * then stamps times, clears the one-shot flags and writes the settings file back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using Pelnotec.ONE.Collector;

namespace Pelnotec.One.GroupSync
{
    [Export(typeof(ITask))]
    public class GroupSyncWorker : ITask
    {
        /// <summary>
        /// Filled by ComposeParts in LoadUserReaders. It stays null if the folder is missing or
        /// composition throws a ReflectionTypeLoadException, and Sync then returns early.
        /// </summary>
        [ImportMany(typeof(IUserReader))] private IEnumerable<IUserReader> _userReaders;
        private readonly Logger _logger = new Logger("ONE Group Sync Worker");
        public string Id => "ONE Group Sync Worker";
        public string DisplayName => "Pelnotec ONE Group Sync Worker";
        public string Name => GetType().Assembly.GetName().Name;
        /// <summary>
        /// Loaded at the start of Sync and shared by every helper below, so those helpers rely on
        /// Sync having set it first.
        /// </summary>
        private GroupSyncSettings Settings { get; set; }  


        /// <summary>
        /// Any exception escaping loading or Sync is logged as an error here. Because
        /// WriteSyncSettings runs last in Sync, such a failure leaves the settings file unchanged,
        /// and any forced flags are still set on the next run.
        /// </summary>
        public void Run()
        {
            _logger.LogInfo($"Starting GroupSyncWorker {DateTime.Now.ToShortTimeString()}");
            try
            {
                LoadUserReaders();
                Sync();
            }
            catch (Exception ex)
            {
                _logger.Log(ex.ToString(), EventLogEntryType.Error);
            }
        }

        private void Sync()
        {
            // Without readers the run ends before the settings file is read or rewritten.
            if (_userReaders == null) return;
            Settings = GetSyncSettings();
            // This is only set in memory and is persisted by WriteSyncSettings at the end.
            Settings.LastGroupSyncStart = DateTime.Now;

            // Decided once, so every reader sees the same forced state. The same value later
            // decides whether LastTimedSyncDate is stamped.
            var forcefullGroupSync = IsGroupSyncForced();
            // Read once, so every reader looks back over the same window.
            var lastTaskRun = Configuration.GetLastTaskRunDateTime(this);
            var usersDeleted = _userReaders.Any();

            foreach (var userReader in _userReaders)
            {
                // Order per reader is sync, delete, then clean. Each CleanGroups call still
                // compares against the groups of all readers.
                SyncGroups(userReader, forcefullGroupSync);
                usersDeleted &= DeleteUsers(userReader, lastTaskRun);
                CleanGroups(userReader);
            }

            // Moved to now only when there are readers and every one found its users to delete,
            // so a reader that failed retries the same window next run.
            if (usersDeleted)
            {
                Configuration.SetLastTaskRunDateTimeToNow(this);
            }

            Settings.LastGroupSyncEnd = DateTime.Now;
            
            // A forced run records today's date only when a ForceSyncTime is set, even if
            // ForceSyncAllGroups caused the force. IsSyncTimeGood then blocks a second timed sync
            // on the same day.
            if (forcefullGroupSync && !string.IsNullOrWhiteSpace(Settings.ForceSyncTime))
            {
                Settings.LastTimedSyncDate = DateTime.Now.Date;
            }
            
            // These one-shot flags are cleared, so the next run is incremental unless the file is
            // edited again.
            Settings.CleanGroups = false;
            Settings.ForceSyncAllGroups = false;
            WriteSyncSettings();
        }

        /// <summary>
        /// Returns false only if the reader's enumeration throws, or if DeleteUser throws something
        /// other than a WebException. A WebException for one email is logged and the loop moves to
        /// the next email with the result still true.
        /// </summary>
        private bool DeleteUsers(IUserReader userReader, DateTime lastTaskRun)
        {
            try
            {
                _logger.LogInfo($"Finding users to delete using: [{userReader.Name}], ID : [{userReader.Id}]");

                // Users changed since the last task run; Sync moves the timestamp to now only when
                // no reader failed here, so a failure retries the same window next run.
                foreach (var email in userReader.GetEmailsForUsersToDelete(lastTaskRun))
                {
                    try
                    {
                        DeleteUser(email);
                    }
                    catch (WebException ex)
                    {
                        _logger.LogException(ex, $"Delete users failed. [{userReader.Name}], ID : [{userReader.Id}]");
                    }

                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, $"Delete users failed. [{userReader.Name}], ID : [{userReader.Id}]");
                return false;
            }
        }

        private void CleanGroups(IUserReader userReader)
        {
            // Opt-in only, because it deletes every cloud group whose id is not returned by any
            // reader's GetGroups.
            if (!Settings.CleanGroups) return;

            _logger.LogInfo($"Cleaning groups using : [{userReader.Name}], ID : [{userReader.Id}]");

            // Takes the union of every reader's groups, so a cloud group known to any reader is
            // kept. Duplicates are harmless here.
            var localGroups = _userReaders.SelectMany(x => x.GetGroups()).ToArray();

            // Matching uses case-sensitive string equality. GetCloudGroups returns an empty array
            // on failure, so a failed listing deletes nothing.
            foreach (var cloudGroup in GetCloudGroups().Where(x => localGroups.All(y => y != x)).ToArray())
            {
                DeleteGroupFromCloud(cloudGroup);
            }
        }

        /// <summary>
        /// An exception from the reader, or from the filter and sync-date steps, ends this reader's
        /// remaining groups and is only logged. Failures inside SyncGroup are caught there, so they
        /// do not stop the other groups.
        /// </summary>
        private void SyncGroups(IUserReader userReader, bool forceSync)
        {
            // Example: with ForceSyncTime "02:00" and a run at 01:00, the run is not forced, so
            // all group syncing is skipped. With no ForceSyncTime, every run syncs changed groups.
            if (!forceSync && !string.IsNullOrWhiteSpace(Settings.ForceSyncTime))
            {
                _logger.LogInfo($"SyncTime set at : {Settings.ForceSyncTime}. Either it was run today or not time yet. Skipping sync.");
                return;
            }
            
            try
            {
                _logger.LogInfo($"Syncing groups using: [{userReader.Name}], ID : [{userReader.Id}]");
                var groups = userReader.GetUpdatedGroupsToSync().ToArray();
                _logger.LogInfo($"Found [{groups.Length}] groups to process.");

                foreach (var group in groups)
                {
                    // The filter keeps only the one group whose ExternalId matches exactly. A null
                    // or empty filter means no filtering.
                    if (!string.IsNullOrEmpty(Settings.GroupIdFilter) && group.ExternalId != Settings.GroupIdFilter)
                    {
                        _logger.LogInfo($"Group ID filter [{Settings.GroupIdFilter}] does not match goup id [{group.ExternalId}]. Skipping");
                        continue;
                    }
                    
                    // Forced runs skip the remote lookup entirely. A failed lookup returns
                    // MinValue, which lets the group sync.
                    var oneGroupSyncDate = forceSync ? DateTime.MinValue : GetOneGroupSyncDate(group.ExternalId);
                    _logger.LogInfo($"group [{group.ExternalId}], forceSync [{forceSync}], currentSync [{oneGroupSyncDate}], group.TimeStamp [{group.Timestamp}] ");
                    
                    // Example: a remote date of 10:00 with a Timestamp of 09:30 is skipped, while
                    // a Timestamp of 10:05 is synced. A null Timestamp is compared against
                    // MaxValue.
                    if (!forceSync && oneGroupSyncDate >= (group.Timestamp ?? DateTime.MaxValue))
                    {
                        continue;
                    }

                    SyncGroup(userReader, group);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, $"SyncGroups failed. [{userReader.Name}], ID : [{userReader.Id}]");
            }
        }

        /// <summary>
        /// The run is forced by the manual flag, or by the daily time having arrived with no timed
        /// sync recorded today.
        /// </summary>
        private bool IsGroupSyncForced()
        {
            if (Settings.ForceSyncAllGroups) return true;

            if (string.IsNullOrWhiteSpace(Settings.ForceSyncTime)) return false;
            
            return IsSyncTimeGood(Settings.ForceSyncTime);
        }

        private bool IsSyncTimeGood(string syncTimeSetting)
        {
            _logger.LogInfo($"IsSyncTimeGood: received {syncTimeSetting}");
            if (string.IsNullOrWhiteSpace(syncTimeSetting))
            {
                _logger.LogInfo("IsSyncTimeGood : returning false");
                return false;
            }

            var now = DateTime.Now;
            // With no recorded date, yesterday is assumed, so the first run can pass the same-day
            // check.
            var lastRun = Settings.LastTimedSyncDate?.Date ?? now.AddDays(-1).Date;
            
            if (lastRun.Date == now.Date)
            {
                _logger.LogInfo($"IsSyncTimeGood: last run date == today  : {lastRun.Date} / {now.Date}");
                _logger.LogInfo("IsSyncTimeGood : returning false");
                return false;
            }

            // Example: "02:30" gives hour 2 and minute 30, so checkTime is today at 02:30:00. A
            // value with no colon or non-numeric parts throws here, and Run logs the exception.
            var hoursMinutes = syncTimeSetting.Split(new[] {':'} ,2);
            var checkTime = new DateTime(now.Year,now.Month,now.Day,int.Parse(hoursMinutes[0]), int.Parse(hoursMinutes[1]),0);
            
            // Example: with "02:30" and a last date of yesterday, a run at 01:50 returns false and
            // a run at 03:10 returns true.
            if (now < checkTime)
            {
                _logger.LogInfo($"IsSyncTimeGood: now < checkTime  : {now} / {checkTime}");
                _logger.LogInfo("IsSyncTimeGood : returning false");
                return false;
            }
            
            _logger.LogInfo("IsSyncTimeGood : returning true");
            return true;
        }

        /// <summary>
        /// Any exception is logged and not rethrown, so the caller continues with the next group.
        /// </summary>
        private void SyncGroup(IUserReader userReader, PelnotecGroup group)
        {
            try
            {
                _logger.LogInfo($"SyncGroup: Syncing group {group.Name}");
                var emails = userReader.GetAllEmailsForGroup(group);
                // SyncDate falls back to the current time when the group has no Timestamp.
                var payload = new
                {
                    Emails = emails,
                    Name = group.Name,
                    SyncDate = group.Timestamp ?? DateTime.Now
                };

                // The payload is serialized before the test-mode check so test mode can write it
                // out.
                var json = JsonConvert.SerializeObject(payload);
                _logger.LogInfo($"SyncGroup: Syncing group {group.Name}, EmailsCount: {emails.Count()}, SyncDate: {payload.SyncDate}");


                // In test mode nothing is sent to the API.
                if (Settings.TestMode)
                {
                    _logger.LogInfo($"SyncGroup: TEST MODE ONLY - would sync group [{group.ExternalId}] {group.Name} - {group.Timestamp}");
                    if (Settings.LogSyncPaylodInTestMode)
                    {
                        LogSyncPayload(group.ExternalId, json);
                    }

                    return;
                }

                using (var client = new WebClient())
                {
                    // Each request uses a new WebClient authorized with the company credentials
                    // from Configuration.
                    OneWebClientHelper.AuthorizeWebClient(client, Configuration.CompanyPassword, Configuration.CompanyId);
                    var apiPath = $"{Configuration.EnvironmentName}/api/v2/groupsync/external/{group.ExternalId}";

                    var result = client.UploadString(apiPath, "POST", json);
                    _logger.LogInfo($"SyncGroup: Syncing group {group.Name}, result: {result}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, $"SyncGroup failed: Group Name: {group.Name}");
            }
        }

        /// <summary>
        /// Exceptions propagate to DeleteUsers, which handles WebException per email.
        /// </summary>
        private void DeleteUser(string email)
        {
            if (Settings.TestMode)
            {
                _logger.LogInfo($"DeleteUser: TEST MODE ONLY - would deleted user {email}");
                return;
            }

            using (var client = new WebClient())
            {
                OneWebClientHelper.AuthorizeWebClient(client, Configuration.CompanyPassword, Configuration.CompanyId);
                var apiPath = $"{Configuration.EnvironmentName}/api/v2/groupsync/user/{email}";

                // UploadString with an empty body issues the DELETE, and the response text is
                // logged.
                var result = client.UploadString(apiPath, "DELETE", "");
                _logger.LogInfo($"DeleteUser: Deleted user {email}, result: {result}");
            }
        }
        
        /// <summary>
        /// A missing folder or file yields default settings: flags false, times null, no filter and
        /// no forced or timed sync. The search uses the exact file name, so only that file is read.
        /// </summary>
        private GroupSyncSettings GetSyncSettings()
        {
            _logger.Log("Getting group sync settings ...", EventLogEntryType.Information);
            var thisFolder = Path.GetDirectoryName(GetType().Assembly.Location);

            if (string.IsNullOrWhiteSpace(thisFolder))
            {
                return new GroupSyncSettings();
            }

            var searchTerm = "GroupSyncSettings.json";
            var files = Directory.GetFiles(thisFolder, searchTerm);

            if (files.Length < 1)
            {
                return new GroupSyncSettings();
            }

            var file = files[0];
            _logger.Log($"Found : {file}", EventLogEntryType.Information);
            var json = File.ReadAllText(file);
            var groupSyncSettings = JsonConvert.DeserializeObject<GroupSyncSettings>(json);
            _logger.Log("Done loading file cleaner definitions", EventLogEntryType.Information);

            return groupSyncSettings;
        }

        /// <summary>
        /// Each call writes a new file named externalId plus a GUID into a Logs folder next to the
        /// assembly, creating the folder if needed. Files from earlier runs are never overwritten.
        /// </summary>
        private void LogSyncPayload(string externalId, string json)
        {
            var thisFolder = Path.GetDirectoryName(GetType().Assembly.Location);

            if (string.IsNullOrWhiteSpace(thisFolder))
            {
                _logger.Log("Unable to find path to settings file.", EventLogEntryType.Warning);
                return;
            }

            var logFolder = Path.Combine(thisFolder, "Logs");

            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            File.WriteAllText(Path.Combine(logFolder,$"{externalId}_{Guid.NewGuid()}.json"), json);
        }
        
        /// <summary>
        /// Replaces the file GetSyncSettings reads, in the same folder, with indented JSON of the
        /// whole Settings object.
        /// </summary>
        private void WriteSyncSettings()
        {
            _logger.Log("Writing group sync settings ...", EventLogEntryType.Information);
            var thisFolder = Path.GetDirectoryName(GetType().Assembly.Location);

            if (string.IsNullOrWhiteSpace(thisFolder))
            {
                _logger.Log("Unable to find path to settings file.", EventLogEntryType.Warning);
                return;
            }
            
            var file = Path.Combine(thisFolder, "GroupSyncSettings.json");
            var json = JsonConvert.SerializeObject(Settings, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(file, json);
        }


        /// <summary>
        /// Failures are logged and the next group continues.
        /// </summary>
        private void DeleteGroupFromCloud(string externalId)
        {
            // In test mode the method only logs and returns before any request.
            if (Settings.TestMode)
            {
                _logger.LogInfo($"DeleteGroupFromCloud: TEST MODE ONLY - would delete group {externalId}");
                return;
            }

            try
            {
                using (var client = new WebClient())
                {
                    OneWebClientHelper.AuthorizeWebClient(client, Configuration.CompanyPassword, Configuration.CompanyId);
                    var apiPath = $"{Configuration.EnvironmentName}/api/v2/groupsync/external/{externalId}";

                    client.UploadString(apiPath, "DELETE", "");
                    _logger.LogInfo($"DeleteGroupFromCloud group : {externalId}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, $"DeleteGroupFromCloud group : {externalId} failed. Proceeding...");
            }
        }

        /// <summary>
        /// Expects the response to be a JSON array of external ids. Any failure is logged and
        /// yields an empty array.
        /// </summary>
        private IEnumerable<string> GetCloudGroups()
        {
            try
            {

                using (var client = new WebClient())
                {
                    OneWebClientHelper.AuthorizeWebClient(client, Configuration.CompanyPassword, Configuration.CompanyId);
                    var apiPath = $"{Configuration.EnvironmentName}/api/v2/groupsync/external/groups";

                    var result = client.DownloadString(apiPath);
                    _logger.LogInfo($"GetCloudGroups groups : {result}");
                    return JsonConvert.DeserializeObject<string[]>(result);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, $"GetCloudGroups failed. Proceeding...");
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Returns the sync date stored on the remote side for this group. On failure it returns
        /// MinValue, so the group counts as out of date.
        /// </summary>
        private DateTime GetOneGroupSyncDate(string externalId)
        {
            try
            {
                using (var client = new WebClient())
                {
                    OneWebClientHelper.AuthorizeWebClient(client, Configuration.CompanyPassword, Configuration.CompanyId);
                    var apiPath = $"{Configuration.EnvironmentName}/api/v2/groupsync/external/{externalId}/syncDate";

                    var result = client.DownloadString(apiPath);
                    _logger.LogInfo($"GetOneGroupSyncDate sync date : {result} externalId : {externalId}");
                    return JsonConvert.DeserializeObject<DateTime>(result);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, $"GetOneGroupSyncDate failed. ExternalId: {externalId}. Proceeding...");
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Builds an MEF DirectoryCatalog over *.UserReader.dll files. ComposeParts then fills
        /// _userReaders.
        /// </summary>
        private void LoadUserReaders()
        {
            var userReaderFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "UserReaders");

            _logger.LogInfo($"Loading UserReader assemblies at : {userReaderFolder}  ...");

            if (!Directory.Exists(userReaderFolder))
            {
                _logger.LogInfo($"UserReaders folder doesn't exist: {userReaderFolder}.  ");
                return;
            }
            
            try
            {
                var directoryCatalog = new DirectoryCatalog(userReaderFolder, "*.UserReader.dll");

                // DisableSilentRejection makes composition errors throw instead of dropping parts.
                // Only ReflectionTypeLoadException is caught below, so other composition errors
                // reach Run.
                var container = new CompositionContainer(directoryCatalog, CompositionOptions.DisableSilentRejection); 
                
                container.ComposeParts(this);

                foreach (var loadedFile in directoryCatalog.LoadedFiles)
                    _logger.LogInfo($"Looked at [{loadedFile}] for UserReader");

                if (_userReaders != null)
                    foreach (var userReader in _userReaders)
                        _logger.LogInfo($"Loaded UserReader : Id [{userReader.Id}] Name: [{userReader.Name}]");

                // This counts matched files, not readers, so a matched file with no IUserReader
                // export does not trigger the warning.
                if (directoryCatalog.LoadedFiles.Count == 0)
                    _logger.LogWarning("LoadUserReaders: No UserReaders loaded");
            }
            catch (ReflectionTypeLoadException ex)
            {
                _logger.Log(ex.ToString(), EventLogEntryType.Error);
                foreach (var exception in ex.LoaderExceptions)
                    _logger.LogException(exception, "LoadUserReaders failed");
            }

            _logger.LogInfo("UserReader finished loading.");
        }
    }
}
