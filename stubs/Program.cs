// Stand-in for two servers that ReaderUtils calls and that can't be had here: the Flow server's
// RemotePreferences.svc (SOAP 1.1) and Google's geocoding JSON API. It answers from preferences.txt and places.json.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace ReaderUtils.Stub {
    public static class Program {
        private static readonly string DataFolder = AppContext.BaseDirectory;

        public static void Main(string[] args) {
            Start(int.Parse(args[0]));
            Console.WriteLine("Stand-in server listening on http://127.0.0.1:{0}/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port) {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(() => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    Serve(context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListenerContext context) {
            var request = context.Request;
            string contentType = "text/plain", body = "Flow server stand-in";
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/FlowCode/Preferences/RemotePreferences.svc") {
                contentType = "text/xml; charset=utf-8";
                body = Preferences();
            } else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/maps/api/geocode/json") {
                contentType = "application/json";
                // Any key or sensor query parameter is ignored here, unlike Google's geocoding
                // service, which answers REQUEST_DENIED when no valid API key is given.
                body = Places(request.QueryString["address"], request.QueryString["latlng"]);
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            if (request.HttpMethod != "HEAD") { context.Response.OutputStream.Write(bytes, 0, bytes.Length); }
            context.Response.Close();
        }

        /// <summary>
        /// The GetPreferenceKeys answer: a RemotePreferenceItem for each line of preferences.txt.
        /// </summary>
        private static string Preferences() {
            var items = File.ReadAllLines(Path.Combine(DataFolder, "preferences.txt"))
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split('\t').Select(SecurityElement.Escape).ToArray())
                .Select(f => string.Format("<a:RemotePreferenceItem><a:KeyGroupName>{0}</a:KeyGroupName><a:KeyName>{1}</a:KeyName>" +
                    "<a:KeyValue i:type=\"b:string\" xmlns:b=\"http://www.w3.org/2001/XMLSchema\">{2}</a:KeyValue></a:RemotePreferenceItem>", f[0], f[1], f[2]));
            return "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                "<GetPreferenceKeysResponse xmlns=\"http://tempuri.org/\"><GetPreferenceKeysResult" +
                " xmlns:a=\"http://schemas.datacontract.org/2004/07/Flow.FlowCode.Preferences\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                string.Concat(items) + "</GetPreferenceKeysResult></GetPreferenceKeysResponse></s:Body></s:Envelope>";
        }

        /// <summary>
        /// The geocoding answer: the places whose address holds every word of the address asked for,
        /// or all places, nearest first, to the latlng asked for.
        /// </summary>
        private static string Places(string address, string latlng) {
            var places = JsonNode.Parse(File.ReadAllText(Path.Combine(DataFolder, "places.json")), null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsArray().Select(place => place.DeepClone());
            if (address != null) {
                var words = address.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                places = places.Where(place => words.All(word => ((string)place["formatted_address"]).Contains(word, StringComparison.OrdinalIgnoreCase)));
            } else if (latlng != null) {
                var point = latlng.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                places = places.OrderBy(place => Math.Pow((double)place["geometry"]["location"]["lat"] - point[0], 2) +
                    Math.Pow((double)place["geometry"]["location"]["lng"] - point[1], 2));
            }
            var results = new JsonArray(places.ToArray());
            // Only OK or ZERO_RESULTS comes back here, whereas Google can also answer statuses
            // such as INVALID_REQUEST or OVER_QUERY_LIMIT.
            return new JsonObject { ["results"] = results, ["status"] = results.Count > 0 ? "OK" : "ZERO_RESULTS" }.ToJsonString();
        }
    }
}
