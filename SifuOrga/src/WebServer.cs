/*
 * Hosts an embedded ASP.NET Core server inside the desktop process for the tablet Blazor UI, its
 * API routes and member photos. StartenAsync builds and starts the app, keeping it in static
 * fields that Stoppen later uses, and both write failures to a log file instead of throwing. Every
 * request passes CORS, antiforgery, no-cache headers and a licence gate before any endpoint runs.
 * Only then do the redirects, the photo route, the API routes, static files or the Razor
 * components handle it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SifuOrga.BlazorUI;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SifuOrga
{
    public static class WebServer
    {
        /// <summary>
        /// Set by StartenAsync and read by Stoppen; if StartenAsync was never called, both are null
        /// and Stoppen only writes its log line.
        /// </summary>
        private static WebApplication? _app;
        private static CancellationTokenSource? _cts;

        /// <summary>
        /// Returns once the server is listening, not when it shuts down. Any startup exception is
        /// written to the log and swallowed, so callers see no failure.
        /// </summary>
        public static async Task StartenAsync(int port = 5100)
        {
            try
            {
                _cts = new CancellationTokenSource();

                var builder = WebApplication.CreateBuilder(
                    new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory,
                        // findet SifuOrga.staticwebassets.runtime.json auch unter anderem Host (Tests, examples)
                        ApplicationName = typeof(WebServer).Assembly.GetName().Name });

                builder.WebHost.UseUrls($"http://0.0.0.0:{port}");

                builder.WebHost.UseStaticWebAssets();  // blazor.web.js ausliefern
                builder.Logging.SetMinimumLevel(LogLevel.Warning);
                // The default policy allows any origin, method and header, and UseCors below
                // applies it.
                builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
                    p.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));

                builder.Services.AddRazorComponents()
                    .AddInteractiveServerComponents();

                // Registered as scoped, so each Blazor circuit gets its own instances, including
                // its own TabletAuthState.
                builder.Services.AddScoped<TabletAuthState>();
                builder.Services.AddScoped<IEmpfangDienst,       EmpfangDienst>();
                builder.Services.AddScoped<ITrainerboardDienst,  TrainerboardDienst>();
                builder.Services.AddScoped<IPruefungstagDienst,  PruefungstagDienst>();
                builder.Services.AddScoped<IFortschrittDienst,   FortschrittDienst>();

                _app = builder.Build();

                // Used only for the log: records where blazor.web.js is expected and whether it
                // exists, with a null web root shown as "(null)".
                var pruefBlazor = System.IO.Path.Combine(_app.Environment.WebRootPath ?? "(null)",
                    "_framework", "blazor.web.js");
                LogSchreiben($"ContentRoot: {_app.Environment.ContentRootPath}");
                LogSchreiben($"WebRoot:     {_app.Environment.WebRootPath}");
                LogSchreiben($"blazor.web.js erwartet unter: {pruefBlazor} - existiert: {System.IO.File.Exists(pruefBlazor)}");

                _app.UseCors();
                _app.UseAntiforgery();

                // ── Cache-Busting: keine Antwort darf gecacht werden ──────
                _app.Use(async (ctx, next) =>
                {
                    // This middleware is registered before the licence gate, so the 403 page
                    // carries these headers too.
                    ctx.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                    ctx.Response.Headers["Pragma"]        = "no-cache";
                    ctx.Response.Headers["Expires"]       = "0";
                    await next();
                });

                // ── Tablet-Lizenz-Gate: ohne Modul "Tablet" liefert jede
                //     Anfrage einen Sperrhinweis mit Status 403.
                _app.Use(async (ctx, next) =>
                {
                    // Sits ahead of every endpoint and of UseStaticFiles, so the API, photo and
                    // static file requests are blocked as well. The hint text is HTML-encoded
                    // before it is placed into the markup.
                    if (LizenzModule.IstFreigeschaltet("Tablet"))
                    { await next(); return; }
                    ctx.Response.StatusCode  = 403;
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    string hinweis = System.Net.WebUtility.HtmlEncode(
                        LizenzModule.SperrHinweis("Tablet"));
                    await ctx.Response.WriteAsync(
                        "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\">" +
                        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                        "<title>Sifu-Orga – Tablet-Funktionen</title></head>" +
                        "<body style=\"font-family:Segoe UI,Arial,sans-serif;background:#F5F5F5;margin:0;display:flex;align-items:center;justify-content:center;min-height:100vh\">" +
                        "<div style=\"background:#fff;border-radius:12px;padding:32px 40px;max-width:560px;box-shadow:0 4px 20px rgba(0,0,0,.08);text-align:center\">" +
                        "<div style=\"font-size:48px\">🔒</div>" +
                        "<h1 style=\"color:#1976D2;font-size:22px;margin:12px 0\">Tablet-Funktionen nicht freigeschaltet</h1>" +
                        "<p style=\"color:#424242;font-size:15px;line-height:1.5\">" + hinweis + "</p>" +
                        "</div></body></html>");
                });

                _app.MapGet("/",  () => Results.Redirect("/empfang", permanent: false));
                _app.MapGet("/tablet", () => Results.Redirect("/empfang", permanent: false));

                _app.MapGet("/fotos/{datei}", async (HttpContext ctx) =>
                {
                    // Only the final name segment of the route value is used, and it is looked up
                    // inside FotoOrdner.
                    string datei = Path.GetFileName((string)ctx.Request.RouteValues["datei"]!);
                    string pfad  = Path.Combine(FotoService.FotoOrdner, datei);
                    if (!System.IO.File.Exists(pfad))
                    { ctx.Response.StatusCode = 404; return; }
                    // Every photo is sent as JPEG whatever its file extension.
                    ctx.Response.ContentType = "image/jpeg";
                    await ctx.Response.SendFileAsync(pfad);
                });

                // API vor den Blazor-Endpunkten registrieren, damit ein Request
                // auf /api/empfang/... nicht zuerst auf einen Fallback (z.B. /empfang)
                // gematcht wird.
                EmpfangApi.MapRoutes(_app);
                TrainerboardApi.MapRoutes(_app);
                PruefungstagApi.Registrieren(_app);

                _app.UseStaticFiles();
                _app.MapRazorComponents<BlazorUI.BlazorRoot>()
                    .AddInteractiveServerRenderMode();

                // The token only covers startup; the running server is shut down by Stoppen
                // through StopAsync.
                await _app.StartAsync(_cts.Token);
                LogSchreiben($"WebServer gestartet auf Port {port}");
            }
            catch (Exception ex)
            {
                LogSchreiben($"FEHLER beim Starten: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public static void Stoppen()
        {
            try
            {
                _cts?.Cancel();
                // Blocks the calling thread until the host has stopped.
                _app?.StopAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                LogSchreiben("WebServer gestoppt");
            }
            catch (Exception ex)
            {
                LogSchreiben($"FEHLER beim Stoppen: {ex.Message}");
            }
        }

        private static void LogSchreiben(string text)
        {
            try
            {
                // Appends to webserver.log under the common application data folder, creating the
                // folder first. Any error here is ignored, so logging can never break start or
                // stop.
                string pfad = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SifuOrga", "webserver.log");
                Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                // Each entry is one line, prefixed with day.month.year and 24-hour time.
                System.IO.File.AppendAllText(pfad, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} — {text}\n");
            }
            catch { }
        }
    }

    public class WerbebereichWochenPunkt
    {
        public string Label  { get; set; } = "";
        public int    Anzahl { get; set; }
    }

    public class WerbebereichHerkunftZeile
    {
        public string Herkunft      { get; set; } = "";
        public int    Anzahl        { get; set; }
        /// <summary>
        /// A ready-formatted text held as a string next to the integer Anzahl.
        /// </summary>
        public string AnteilAnzeige { get; set; } = "";
    }
}
