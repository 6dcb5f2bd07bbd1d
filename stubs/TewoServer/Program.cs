/*
 * Stands in for the TeWo telemetry server: an HTTP server on 127.0.0.1 that answers the two calls
 * the plug-in's TeWo client makes, login and the beverage sales export. Users and sales come from
 * a JSON data file that is read again on every request, so edits show at once; tokens live in
 * memory until the server stops. Usage: TewoServer <port> [data file, default tewo.json].
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TewoServer
{
    public static class Program
    {
        private static readonly HashSet<string> tokens = new HashSet<string>();

        public static void Main(string[] args)
        {
            var dataPath = args.Length > 1 ? args[1] : "tewo.json";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"TeWo replacement on http://127.0.0.1:{args[0]}/, data {Path.GetFullPath(dataPath)}");

            while (true)
            {
                var context = listener.GetContext();
                int status;
                string body;
                try
                {
                    (status, body) = Handle(context.Request, JsonNode.Parse(File.ReadAllText(dataPath)));
                }
                catch (Exception ex)
                {
                    (status, body) = (400, new JsonObject { ["detail"] = ex.Message }.ToJsonString());
                }

                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl} -> {status}");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        }

        private static (int Status, string Body) Handle(HttpListenerRequest request, JsonNode data)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/api/login")
            {
                var login = JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                if (!data["users"].AsArray().Any(u => (string)u["username"] == (string)login["username"] && (string)u["password"] == (string)login["password"]))
                {
                    return (401, "{\"detail\":\"Unable to log in with provided credentials.\"}");
                }

                var token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return (200, new JsonObject { ["token"] = token, ["jwt"] = Guid.NewGuid().ToString("N"), ["access_key"] = Guid.NewGuid().ToString("N") }.ToJsonString());
            }

            if (request.HttpMethod == "GET" && path == "/api/data/beverages/export1s_extended/")
            {
                var authorization = request.Headers["Authorization"] ?? "";
                if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring("Bearer ".Length)))
                {
                    return (401, "{\"detail\":\"Invalid token.\"}");
                }

                // Both bounds are inclusive; the device is the sale's machine.
                var query = request.QueryString;
                var from = DateTime.Parse(query["device_date__gte"], CultureInfo.InvariantCulture);
                var to = DateTime.Parse(query["device_date__lte"], CultureInfo.InvariantCulture);
                var sales = data["sales"].AsArray().Where(s => s["machine_id"].ToString() == query["device__id"]
                    && s["date"].GetValue<DateTime>() >= from && s["date"].GetValue<DateTime>() <= to);
                return (200, "[" + string.Join(",", sales.Select(s => s.ToJsonString())) + "]");
            }

            return (404, "{\"detail\":\"Not found.\"}");
        }
    }
}
