/*
 * The latest app version and its download address from the version check.
 */
namespace PelviNix.UploaderCore
{
    public class VersionResponse
    {
        public string DownloadURL { get; set; }
        public string LatestVersion { get; set; }
    }
}
