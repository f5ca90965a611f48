/*
 * Turns an auth-key check into a name and an error text, taken either from a REST response or from
 * raw JSON content.
 */
using Newtonsoft.Json;
using RestSharp;

namespace PelviNix.UploaderCore
{
    public class AuthKeyVerification
    {
        public string Name { get; }
        public string Errors { get; }

        /// <summary>
        /// An empty or missing errors field counts as success.
        /// </summary>
        public bool Successful => string.IsNullOrEmpty(Errors);

        public AuthKeyVerification(IRestResponse restResponse)
        {
            if (!restResponse.IsSuccessful)
            {
                // Prefers the status description, then the transport error message, then the
                // status code's name.
                Errors = string.IsNullOrEmpty(restResponse.StatusDescription) ? restResponse.ErrorMessage ?? restResponse.StatusCode.ToString() : restResponse.StatusDescription;
                return;
            }

            dynamic o = JsonConvert.DeserializeObject(restResponse.Content);
            Name = o.name;
            Errors = o.errors;
        }

        public AuthKeyVerification(string content)
        {
            dynamic o = JsonConvert.DeserializeObject(content);
            Name = o.name;
            Errors = o.errors;
        }
    }
}
