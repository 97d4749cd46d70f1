using System;
using System.Collections.Generic;
using System.Security;

namespace Pelnotec.One.GroupSync
{
    /// <summary>
    /// Implemented by plugin assemblies in the UserReaders folder and discovered through MEF
    /// exports; one run calls each method once per reader, except GetAllEmailsForGroup, which is
    /// called per synced group.
    /// </summary>
    public interface IUserReader
    {
        // provide a human readble ID for the reader. would be best to use the name of the assemlby
        string Id { get; }
        
        // provide a human readble name for the reader. would be best to use the name of the assemlby
        string Name { get; }
        
        //provide all AD groups that were updated since the last syn
        IEnumerable<PelnotecGroup> GetUpdatedGroupsToSync();
        
        //provide all emails for users that are in a specific AD group
        IEnumerable<string> GetAllEmailsForGroup(PelnotecGroup group);
        
        //provide all emails for users that have been deleted or made inactive since the last sync
        IEnumerable<string> GetEmailsForUsersToDelete(DateTime changedAfter);

        //provide all unique AD group names
        IEnumerable<string> GetGroups();
    }
}
