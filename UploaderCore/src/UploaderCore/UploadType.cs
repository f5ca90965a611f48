/*
 * An upload type; its id is sent when requesting upload URLs.
 */
namespace UploaderCore
{
    public class UploadType
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
