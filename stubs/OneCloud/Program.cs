// Stand-in for the Pelnotec ONE cloud, which can't be had here: a small HTTP server that answers
// only the calls that the collector service, its tasks and the card library make, each from what
// it was sent, and keeps the cards and synced groups in memory. Start it with the address to listen
// on; by default the ENVIRONMENTNAME of the service's App.config.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelnotec.ONE.Cloud
{
    internal static class Program
    {
        private static readonly List<JObject> Cards = new List<JObject>();
        private static readonly Dictionary<string, JObject> Groups = new Dictionary<string, JObject>();

        private static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0].TrimEnd('/') : "http://127.0.0.1:8085";
            var listener = new HttpListener();
            listener.Prefixes.Add(address + "/");
            listener.Start();
            Console.WriteLine($"ONE stand-in listening on {address}");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                int status;
                string answer;
                if (!(request.Headers["Authorization"] ?? "").StartsWith("sitauth ") || string.IsNullOrEmpty(request.Headers["pelnotec-companyId"]))
                {
                    status = 401;
                    answer = "missing sitauth or pelnotec-companyId header";
                }
                else
                {
                    status = Answer(request.HttpMethod, request.Url.AbsolutePath, request.ContentType, body, out answer);
                }

                Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {status} {answer}");
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static int Answer(string method, string path, string contentType, string body, out string answer)
        {
            var external = Regex.Match(path, "^/api/v2/groupsync/external/([^/]+)(/syncDate)?$");
            var externalId = Uri.UnescapeDataString(external.Groups[1].Value);

            if (method == "POST" && path == "/api/v2/groupsync/csv")
            {
                answer = JsonConvert.SerializeObject(CountCsvLines(contentType, body));
            }
            else if (method == "POST" && path == "/api/v2/cards")
            {
                var card = JObject.Parse(body);
                if (string.IsNullOrWhiteSpace((string)card["CardId"]))
                {
                    answer = "a card needs a CardId";
                    return 400;
                }

                Cards.Add(card);
                var sendTo = card["SendTo"] as JArray ?? new JArray();
                answer = $"card {card["CardId"]} action {card["ActionType"]} to {sendTo.Count}: {string.Join(" ; ", sendTo.Select(x => x["Email"]))}";
            }
            else if (method == "GET" && path == "/api/v2/groupsync/external/groups")
            {
                answer = JsonConvert.SerializeObject(Groups.Keys);
            }
            else if (external.Success && method == "GET" && external.Groups[2].Success)
            {
                if (!Groups.TryGetValue(externalId, out var group))
                {
                    answer = $"no group {externalId}";
                    return 404;
                }

                answer = group["SyncDate"].ToString(Formatting.None);
            }
            else if (external.Success && method == "POST" && !external.Groups[2].Success)
            {
                var group = JObject.Parse(body);
                Groups[externalId] = group;
                answer = $"group {externalId} {group["Name"]} with {((JArray)group["Emails"]).Count} emails, sync date {group["SyncDate"].ToString(Formatting.None)}";
            }
            else if (external.Success && method == "DELETE" && !external.Groups[2].Success)
            {
                answer = Groups.Remove(externalId) ? $"group {externalId} deleted" : $"no group {externalId}";
            }
            else if (method == "DELETE" && path.StartsWith("/api/v2/groupsync/user/"))
            {
                var email = Uri.UnescapeDataString(path.Substring("/api/v2/groupsync/user/".Length));
                var found = Groups.Values.SelectMany(x => x["Emails"]).Where(x => (string)x == email).ToArray();
                foreach (var token in found)
                {
                    token.Remove();
                }

                answer = $"user {email} removed from {found.Length} groups";
            }
            else
            {
                answer = "unknown call";
                return 404;
            }

            return 200;
        }

        /// <summary>
        /// Each part of a multipart upload by its name, with its number of lines.
        /// </summary>
        private static Dictionary<string, int> CountCsvLines(string contentType, string body)
        {
            var boundary = "--" + Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            var parts = new Dictionary<string, int>();
            foreach (var part in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var name = Regex.Match(part, "name=\"?([^\";\r\n]+)");
                var start = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (!name.Success || start < 0)
                    continue;

                var content = part.Substring(start + 4).TrimEnd('\r', '\n');
                parts[name.Groups[1].Value] = content.Length == 0 ? 0 : content.Split('\n').Length;
            }

            return parts;
        }
    }
}
