/*
 * Holds the options and timestamps read from and written back to GroupSyncSettings.json. The
 * worker clears the two one-shot flags and stamps the sync times after each completed run.
 */
using System;

namespace Pelnotec.One.GroupSync
{
    public class GroupSyncSettings
    {
        public bool CleanGroups { get; set; }
        public bool ForceSyncAllGroups { get; set; }
        public DateTime? LastGroupSyncStart { get; set; }
        public DateTime? LastGroupSyncEnd { get; set; }
        public DateTime? LastTimedSyncDate { get; set; }

        public bool TestMode { get; set; }
        public bool LogSyncPaylodInTestMode { get; set; }
        public string GroupIdFilter { get; set; }

        /// <summary>
        /// This is parsed as "hours:minutes" for today's date. When it is not blank, ordinary runs
        /// skip group syncing unless the run is forced.
        /// </summary>
        public string ForceSyncTime { get; set; }
        public string SyncTime { get; set; }
    }
}
