// Stand-in for a user-reader plug-in and the company directory that it reads, which can't be had
// here: the directory is Directory.json beside this assembly, with groups (ExternalId, Name,
// Timestamp, Members) and users (Email, DeletedAt, when deleted or made inactive). Each call reads it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Pelnotec.One.GroupSync;

namespace JsonDirectory.UserReader
{
    [Export(typeof(IUserReader))]
    public class JsonDirectoryUserReader : IUserReader
    {
        private class DirectoryGroup : PelnotecGroup
        {
            public string[] Members { get; set; } = new string[0];
        }

        private class DirectoryUser
        {
            public string Email { get; set; }
            public DateTime? DeletedAt { get; set; }
        }

        private class DirectoryFile
        {
            public DirectoryGroup[] Groups { get; set; } = new DirectoryGroup[0];
            public DirectoryUser[] Users { get; set; } = new DirectoryUser[0];
        }

        public string Id => "JsonDirectory.UserReader";
        public string Name => "JsonDirectory.UserReader";

        public IEnumerable<PelnotecGroup> GetUpdatedGroupsToSync()
        {
            return ReadDirectory().Groups;
        }

        public IEnumerable<string> GetAllEmailsForGroup(PelnotecGroup group)
        {
            return ReadDirectory().Groups.Where(x => x.ExternalId == group.ExternalId).SelectMany(x => x.Members).ToArray();
        }

        public IEnumerable<string> GetEmailsForUsersToDelete(DateTime changedAfter)
        {
            return ReadDirectory().Users.Where(x => x.DeletedAt?.ToUniversalTime() > changedAfter.ToUniversalTime()).Select(x => x.Email).ToArray();
        }

        public IEnumerable<string> GetGroups()
        {
            return ReadDirectory().Groups.Select(x => x.ExternalId).ToArray();
        }

        private DirectoryFile ReadDirectory()
        {
            var file = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Directory.json");
            return JsonConvert.DeserializeObject<DirectoryFile>(File.ReadAllText(file));
        }
    }
}
