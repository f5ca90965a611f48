/*
 * Calls the web API for upload types, presigned upload URLs, auth-key checks and the latest app
 * version. Each call builds a new client from the stored base URL, or from a fixed development URL
 * in dev mode. Each request is a GET, carrying the stored auth key where needed.
 */
using Newtonsoft.Json;
using RestSharp;

using System;
using System.Collections.Generic;


using UploaderCore;

namespace PelviNix.UploaderCore
{
    public class RestHandler
    {
        private readonly IPropertyRetriever propertyRetriever;
        private bool devMode;

        public RestHandler(IPropertyRetriever propertyRetriever)
        {
            this.propertyRetriever = propertyRetriever;
            // Dev mode starts off; calling setDevMode with no argument turns it on.
            setDevMode(false);
        }

        public void setDevMode(bool devMode = true)
        {
            this.devMode = devMode;
        }

        public IList<UploadType> GetUploadTypes()
        {
            string apiKey = propertyRetriever.GetPelviNixString(Constants.CHD_AUTH_KEY);

            var request = new RestRequest("webhooks/file-types")
                .AddParameter("chd_auth_key", apiKey);

            var response = GetRestClient().SecurityProtocolChangingGet(request);

            // The body is read as a JSON array of objects with id and name.
            return JsonConvert.DeserializeObject<List<UploadType>>(response.Content);
        }

        public string GetUploadURL(String filename, FolderConfiguration folderConfiguration)
        {
            var apiKey = propertyRetriever.GetPelviNixString(Constants.CHD_AUTH_KEY);

            var request = new RestRequest("webhooks/x-ray/upload-url")
                .AddParameter("file_name", filename)
                .AddParameter("chd_auth_key", apiKey)
                .AddParameter("file_type_id", folderConfiguration.Type.id);

            var result = GetRestClient().SecurityProtocolChangingGet(request);

            // The body is a JSON string, so the surrounding quotes are trimmed; characters inside
            // are left as sent.
            var uploadUrl = result.Content.Trim('"');

            PelviNixEventLog.Sensitive("Sent request to: " + result.ResponseUri);
            PelviNixEventLog.Sensitive("Got upload url: " + uploadUrl);

            return uploadUrl;
        }

        private ChiroRestClient GetRestClient()
        {
            // The base URL is read on every call, so a changed value takes effect on the next
            // request.
            string baseUrl = propertyRetriever.GetPelviNixString(Constants.CHD_BASE_URL);

            if (devMode)
            {
                baseUrl = "https://api-dev.example/";
            }
            return new ChiroRestClient(baseUrl);
        }

        public AuthKeyVerification VerifyAuthKey(string authKey)
        {
            var request = new RestRequest("webhooks/x-ray/me")
                .AddParameter("chd_auth_key", authKey);

            // Uses the key passed in, not the stored one.
            return new AuthKeyVerification(GetRestClient().SecurityProtocolChangingGet(request));
        }

        public VersionResponse CheckForLatestVersion()
        {
            var request = new RestRequest("onboarding/uploader-app-version");

            // Surrounding quotes are trimmed before the body is parsed into the version object.
            string content = GetRestClient().SecurityProtocolChangingGet(request).Content.Trim('"');

            PelviNixEventLog.Log("Latest Version Response: " + content);

            return JsonConvert.DeserializeObject<VersionResponse>(content);
        }
    }
}
