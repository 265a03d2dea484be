// Stand-in for the vendor's remote terminal server, which commands other machines and is not rebuilt: it answers the
// connect call with the local broker's settings and declares the terminal's queue, takes task completions, lets a user
// create a task or push a config for a terminal (published to its queue), and takes the plug-in's Sentry and ELK events.
// It prints all that it receives. The broker is the real one (RabbitMQ on this machine, its default settings).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;

namespace RemoteTerminalServer
{
    public sealed class Server
    {
        private const string Component = "/api/v1/terminals/{terminalId}/components/{component}";
        private readonly ConnectionFactory _broker = new ConnectionFactory { Port = 5672 };
        private readonly IModel _channel;
        private readonly Action<string> _print;

        public Server(string url, Action<string> print)
        {
            _print = print;
            _channel = _broker.CreateConnection().CreateModel();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            App = builder.Build();
            App.Urls.Add(url);
            App.Use((context, next) =>
            {
                context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
                return next(context);
            });
            App.MapPut(Component + "/connect", async (string terminalId, string component, HttpRequest request) =>
            {
                var attributes = (await ReadJson(request))["attributes"].AsArray();
                _print($"connect {terminalId}-{component}: " + string.Join(", ", attributes.Select(a => $"{a["key"]}={a["value"]}")));
                lock (_channel)
                {
                    _channel.QueueDeclare($"{terminalId}-{component}", true, false, true, null);
                }

                return Results.Json(new
                {
                    rabbitMqConfig = new
                    {
                        host = _broker.HostName, vhost = _broker.VirtualHost, port = _broker.Port,
                        user = _broker.UserName, password = _broker.Password
                    }
                });
            });
            App.MapPut("/api/v1/tasks/{id}", async (string id, HttpRequest request) =>
            {
                var body = await ReadJson(request);
                _print($"task {id} {body["status"]}: {body["result"]?.ToJsonString()}");
            });
            App.MapPost(Component + "/tasks", async (string terminalId, string component, HttpRequest request) =>
            {
                var body = await ReadJson(request);
                return CreateTask(terminalId, component, (string)body["method"], body["payload"]?.DeepClone());
            });
            App.MapPost(Component + "/config", async (string terminalId, string component, HttpRequest request) =>
                PushConfig(terminalId, component, await ReadJson(request)));
            // Takes Sentry envelopes but answers with an empty body, unlike Sentry, which replies
            // with the event id.
            App.MapPost("/api/{projectId}/envelope", async (HttpRequest request) =>
            {
                var lines = (await ReadText(request)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                for (var i = 1; i + 1 < lines.Length; i++)
                {
                    if ((string)JsonNode.Parse(lines[i])["type"] == "event")
                    {
                        var sentryEvent = JsonNode.Parse(lines[++i]);
                        _print($"sentry {sentryEvent["level"]} {sentryEvent["logentry"]?["message"]} tags {sentryEvent["tags"]?.ToJsonString()}");
                    }
                }
            });
            // Reports only a version number, unlike Elasticsearch, whose root also gives node,
            // cluster and build data.
            App.MapGet("/", () => Results.Json(new { version = new { number = "7.17.0" } }));
            App.MapPost("/_bulk", async (HttpRequest request) =>
            {
                var lines = (await ReadText(request)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                for (var i = 1; i < lines.Length; i += 2)
                {
                    var document = JsonNode.Parse(lines[i]);
                    _print($"elk {document["level"]} {document["message"]} fields {document["fields"]?.ToJsonString()}");
                }

                // Always reports success with no items, unlike Elasticsearch, which lists a result
                // per document and flags failures.
                return Results.Json(new { took = 0, errors = false, items = new object[0] });
            });
        }

        public WebApplication App { get; }

        public Guid CreateTask(string terminalId, string component, string method, JsonNode payload)
        {
            var id = Guid.NewGuid();
            Publish(terminalId, component, "create_task", new JsonObject { ["id"] = id, ["method"] = method, ["payload"] = payload });
            return id;
        }

        public string PushConfig(string terminalId, string component, JsonNode config)
        {
            Publish(terminalId, component, "update_config", new JsonObject { ["data"] = config });
            return "pushed";
        }

        private void Publish(string terminalId, string component, string method, JsonNode data)
        {
            var message = new JsonObject { ["method"] = method, ["data"] = data }.ToJsonString();
            _print($"publish {terminalId}-{component}: {message}");
            lock (_channel)
            {
                _channel.BasicPublish("", $"{terminalId}-{component}", null, Encoding.UTF8.GetBytes(message));
            }
        }

        private static async Task<JsonNode> ReadJson(HttpRequest request)
        {
            return JsonNode.Parse(await ReadText(request));
        }

        private static async Task<string> ReadText(HttpRequest request)
        {
            var body = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
            using (var reader = new StreamReader(body))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
