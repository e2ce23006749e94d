// Stand-in for the EmailSec server, which can't be had here. It answers the actions that
// AddIn.Service calls, each reply computed from the request and from the JSON data file that it is
// started with, and serves the pages in the folder "pages" beside that file for the HTML form check.
// Usage: EmailSecServer.exe <listen prefix, e.g. http://127.0.0.1:8085/> <data file>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace EmailSecServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            JObject data = JObject.Parse(File.ReadAllText(args[1]));
            string pagesPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), "pages");

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("EmailSec server stand-in listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, data, pagesPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context, JObject data, string pagesPath)
        {
            var query = context.Request.QueryString;
            if (query.Count == 0)
            {
                string page = Path.Combine(pagesPath, Path.GetFileName(context.Request.Url.AbsolutePath));
                if (File.Exists(page))
                    Write(context, "text/html", File.ReadAllText(page));
                else
                    context.Response.StatusCode = 404;
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            JObject request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            JToken computer = data["computers"][(string)request["Computer_OID"] ?? ""];

            string action = query[query.Count - 1] ?? "";
            Console.WriteLine(context.Request.HttpMethod + " " + (action == "" ? "settings" : action) + " " + body);
            switch (action)
            {
                case "":
                    Write(context, "application/json", data["settings"].ToString());
                    break;
                case "UpdateComputerStatus":
                    WriteItems(context, computer == null ? new JArray() : new JArray(new JObject(new JProperty("Add_In_Status", computer["Add_In_Status"]))));
                    break;
                case "GetSafeSenders":
                    WriteItems(context, data["safeSenders"]);
                    break;
                case "ReportSafeSenders":
                    WriteItems(context, computer == null ? new JArray() : computer["autoApprovedSenders"]);
                    break;
                case "GetReportMessages":
                    WriteItems(context, computer == null ? new JArray() : computer["reports"]);
                    break;
                case "GetReportFiles":
                    WriteItems(context, (string)request["File_Type"] == "Delete" ? data["filesToDelete"] : data["searchMessages"]);
                    break;
                case "GetDomainsCategory":
                    var categories = new JObject();
                    foreach (string item in request["Domains_Or_Links"].Select(i => (string)i))
                    {
                        string category = CategoryOf(data["categories"], item);
                        if (category != null)
                            categories[item] = new JObject(new JProperty("category", category));
                    }
                    Write(context, "application/json", new JObject(new JProperty("data", categories)).ToString());
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
        }

        /// <summary>
        /// The category of a link's host, or of the item itself when it is a domain, or else of its
        /// nearest parent domain; null when the table holds none of them.
        /// </summary>
        static string CategoryOf(JToken categories, string item)
        {
            Uri link;
            string host = Uri.TryCreate(item, UriKind.Absolute, out link) ? link.Host : item;
            while (host.Length > 0)
            {
                if (categories[host] != null)
                    return (string)categories[host];
                int dot = host.IndexOf('.');
                host = dot < 0 ? "" : host.Substring(dot + 1);
            }
            return null;
        }

        static void WriteItems(HttpListenerContext context, JToken items)
        {
            Write(context, "application/json", new JObject(new JProperty("Items", items)).ToString());
        }

        static void Write(HttpListenerContext context, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
