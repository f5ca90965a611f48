/*
 * Uploads a finished file with an HTTP PUT to a presigned URL from the REST handler, chosen by the
 * upload type of the file's folder, and deletes the file on success. Folder settings are parsed
 * from the stored configuration on the first upload and kept for the life of the object, so later
 * changes to that setting are not seen. Files outside the allowed size range are deleted without
 * upload.
 */
using System;
using System.IO;
using System.Net;
using UploaderCore;

namespace PelviNix.UploaderCore
{
    public class PresignedUrlUploader
    {
        private readonly RestHandler restHandler;
        private readonly IPropertyRetriever propertyRetriever;

        private FolderConfigurations folderConfigurations;

        public PresignedUrlUploader(RestHandler restHandler, IPropertyRetriever propertyRetriever)
        {
            this.restHandler = restHandler;
            this.propertyRetriever = propertyRetriever;
        }

        /// <summary>
        /// Read or parse failures are logged and rethrown, leaving the field null, so the next
        /// upload tries again.
        /// </summary>
        private void InitializeFolderConfigurations()
        {
            if (folderConfigurations == null)
            {
                PelviNixEventLog.Log("Initializing folder configurations");
                try
                {
                    string settings = propertyRetriever.GetPelviNixString(Constants.FOLDER_CONFIGURATION);
                    folderConfigurations = FolderConfigurations.Parse(settings);
                }
                catch (Exception e)
                {
                    PelviNixEventLog.Error("Error initializing folder configurations", e);
                    throw e;
                }
            }
        }

        public bool UploadAndDelete(String filePath)
        {
            InitializeFolderConfigurations();
            var fileInfo = new FileInfo(filePath);
            long fileSize = fileInfo.Length;

            // Example: a 4 KB image is deleted unsent, while a 4 KB .txt file passes this check
            // and is uploaded. The extension test ignores case.
            if((fileSize <= Constants.MIN_FILE_SIZE || fileSize >= Constants.MAX_FILE_SIZE) && (fileInfo.Extension.ToLower() != ".txt"))
            {//check if it is a configuration file - allows for larger file sizes
                PelviNixEventLog.Warn("File " + filePath + " has a size of " + fileSize + " bytes, not uploading, but still deleting");
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception e)
                {
                    PelviNixEventLog.Error("Error deleting file " + filePath, e);
                }
                // Skipped files still return true, the same result as a successful upload.
                return true;
            }

            // Throws KeyNotFoundException when no configured folder contains the file; the file is
            // then left in place.
            var folderConfiguration = folderConfigurations.GetFolderConfigurationForFile(filePath);

            var filename = Path.GetFileName(filePath);

            var httpWebRequest = WebRequest.Create(restHandler.GetUploadURL(filename, folderConfiguration)) as HttpWebRequest;
            httpWebRequest.Method = "PUT";

            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                // Streams the file in 8000-byte chunks rather than loading it whole.
                byte[] buffer = new byte[8000];
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    int bytesRead;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, bytesRead);
                    }
                }
            }

            // Disposing the response frees its connection for the next upload.
            using (var httpResponse = httpWebRequest.GetResponse() as HttpWebResponse)
            {
                // Any other status returns false and keeps the file. Error statuses make
                // GetResponse throw a WebException, which propagates instead.
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    PelviNixEventLog.Error("There was a problem uploading the file " + filePath + ". The response status code was " + httpResponse.StatusCode + " (" + httpResponse.StatusDescription + ")");
                    return false;
                }
            }

            PelviNixEventLog.Log("Successfully uploaded file " + filePath + ", deleting file.");
            File.Delete(filePath);

            return true;
        }
    }
}
