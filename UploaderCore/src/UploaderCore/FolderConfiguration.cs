/*
 * Links a watched folder path to the upload type sent for files inside it.
 */
namespace UploaderCore
{
    public class FolderConfiguration
    {
        public UploadType Type
        {
            get; set;
        }

        public string Path
        {
            get; set;
        }
    }
}
