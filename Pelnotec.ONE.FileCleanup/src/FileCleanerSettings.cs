/*
 * One cleanup rule read from a JSON file: enable flag, search pattern, folder and retention days.
 */
namespace Pelnotec.ONE.FileCleanup
{
    public class FileCleanerSettings
    {
        public bool Enabled { get; set; }
        public string FilePattern { get; set; }
        public string FileTargetFolder { get; set; }
        public int FileRetentionDays { get; set; }
    }
}
