// Stand-in for the equipment API, the portal server that the kiosk's MiddlewareService talks to.
// It serves products, product images, the planogram, advertisements and their media, badges and
// portal-owned settings from a store folder laid out like the kiosk's USB export (products.json,
// planogram.json, productimages.json, advertisements.json, Media/, plus badges.json and
// settings.json); a missing file gives an empty answer. It records what the kiosk posts under
// inbox/ in the store and gives it back on GET api/Received/{kind}. A wrong or missing X-Api-Key
// gets 401. It listens on 127.0.0.1 only.
// Start: dotnet run --project stubs/PortalStandIn -- --urls http://127.0.0.1:5101 --store <dir> --api-key <key>
using System.Net;
using System.Text.Json.Nodes;

namespace PortalStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            string store = Path.GetFullPath(builder.Configuration["store"] ?? "store");
            string apiKey = builder.Configuration["api-key"] ?? throw new ArgumentException("--api-key is required");
            int port = new Uri((builder.Configuration["urls"] ?? "http://127.0.0.1:5101").Split(';')[0]).Port;
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));

            var app = builder.Build();
            string media = Path.Combine(store, "Media");
            string inbox = Path.Combine(store, "inbox");
            object inboxLock = new object();

            app.Use(async (context, next) =>
            {
                if (context.Request.Headers["X-Api-Key"] != apiKey)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    return;
                }
                await next();
            });

            foreach (var (route, file, empty) in new[]
            {
                ("Products", "products.json", "[]"),
                ("ProductImages", "productimages.json", "[]"),
                ("Planogram", "planogram.json", "{}"),
                ("Advertisements", "advertisements.json", "[]"),
                ("Badges", "badges.json", "[]"),
                ("Settings", "settings.json", "[]"),
            })
            {
                app.MapGet("/api/" + route, () =>
                {
                    string path = Path.Combine(store, file);
                    return Results.Text(File.Exists(path) ? File.ReadAllText(path) : empty, "application/json");
                });
            }

            // The file under Media/ whose name holds the guid, as the USB export names them.
            app.MapGet("/api/DataFiles/{guid}", (string guid) =>
            {
                string path = Directory.Exists(media) ? Directory.GetFiles(media).FirstOrDefault(f => Path.GetFileName(f).Contains(guid)) : null;
                return path == null ? Results.NotFound() : Results.Json(new { DataFileGuid = guid, Data = File.ReadAllBytes(path) });
            });

            foreach (string kind in new[] { "Heartbeat", "Sales", "Messages", "Reloads", "Collections" })
            {
                string log = Path.Combine(inbox, kind + ".jsonl");

                app.MapPost("/api/" + kind, async (HttpRequest request) =>
                {
                    JsonNode body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                    var record = new JsonObject() { ["receivedUtc"] = DateTime.UtcNow, ["name"] = request.Query["name"].ToString(), ["body"] = body };
                    lock (inboxLock)
                    {
                        Directory.CreateDirectory(inbox);
                        File.AppendAllText(log, record.ToJsonString() + "\n");
                    }
                    return Results.Ok();
                });

                app.MapGet("/api/Received/" + kind, () =>
                {
                    var records = new JsonArray();
                    lock (inboxLock)
                    {
                        if (File.Exists(log))
                        {
                            foreach (string line in File.ReadAllLines(log))
                            {
                                records.Add(JsonNode.Parse(line));
                            }
                        }
                    }
                    return Results.Text(records.ToJsonString(), "application/json");
                });
            }

            return app;
        }
    }
}
