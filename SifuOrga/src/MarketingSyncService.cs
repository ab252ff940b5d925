/*
 * Reports a prospect's conversion into a member to the marketing server by posting their name,
 * email, origin and UTM fields with the new member id as JSON. The public entry starts the request
 * without waiting for it. Non-success status codes and exceptions are appended to a log file next
 * to the database.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SifuOrga;

public static class MarketingSyncService
{
    static string SyncUrl => AppConfig.Instanz.MarketingUrl + "/Mitglieder/api.php?action=sync_konversion";
    const string SyncKey = "SYNC_KEY_PLACEHOLDER";

    public static void KonversionMelden(Interessent i, int mitgliedId)
    {
        // The task is discarded, so the caller returns before the request finishes.
        _ = KonversionMeldenAsync(i, mitgliedId);
    }

    static async Task KonversionMeldenAsync(Interessent i, int mitgliedId)
    {
        // Nothing is sent unless the interface module is licensed.
        if (!LizenzModule.IstFreigeschaltet("Schnittstellen")) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Add("X-Sync-Key", SyncKey);
            // The conversion timestamp is local time, not UTC.
            var daten = new {
                vorname = i.Vorname, nachname = i.Nachname, email = i.Email,
                herkunft = i.Herkunft, utm_source = i.UtmQuelle, utm_medium = i.UtmMedium,
                utm_campaign = i.UtmKampagne, mitglied_id = mitgliedId,
                konvertiert_am = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            var json = JsonSerializer.Serialize(daten);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(SyncUrl, content);
            if (!resp.IsSuccessStatusCode)
                LogSchreiben($"Marketing-Sync fehlgeschlagen: HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { LogSchreiben("Marketing-Sync fehlgeschlagen: " + ex.Message); }
    }

    static void LogSchreiben(string text)
    {
        // Write errors are swallowed so logging can't break the sync. A database path without a
        // directory part falls back to ".".
        try
        {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(DatenbankService.DbPfad) ?? ".",
                "marketing_sync.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
        }
        catch { }
    }
}
