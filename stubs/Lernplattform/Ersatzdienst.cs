/*
 * Stand-in for the learning platform's and the marketing site's web services, which cannot be
 * reached here: one ASP.NET Core app on 127.0.0.1 at a port chosen at start, answering
 * /Mitglieder/api.php?action=... for only the actions LernplattformSyncService and
 * MarketingSyncService call, with all data in memory. Start returns the base address for the
 * settings LernplattformUrl and MarketingUrl (config.json); run on its own, it prints that address.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lernplattform;

public static class Ersatzdienst
{
    /// <summary>Accounts by e-mail: the member data last pushed, with the temporary password.</summary>
    public static readonly ConcurrentDictionary<string, JsonObject> Konten = new();
    /// <summary>Training cancellations by date (yyyy-MM-dd), as the members' app reports them.</summary>
    public static readonly ConcurrentDictionary<string, List<Absage>> Absagen = new();
    public static readonly ConcurrentQueue<JsonObject> Konversionen = new();
    public static string LetzterBeitragsabgleich = "";

    public record Absage(string Vorname, string Nachname, string Notiz, string CreatedAt);

    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    static WebApplication? _app;

    public static string Start()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.MapMethods("/Mitglieder/api.php", new[] { "GET", "POST" }, Bearbeiten);
        _app.StartAsync().GetAwaiter().GetResult();
        return _app.Urls.First();
    }

    public static void Main()
    {
        Console.WriteLine(Start());
        _app!.WaitForShutdown();
    }

    static IResult Antwort(object data) => Results.Json(new { data }, Json);
    static IResult Fehler(string text, int status) => Results.Json(new { error = text }, statusCode: status);

    static async Task<IResult> Bearbeiten(HttpRequest anfrage)
    {
        string aktion = anfrage.Query["action"].ToString();
        if (string.IsNullOrEmpty(anfrage.Headers[aktion == "sync_konversion" ? "X-Sync-Key" : "X-Api-Key"]))
            return Fehler("Schlüssel fehlt", 401);
        var daten = anfrage.Method == "POST" ? (await JsonNode.ParseAsync(anfrage.Body))!.AsObject() : new JsonObject();
        switch (aktion)
        {
            case "push_member":
                string email = (string)daten["email"]!;
                daten["temp_passwort"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(5));
                if (Konten.TryAdd(email, daten))
                    return Antwort(new { aktion = "angelegt", temp_passwort = (string)daten["temp_passwort"]! });
                daten["temp_passwort"] = Konten[email]["temp_passwort"]!.DeepClone();
                Konten[email] = daten;
                return Antwort(new { aktion = "aktualisiert" });
            case "push_beitragsabgleich":
                LetzterBeitragsabgleich = (string?)daten["letzter_beitragsabgleich"] ?? "";
                return Antwort(new { });
            case "mitglieder_app_status_abrufen":
                return Antwort(Konten.Values.Select(k => new
                {
                    sifuorga_id = (int?)k["sifuorga_id"], email = (string?)k["email"],
                    vorname = (string?)k["vorname"], nachname = (string?)k["nachname"], last_login = (string?)null
                }));
            case "krankmeldungen_abrufen":
                return Antwort(Absagen.TryGetValue(anfrage.Query["datum"].ToString(), out var liste) ? liste : new List<Absage>());
            case "sync_konversion":
                Konversionen.Enqueue(daten);
                return Antwort(new { });
            default:
                return Fehler("Unbekannte Aktion", 400);
        }
    }
}
