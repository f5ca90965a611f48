/*
 * Adds a GET to the REST client. When the TLS handshake fails, it switches the process-wide
 * security protocol from the system default to TLS 1.2 and retries once.
 */
using RestSharp;
using RestSharp.Authenticators;

using System.Net;

namespace PelviNix.UploaderCore
{
    public class ChiroRestClient : RestClient
    {
        public ChiroRestClient(string baseUrl) : base(baseUrl)
        {
        }

        public IRestResponse SecurityProtocolChangingGet(IRestRequest request)
        {
            IRestResponse response = this.Get(request);

            if (!response.IsSuccessful)
            {
                // Only this exact message text triggers the retry; other failures are logged and
                // returned.
                if (response.ErrorMessage == "The request was aborted: Could not create SSL/TLS secure channel.")
                {
                    // Once switched, this guard is false, so later TLS failures are logged and
                    // returned without a retry; the setting is process-wide.
                    if (ServicePointManager.SecurityProtocol == SecurityProtocolType.SystemDefault)
                    {
                        PelviNixEventLog.Warn("Failed making request to PelviNix, trying TLS 1.2");
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        return this.Get(request);
                    }
                }
                PelviNixEventLog.Warn("Error making request to PelviNix: " + response.ErrorMessage);
            }

            return response;
        }
    }
}
