/*
 * Group data a reader returns; SyncGroups compares Timestamp against the remote sync date.
 */
using System;

namespace Pelnotec.One.GroupSync
{
    public class PelnotecGroup
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}
