// Stands in for the servers the ApplicationCommon clients call, which cannot be had here: the
// sign-in service and the maker's servers, Gateway (sign-in, translations tables), HotelOnline
// (workstation configuration, VAT rates), IxtaTra (report schemes) and the update package server.
// One HTTP server on 127.0.0.1 answers every request from its data file (data/servers.json), read
// again for each request, so a change to the file is served at once.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ServerStandIn
{
    public static class StandInServer
    {
        public static string DefaultDataFile => Path.Combine(AppContext.BaseDirectory, "ServerStandInData", "servers.json");

        /// <summary>
        /// Starts the server on 127.0.0.1 (port 0: a free one) with the data file (null: the one it
        /// ships with) and returns its address, e.g. "http://127.0.0.1:5080/". It runs until the
        /// process ends.
        /// </summary>
        public static string Start(int port = 0, string dataFile = null)
        {
            return Address(StartApplication(port, dataFile));
        }

        internal static WebApplication StartApplication(int port, string dataFile)
        {
            dataFile = Path.GetFullPath(dataFile ?? DefaultDataFile);
            Func<ServerData> data = () => JsonSerializer.Deserialize<ServerData>(File.ReadAllText(dataFile));

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
            var app = builder.Build();

            MapGateway(app, data);
            MapHotelOnline(app, data);
            MapIxtaTra(app, data);
            MapPortal(app, data);
            MapInstallation(app, data, Path.GetDirectoryName(dataFile));

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        internal static string Address(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";
        }

        private static void MapGateway(WebApplication app, Func<ServerData> data)
        {
            app.MapPost("/gateway/credentials/validate", (Credentials credentials) =>
            {
                var client = data().Clients.FirstOrDefault(c => c.Accounts.Any(a => string.Equals(a.Email, credentials.Email, StringComparison.OrdinalIgnoreCase)));
                var account = client?.Accounts.First(a => string.Equals(a.Email, credentials.Email, StringComparison.OrdinalIgnoreCase));
                string reason = account == null ? "EmailNotFound"
                    : account.Password != credentials.Password ? "PasswordIncorect"
                    : !account.HotelConsent ? "CredentialsUnvalidFromHotel"
                    : null;
                if (reason != null)
                    return Results.Ok(new { IsValid = false, FaliureReason = reason });

                var position = client.Positions.First(p => p.PositionToken == account.PositionToken);
                return Results.Ok(new
                {
                    IsValid = true,
                    FaliureReason = "None",
                    client.ClientToken,
                    client.ClientApiToken,
                    position.PositionToken,
                    account.Email,
                    PositionName = position.Name,
                    position.Printer,
                });
            });

            app.MapGet("/gateway/synchronization/{tableName}/last-timestamp", (string tableName) =>
            {
                var records = tableName switch
                {
                    "TranslationsLanguages" => data().Languages,
                    "TranslatedTextsTables" => data().TranslatedTexts,
                    _ => null,
                };
                return records == null ? Results.NotFound() : Results.Ok(records.Select(Timestamp).DefaultIfEmpty(0).Max());
            });

            // Records with a timestamp after startTimestamp and up to endTimestamp.
            app.MapGet("/gateway/synchronization/{actionName}", (string actionName, long? startTimestamp, long? endTimestamp, string languageSymbol) =>
            {
                if (startTimestamp == null || endTimestamp == null)
                    return Results.BadRequest("startTimestamp and endTimestamp are required");

                IEnumerable<JsonElement> records;
                if (actionName == "GetTranslationsLanguagesRecords")
                    records = data().Languages;
                else if (actionName == "GetTranslatedTexts" && !string.IsNullOrEmpty(languageSymbol))
                    records = data().TranslatedTexts.Where(t => t.GetProperty("LanguageSymbol").GetString() == languageSymbol);
                else if (actionName == "GetTranslatedTexts")
                    return Results.BadRequest("languageSymbol is required");
                else
                    return Results.NotFound();

                return Results.Ok(records.Where(r => Timestamp(r) > startTimestamp && Timestamp(r) <= endTimestamp));
            });
        }

        private static void MapHotelOnline(WebApplication app, Func<ServerData> data)
        {
            app.MapGet("/hotelonline/starter-configuration/{positionToken}", (string positionToken, HttpRequest request) =>
            {
                var client = data().Clients.FirstOrDefault(c => c.ClientApiToken == BearerToken(request));
                if (client == null)
                    return Results.Unauthorized();

                var position = client.Positions.FirstOrDefault(p => p.PositionToken == positionToken);
                return position == null ? Results.NotFound() : Results.Ok(position.StarterConfiguration);
            });

            app.MapGet("/hotelonline/vat-rates/{clientToken}", (string clientToken, HttpRequest request) =>
            {
                var client = data().Clients.FirstOrDefault(c => c.ClientToken == clientToken);
                if (client == null)
                    return Results.NotFound();

                return client.ClientApiToken != BearerToken(request) ? Results.Unauthorized() : Results.Ok(new { VATRates = client.VatRates });
            });
        }

        private static void MapIxtaTra(WebApplication app, Func<ServerData> data)
        {
            app.MapPost("/ixtatra/report-schemes/{name}", (string name) =>
                data().ReportSchemes.TryGetValue(name, out var scheme) ? Results.Text(scheme, "application/xml") : Results.NotFound());
        }

        /// <summary>
        /// The portal's page opens a session (a cookie); its documents are served only within one.
        /// </summary>
        private static void MapPortal(WebApplication app, Func<ServerData> data)
        {
            var sessions = new ConcurrentDictionary<string, bool>();
            app.MapGet("/portal/{**page}", (string page, HttpContext context) =>
            {
                if (!data().PortalDocuments.TryGetValue(page ?? "", out var document))
                {
                    string session = Guid.NewGuid().ToString("N");
                    sessions[session] = true;
                    context.Response.Headers.SetCookie = $"{PortalSessionCookie}={session}; Path=/portal";
                    return Results.Content(data().Portal, "text/html");
                }

                return context.Request.Cookies.TryGetValue(PortalSessionCookie, out var cookie) && sessions.ContainsKey(cookie)
                    ? Results.File(Convert.FromBase64String(document), "application/pdf") : Results.Unauthorized();
            });
        }

        private static void MapInstallation(WebApplication app, Func<ServerData> data, string dataFolder)
        {
            string packageFile() => Path.Combine(dataFolder, data().Installation.PackageFile);

            app.MapGet("/install/latest", (HttpRequest request) => Results.Ok(new
            {
                Version = data().Installation.LatestVersion,
                PackageUrl = $"{request.Scheme}://{request.Host}/install/packages/{Path.GetFileName(packageFile())}",
            }));

            app.MapGet("/install/packages/{fileName}", (string fileName) =>
                fileName == Path.GetFileName(packageFile()) ? Results.File(File.ReadAllBytes(packageFile()), "application/octet-stream", fileName) : Results.NotFound());
        }

        private const string PortalSessionCookie = "portal_session";

        private static long Timestamp(JsonElement record) => record.GetProperty("Timestamp").GetInt64();

        private static string BearerToken(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") ? header.Substring("Bearer ".Length) : null;
        }

        private record Credentials(string Email, string Password);
    }
}
