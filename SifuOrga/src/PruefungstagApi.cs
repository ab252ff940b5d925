/*
 * Maps the exam-day web endpoints: member list, grade history, grade entry, certificate collection
 * days, school profile and photo upload. Every handler first checks the X-Token header with
 * TrainerboardApi.SessionGueltig. A failed check answers with JSON ok false and HTTP status 200,
 * so clients must read the ok field. Data goes through DatenbankService and certificates through
 * UrkundenService. The photo handler instead writes its file into FotoService.FotoOrdner and
 * updates the member row over its own SQLite connection.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;

namespace SifuOrga;

/// <summary>
/// API-Endpunkte für den Prüfungstag-Browser-Client.
/// POST /api/graduierungen/{mitgliedId}   – neuen Grad eintragen
/// GET  /api/graduierungen/{mitgliedId}   – Graduierungshistorie eines Mitglieds
/// </summary>
public static class PruefungstagApi
{
    public static void Registrieren(WebApplication app)
    {
        // Lists only members that pass the aktiv status filter, and the photo path is passed on as
        // stored.
        app.MapGet("/api/empfang/mitglieder", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            if (!TrainerboardApi.SessionGueltig(ctx.Request.Headers["X-Token"].ToString()))
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
            var alle = DatenbankService.MitgliederLaden("", "aktiv", "Alle");
            var result = new System.Collections.Generic.List<object>();
            foreach (var m in alle)
                result.Add(new { id = m.Id, vorname = m.Vorname, nachname = m.Nachname,
                    typ = m.Typ, grad = m.Grad, status = m.Status,
                    fotoPfad = m.FotoPfad });
            return Microsoft.AspNetCore.Http.Results.Json(result);
        });

        // Success returns a bare array, while a failed token check returns an object, so the
        // client has to tell the two apart by their shape.
        app.MapGet("/api/graduierungen/{mid}", (Microsoft.AspNetCore.Http.HttpContext ctx, int mid) =>
        {
            if (!TrainerboardApi.SessionGueltig(ctx.Request.Headers["X-Token"].ToString()))
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
            var liste = DatenbankService.GraduierungenLaden(mid);
            var result = new System.Collections.Generic.List<object>();
            foreach (var g in liste)
                result.Add(new { id = g.Id, mitgliedId = g.MitgliedId,
                    gradTyp = g.GradTyp, gradNummer = g.GradNummer,
                    datum = g.Datum, pruefer = g.Pruefer, notizen = g.Notizen });
            return Microsoft.AspNetCore.Http.Results.Json(result);
        });

        app.MapPost("/api/graduierungen/{mid}", async (
            Microsoft.AspNetCore.Http.HttpContext ctx, int mid) =>
        {
            if (!TrainerboardApi.SessionGueltig(ctx.Request.Headers["X-Token"].ToString()))
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });

            try
            {
                // Missing fields fall back to empty strings, grade number 0 and today's date as
                // yyyy-MM-dd. A body that is not JSON, or a gradNummer that is not a number,
                // throws here, and the outer catch returns the exception message.
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(ctx.Request.Body);
                var root = doc.RootElement;

                var g = new Graduierung
                {
                    MitgliedId = mid,
                    GradTyp    = root.TryGetProperty("gradTyp",    out var gt)  ? gt.GetString()  ?? "" : "",
                    GradNummer = root.TryGetProperty("gradNummer", out var gn)  ? gn.GetInt32()          : 0,
                    Datum      = root.TryGetProperty("datum",      out var da)  ? da.GetString()  ?? DateTime.Today.ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd"),
                    Pruefer    = root.TryGetProperty("pruefer",    out var pr)  ? pr.GetString()  ?? "" : "",
                    Notizen    = root.TryGetProperty("notizen",    out var nt)  ? nt.GetString()  ?? "" : ""
                };

                // The grade is committed before any certificate work starts.
                DatenbankService.GraduierungSpeichern(g);

                // Urkunde in Sammelmappen-PDF ergänzen
                try
                {
                    // The member is looked up only for the name on the certificate. An unknown id
                    // skips the certificate but still answers ok true.
                    var mitglied = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                                       .Find(m => m.Id == mid);
                    if (mitglied != null)
                    {
                        bool isKg          = g.GradTyp == "KG";
                        // GradTyp KG with GradNummer 3 gives isKg true and the label 3.KG.
                        string gradBezeichnung = $"{g.GradNummer}.{g.GradTyp}";
                        UrkundenService.UrkundeErgaenzen(
                            mid, mitglied.Vorname, mitglied.Nachname,
                            isKg, gradBezeichnung, g.Datum, g.Pruefer);
                    }
                }
                catch { /* Sammelmappe ist Zusatzfunktion – Fehler hier soll den Speicherprozess nicht stoppen */ }

                return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, fehler = ex.Message });
            }
        });

        // Sammelmappen-Tage: Liste aller Datumstage mit Mitgliederanzahl
        app.MapGet("/api/pruefungstag/sammelmappen",
                   (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            if (!TrainerboardApi.SessionGueltig(ctx.Request.Headers["X-Token"].ToString()))
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });

            // Each day carries separate counts of children and adults, and the list is sent under
            // tage next to ok.
            var tage = UrkundenService.SammelmappenListeLaden();
            var result = new System.Collections.Generic.List<object>();
            foreach (var t in tage)
                result.Add(new { datum = t.Datum, datumAnzeige = t.DatumAnzeige,
                    anzahlKinder = t.AnzahlKinder, anzahlErwachsene = t.AnzahlErwachsene });

            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, tage = result });
        });

        // Schulprofil (Name, Adresse, Kontakt) für Sammelmappen-Header im Browser
        app.MapGet("/api/schulprofil",
                   (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            if (!TrainerboardApi.SessionGueltig(ctx.Request.Headers["X-Token"].ToString()))
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });

            // The second tuple element is discarded and never sent to the browser.
            var (name, _, strasse, plz, ort, tel, email, website, _, _, _, _, _, _) =
                DatenbankService.SchulprofilLaden();

            return Microsoft.AspNetCore.Http.Results.Json(new
            {
                ok      = true,
                name    = name,
                strasse = strasse,
                plz     = plz,
                ort     = ort,
                telefon = tel,
                email   = email,
                website = website
            });
        });

        // Foto eines Mitglieds direkt am Prüfungstag aktualisieren.
        app.MapPut("/api/mitglieder/{id}/foto", async (
            Microsoft.AspNetCore.Http.HttpContext ctx, int id) =>
        {
            if (!TrainerboardApi.SessionGueltig(ctx.Request.Headers["X-Token"].ToString()))
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });

            try
            {
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(ctx.Request.Body);
                var root = doc.RootElement;

                if (!root.TryGetProperty("foto", out var fotoEl))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, fehler = "Kein Foto" });

                string base64 = fotoEl.GetString() ?? "";
                // Accepts plain Base64 or a data URL, dropping everything up to and including the
                // first comma, so "data:image/jpeg;base64,AAAA" leaves "AAAA". Invalid Base64
                // throws in FromBase64String, and the catch turns that into ok false.
                int kommaIdx = base64.IndexOf(',');
                if (kommaIdx >= 0) base64 = base64[(kommaIdx + 1)..];

                byte[] jpegBytes = System.Convert.FromBase64String(base64);

                // Foto-Ordner sicherstellen
                string ordner = FotoService.FotoOrdner;
                Directory.CreateDirectory(ordner);

                // Dateiname: {id}_pruefung_{yyyyMMdd}.jpg
                string dateiName = $"{id}_pruefung_{DateTime.Now:yyyyMMdd}.jpg";
                string zielPfad  = Path.Combine(ordner, dateiName);
                // The name holds the current local date, so a second upload for the same member on
                // the same day overwrites the earlier file.
                await File.WriteAllBytesAsync(zielPfad, jpegBytes);

                // DB aktualisieren
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();
                var cmd = conn.CreateCommand();
                // Only the file name is stored, so readers must combine it with the photo folder.
                // An unknown id updates no row but still answers ok true, with the file already
                // written.
                cmd.CommandText = "UPDATE Mitglieder SET FotoPfad=$pfad WHERE Id=$id";
                cmd.Parameters.AddWithValue("$pfad", dateiName);
                cmd.Parameters.AddWithValue("$id",   id);
                cmd.ExecuteNonQuery();

                return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, fehler = ex.Message });
            }
        });
    }
}
