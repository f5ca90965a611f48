/*
 * A stand-in for the uploader's web API (the address in chdBaseUrl), for running and testing on
 * this machine. It listens on 127.0.0.1 at the port it is given and answers only the calls the
 * uploader makes: the account for a key, its upload types, an upload URL on this stand-in, the PUT
 * of a file to that URL, stored in the folder it is given with one subfolder per type id, and the
 * latest version. Accounts and version come from stand-in-data.json beside it.
 *
 * Usage: mono WebApiStandIn.exe <port> <upload folder>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace WebApiStandIn
{
    public class FileType
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class Account
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public List<FileType> Types { get; set; }
    }

    public class StandInData
    {
        public List<Account> Accounts { get; set; }
        public object Version { get; set; }
    }

    public static class Program
    {
        private static StandInData data;
        private static string uploadFolder;
        private static string baseUrl;

        public static void Main(string[] args)
        {
            baseUrl = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            uploadFolder = Path.GetFullPath(args[1]);
            data = JsonConvert.DeserializeObject<StandInData>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-in-data.json")));

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Web API stand-in listening on " + baseUrl + ", storing uploads in " + uploadFolder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Respond(context.Response, 500, e.Message, null);
                }
            }
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            Account account = data.Accounts.FirstOrDefault(a => a.Key == request.QueryString["chd_auth_key"]);

            if (request.HttpMethod == "PUT" && path.Length == 3 && path[0] == "uploads")
            {
                string folder = Path.Combine(uploadFolder, Uri.UnescapeDataString(path[1]));
                string filePath = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path[2])));
                Directory.CreateDirectory(folder);
                using (FileStream file = File.Create(filePath))
                {
                    request.InputStream.CopyTo(file);
                }
                Console.WriteLine("Stored " + filePath);
                Respond(response, 200, "OK", null);
                return;
            }

            string route = string.Join("/", path);
            string typeId = request.QueryString["file_type_id"];
            string fileName = request.QueryString["file_name"];
            if (route == "onboarding/uploader-app-version")
            {
                Respond(response, 200, "OK", data.Version);
            }
            else if (route != "webhooks/x-ray/me" && route != "webhooks/file-types" && route != "webhooks/x-ray/upload-url")
            {
                Respond(response, 404, "Not found", null);
            }
            else if (account == null)
            {
                Respond(response, 401, "Unknown authorization key", new { errors = "Unknown authorization key" });
            }
            else if (route == "webhooks/x-ray/me")
            {
                Respond(response, 200, "OK", new { name = account.Name });
            }
            else if (route == "webhooks/file-types")
            {
                Respond(response, 200, "OK", account.Types);
            }
            else if (account.Types.Any(t => t.id == typeId) && !string.IsNullOrEmpty(fileName))
            {
                Respond(response, 200, "OK", baseUrl + "uploads/" + Uri.EscapeDataString(typeId) + "/" + Uri.EscapeDataString(fileName));
            }
            else
            {
                Respond(response, 400, "Unknown file type or no file name", new { errors = "Unknown file type or no file name" });
            }
        }

        private static void Respond(HttpListenerResponse response, int status, string description, object body)
        {
            response.StatusCode = status;
            response.StatusDescription = description;
            byte[] content = Encoding.UTF8.GetBytes(body == null ? "" : JsonConvert.SerializeObject(body));
            response.ContentType = "application/json";
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.Close();
        }
    }
}
