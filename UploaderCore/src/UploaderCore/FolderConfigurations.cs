/*
 * A JSON-serialized list that maps folders to upload types, used to find the upload type for a
 * file from its path.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

namespace UploaderCore
{
    public class FolderConfigurations : List<FolderConfiguration>
    {
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static FolderConfigurations Parse(string jsonSerialized)
        {
            return JsonConvert.DeserializeObject<FolderConfigurations>(jsonSerialized);
        }

        public FolderConfiguration GetFolderConfigurationForFile(string filename)
        {
            foreach (var folderConfig in this)
            {
                // A case-insensitive prefix match after forcing one trailing separator. For
                // example, C:\Scans matches C:\Scans\a.dcm but not C:\ScansOld\a.dcm. The first
                // match in list order wins.
                if (filename.ToLower().StartsWith(folderConfig.Path.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                {
                    return folderConfig;
                }
            }
            throw new KeyNotFoundException("Could not find a configured folder for the file " + filename);
        }
    }
}
