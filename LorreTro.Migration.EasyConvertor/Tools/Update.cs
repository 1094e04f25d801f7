/*
 * Holds the fields of an update-check result, all as plain strings, including the new-version
 * flag.
 */
using System.Windows.Forms;


namespace LorreTro.Migration.EasyConvertor.Tools
{
    public class Update
    {
        public string Status { get; set; }
        public string CurrentVersion { get; set; }
        public string IsNewVersion { get; set; }
        public string UpdateUrl { get; set; }
        public string ErrorMessage { get; set; }
    }
}
