// Stand-in for the app's booking REST API (SharedApp.ServiceConnectionUrl, served under /api/) and for the Mapbox geocoding/directions paths MapboxService calls (at the root); state in memory, seeded from Data/*.json.
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BookingApi
{
    public static class Program
    {
        /// <summary>
        /// Paths under /api/ that answer without a Bearer token.
        /// </summary>
        private static readonly string[] OpenPaths = { "/api/clients", "/api/oauth/", "/api/appConfiguration/mine", "/api/terms/" };

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var dataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
            // Data/server.json holds the settings; command-line arguments (e.g. --AccessTokenSeconds 60) override them.
            builder.Configuration.AddJsonFile(Path.Combine(dataFolder, "server.json")).AddEnvironmentVariables("BOOKINGAPI_").AddCommandLine(args);
            builder.Logging.ClearProviders();
            builder.Services.ConfigureHttpJsonOptions(o =>
            {
                o.SerializerOptions.PropertyNamingPolicy = null;
                o.SerializerOptions.DictionaryKeyPolicy = null;
                o.SerializerOptions.PropertyNameCaseInsensitive = true;
                o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
            });

            var app = builder.Build();
            var store = new Store(builder.Configuration.Get<Settings>(), dataFolder);
            // One request at a time, so the in-memory state needs no further locking.
            var gate = new SemaphoreSlim(1, 1);

            app.Use(async (context, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    var path = context.Request.Path.Value ?? "";
                    if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && !IsOpen(path))
                    {
                        var user = store.UserFromAuthorization(context.Request.Headers.Authorization);
                        if (user == null)
                        {
                            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                            return;
                        }
                        context.Items["User"] = user;
                    }
                    await next();
                }
                finally
                {
                    gate.Release();
                }
            });

            var api = app.MapGroup("/api");
            AccountEndpoints.Map(api, app, store);
            OrderEndpoints.Map(api, store);
            PaymentEndpoints.Map(api, app, store);
            DriverEndpoints.Map(api, store);
            TransitEndpoints.Map(api, app, store);
            // The Mapbox paths sit outside the Bearer check and no access_token query parameter is
            // read, so these requests succeed without any token, unlike the Mapbox service, which
            // answers 401 when access_token is missing or invalid.
            MapboxEndpoints.Map(app, store);

            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Booking API stand-in listening on " + string.Join(", ", app.Urls) + " (API under /api/, Mapbox paths at the root)"));
            app.Run();
        }

        private static bool IsOpen(string path)
        {
            foreach (var open in OpenPaths)
            {
                if (path.StartsWith(open, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
