// A small working stand-in for Discord's webhook API, for running Skald against on this machine:
// HTTPS on 127.0.0.1 with a throwaway certificate made at start, messages posted, edited and read
// back, and the webhook rate limit answered with 429 and retry_after as Discord does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DiscordWebhook
{
    public sealed class WebhookServer
    {
        // Discord lets a webhook post a handful of times in a couple of seconds, then answers 429.
        public const int BurstLimit = 5;
        public const double BurstSeconds = 2.0;

        /// <summary>
        /// Ids only count up from a fixed start, unlike Discord's time-based snowflakes, so they
        /// carry no send time.
        /// </summary>
        private long _nextId = 1300000000000000000;
        private readonly ConcurrentDictionary<string, JsonObject> _messages = new ConcurrentDictionary<string, JsonObject>();
        private readonly ConcurrentDictionary<string, Queue<DateTime>> _recent = new ConcurrentDictionary<string, Queue<DateTime>>();

        /// <summary>Every message taken or edited, as "POST id", "PATCH id", with its body.</summary>
        public event Action<string> Took;

        public X509Certificate2 Certificate { get; }

        public WebhookServer()
        {
            Certificate = MakeCertificate();
        }

        /// <summary>Removes a message, as deleting it in Discord does.</summary>
        public bool Delete(string id) => _messages.TryRemove(id, out _);

        public WebApplication Build(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(Certificate)));
            var app = builder.Build();
            app.MapPost("/api/webhooks/{hook}/{token}", (Func<HttpContext, string, string, Task<IResult>>)Post);
            app.MapMethods("/api/webhooks/{hook}/{token}/messages/{id}", new[] { "PATCH" }, (Func<HttpContext, string, string, string, Task<IResult>>)Patch);
            app.MapGet("/api/webhooks/{hook}/{token}/messages/{id}", (string hook, string token, string id) =>
                _messages.TryGetValue(Key(hook, token, id), out var m) ? Results.Text(m.ToJsonString(), "application/json") : NotFound());
            app.MapDelete("/api/webhooks/{hook}/{token}/messages/{id}", (string hook, string token, string id) =>
                _messages.TryRemove(Key(hook, token, id), out _) ? Results.NoContent() : NotFound());
            return app;
        }

        /// <summary>
        /// The token is never checked and any hook is accepted, unlike Discord, which rejects an
        /// unknown webhook or a wrong token.
        /// </summary>
        private async Task<IResult> Post(HttpContext http, string hook, string token)
        {
            var limited = Limit(hook);
            if (limited != null) return limited;
            var body = await Read(http);
            // An empty JSON object passes and is stored, unlike Discord, which answers 400 with
            // code 50006 for a message with nothing in it.
            if (body == null) return Bad();
            string id = Interlocked.Increment(ref _nextId).ToString();
            body["id"] = id;
            body["webhook_id"] = hook;
            _messages[Key(hook, token, id)] = body;
            Took?.Invoke("POST " + id + " " + body.ToJsonString());
            bool wait = string.Equals(http.Request.Query["wait"], "true", StringComparison.OrdinalIgnoreCase);
            return wait ? Results.Text(body.ToJsonString(), "application/json") : Results.NoContent();
        }

        private async Task<IResult> Patch(HttpContext http, string hook, string token, string id)
        {
            var limited = Limit(hook);
            if (limited != null) return limited;
            if (!_messages.ContainsKey(Key(hook, token, id))) return NotFound();
            var body = await Read(http);
            if (body == null) return Bad();
            body["id"] = id;
            body["webhook_id"] = hook;
            // The stored message becomes the body as sent, unlike Discord, where an edit changes
            // only the fields it names.
            _messages[Key(hook, token, id)] = body;
            Took?.Invoke("PATCH " + id + " " + body.ToJsonString());
            return Results.Text(body.ToJsonString(), "application/json");
        }

        private IResult Limit(string hook)
        {
            var now = DateTime.UtcNow;
            var recent = _recent.GetOrAdd(hook, _ => new Queue<DateTime>());
            lock (recent)
            {
                while (recent.Count > 0 && (now - recent.Peek()).TotalSeconds >= BurstSeconds) recent.Dequeue();
                if (recent.Count >= BurstLimit)
                {
                    double wait = BurstSeconds - (now - recent.Peek()).TotalSeconds;
                    return Results.Json(new { message = "You are being rate limited.", retry_after = Math.Round(wait, 3), global = false }, statusCode: 429);
                }
                recent.Enqueue(now);
            }
            return null;
        }

        private static async Task<JsonObject> Read(HttpContext http)
        {
            try
            {
                using var reader = new StreamReader(http.Request.Body);
                return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject;
            }
            catch (JsonException) { return null; }
        }

        private static string Key(string hook, string token, string id) => hook + "/" + token + "/" + id;
        private static IResult NotFound() => Results.Json(new { message = "Unknown Message", code = 10008 }, statusCode: 404);
        private static IResult Bad() => Results.Json(new { message = "Cannot send an empty or malformed message", code = 50006 }, statusCode: 400);

        // Made afresh at every start, so no key is ever kept or committed.
        private static X509Certificate2 MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string certFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--cert") certFile = args[++i];
            }
            if (port <= 0 || certFile == null)
            {
                Console.Error.WriteLine("usage: DiscordWebhook --port N --cert FILE");
                return 2;
            }
            var server = new WebhookServer();
            File.WriteAllText(certFile, server.Certificate.ExportCertificatePem() + "\n");
            server.Took += line => Console.WriteLine(line);
            var app = server.Build(port);
            Console.WriteLine("Discord webhook stand-in on https://127.0.0.1:" + port + "/api/webhooks/{id}/{token}; its certificate is in " + certFile + ".");
            app.Run();
            return 0;
        }
    }
}
