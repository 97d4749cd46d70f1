/*
 * Holds the optional import folder path read from the settings JSON.
 */
namespace Pelnotec.ONE.CsvGroupSync
{
    public class CsvGroupSyncSettings
    {
        public string FilesPath { get; set; }
    }
}
