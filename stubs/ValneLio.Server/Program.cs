// A plain stand-in of the ValneLio service, which this project cannot have: sign-in, account,
// usage, analysis, live relay and companion routes as the program's clients call them, with
// in-memory state and answers computed from each request. Subscription answers are unpaid
// (enforced, cannot analyse) until a test's own call to /test/state sets them.
// Listens on http://127.0.0.1:8787 unless --urls (or ASPNETCORE_URLS) says otherwise.
using ValneLio.Server;

ServerApp.Build(args).Run();

namespace ValneLio.Server
{
    /// <summary>The stand-in, built but not started, so tests can host it in-process.</summary>
    public static class ServerApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:8787");
            }
            var app = builder.Build();
            app.UseWebSockets();

            var store = new Store();
            AnalysisRoutes.Map(app, store);
            AuthRoutes.Map(app, store);
            LiveRoutes.Map(app, store);
            CompanionRoutes.Map(app, store);
            TestRoutes.Map(app, store);
            return app;
        }
    }
}
