/*
 * Exposes a small JSON HTTP API over the app's SQLite database, with logins producing random
 * tokens that are kept in an in-memory dictionary for eight hours. A login, over HTTP or
 * in-process through DirektAnmelden, checks the user against the Benutzer table and stores a
 * token; every other route reads the X-Token header and passes it to SessionGueltig before
 * touching data. The routes list active courses, this ISO week's prescribed exercises and all
 * active exercises, and one POST archives a lesson with its exercises in a transaction. Failures
 * are reported in the JSON body as ok=false rather than through HTTP status codes. Tokens exist
 * only in process memory, so a restart drops every session.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SifuOrga;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    /// <summary>
    /// All state is the static _sessions dictionary, and each read or write of it happens inside
    /// lock(_sessions), because route handlers can run concurrently on different threads.
    /// </summary>
    public static class TrainerboardApi
    {
        // Simples Token-Store: token → (benutzername, ablaufzeit)
        private static readonly Dictionary<string, (string Benutzer, DateTime Ablauf)> _sessions = new();

        /// <summary>
        /// Registers the endpoints on app, so it has to run before the app starts serving. Each
        /// handler opens its own SqliteConnection on DatenbankService.DbPfad and disposes it when
        /// the handler ends.
        /// </summary>
        public static void MapRoutes(WebApplication app)
        {
            // ── Login ────────────────────────────────────────────
            app.MapPost("/api/login", async (HttpContext ctx) =>
            {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                // Expects a flat JSON object with string values, for example
                // {"username":"trainer1","password":"x"}. A missing key becomes an empty string,
                // and a literal JSON null body leaves p null so both fields are empty. A malformed
                // body throws here, before the try below.
                var p = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(body);
                string u = p?.GetValueOrDefault("username") ?? "";
                string pw = p?.GetValueOrDefault("password") ?? "";
                bool gueltig = false;
                try
                {
                    using var con = new SqliteConnection($"Data Source={SifuOrga.DatenbankService.DbPfad}");
                    con.Open();
                    var cmd = con.CreateCommand();
                    // Matches on the lowercased username plus the value Vergleichswert returns for
                    // it, and counts only users with Aktiv=1; a count above zero means the
                    // credentials are valid.
                    cmd.CommandText = "SELECT COUNT(*) FROM Benutzer WHERE Username=$u AND PasswordHash=$h AND Aktiv=1";
                    cmd.Parameters.AddWithValue("$u", u.ToLower());
                    cmd.Parameters.AddWithValue("$h", SifuOrga.PasswortHash.Vergleichswert(con, u.ToLower(), pw));
                    gueltig = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
                catch (Exception ex)
                {
                    // Database errors are returned as ok=false with the exception text, separately
                    // from the fixed message for wrong credentials.
                    return Results.Json(new { ok = false, fehler = ex.Message });
                }
                if (!gueltig) return Results.Json(new { ok = false, fehler = "Ungültige Anmeldedaten" });
                // The token is a GUID in "N" format, which is 32 hex digits without hyphens.
                string tok = Guid.NewGuid().ToString("N");
                // The session stores u as typed, not lowercased, so the trainer name later written
                // on archived lessons keeps the client's spelling. Expiry is the local time now
                // plus eight hours.
                lock (_sessions) _sessions[tok] = (u, DateTime.Now.AddHours(8));
                return Results.Json(new { ok = true, token = tok, user = u });
            });

            // ── Ping / Sitzung prüfen ────────────────────────────────
            app.MapGet("/api/ping", (HttpContext ctx) =>
            {
                // A missing header yields an empty string, which SessionGueltig rejects.
                string tok = ctx.Request.Headers["X-Token"].ToString();
                bool gueltig = SessionGueltig(tok);
                // Checking a token also removes it if it has expired, so a ping can end a session.
                return Results.Json(new { ok = gueltig });
            });

            // ── Kurse ─────────────────────────────────────────────
            app.MapGet("/api/kurse", (HttpContext ctx) =>
            {
                string tok = ctx.Request.Headers["X-Token"].ToString();
                // An invalid or expired token gets only {ok:false}, with no error text.
                if (!SessionGueltig(tok)) return Results.Json(new { ok = false });
                // KurseLaden supplies the courses, and only active ones are sent, each trimmed to
                // five fields.
                var kurse = SifuOrga.DatenbankService.KurseLaden()
                    .Where(k => k.Aktiv)
                    .Select(k => new { id = k.Id, name = k.Name, tag = k.Tag, zeit = k.Zeit, trainer = k.Trainer })
                    .ToList();
                return Results.Json(new { ok = true, kurse });
            });

            // ── Wochenvorgabe für Kurs ────────────────────────────
            app.MapGet("/api/vorgabe/{kursId}", (HttpContext ctx, int kursId) =>
            {
                string tok = ctx.Request.Headers["X-Token"].ToString();
                if (!SessionGueltig(tok))
                    return Results.Json(new { ok = false });

                // Week and year both come from ISOWeek so that they agree: in early January the
                // ISO week can still belong to the previous year, which DateTime.Today.Year would
                // miss.
                int kw = System.Globalization.ISOWeek.GetWeekOfYear(DateTime.Today);
                int jahr = System.Globalization.ISOWeek.GetYear(DateTime.Today);
                var uebungen = new List<object>();

                try
                {
                    using var con = new SqliteConnection($"Data Source={SifuOrga.DatenbankService.DbPfad}");
                    con.Open();
                    var cmd = con.CreateCommand();
                    // Rows with KursId NULL are prescriptions for every course and are returned
                    // together with the course-specific ones. The LEFT JOINs keep prescriptions
                    // whose exercise or block row is missing, which is why the reads below check
                    // for nulls.
                    cmd.CommandText = @"
                        SELECT v.UebungId, u.Titel, b.Name, b.Farbe
                        FROM VtKursvorgabe v
                        LEFT JOIN VtUebungen u ON u.Id = v.UebungId
                        LEFT JOIN VtBloecke b  ON b.Id = u.BlockId
                        WHERE v.Kw=$kw AND v.Jahr=$j
                          AND (v.KursId=$kid OR v.KursId IS NULL)
                        ORDER BY b.Sortierung, u.Titel";
                    cmd.Parameters.AddWithValue("$kw", kw);
                    cmd.Parameters.AddWithValue("$j", jahr);
                    cmd.Parameters.AddWithValue("$kid", kursId);
                    using var r = cmd.ExecuteReader();
                    // gewaehlt is true on every row, so each listed exercise is marked as
                    // preselected; a missing block colour falls back to #4CAF82.
                    while (r.Read())
                        uebungen.Add(new
                        {
                            id = r.GetInt32(0),
                            titel = r.IsDBNull(1) ? "" : r.GetString(1),
                            block = r.IsDBNull(2) ? "" : r.GetString(2),
                            farbe = r.IsDBNull(3) ? "#4CAF82" : r.GetString(3),
                            gewaehlt = true
                        });
                }
                catch (Exception ex)
                {
                    return Results.Json(new { ok = false, fehler = ex.Message });
                }

                // The response includes kw, the ISO week the query used.
                return Results.Json(new { ok = true, kw, liste = uebungen });
            });

            // ── Übungen (alle aktiven) ─────────────────
            app.MapGet("/api/uebungen", (HttpContext ctx) =>
            {
                string tok = ctx.Request.Headers["X-Token"].ToString();
                if (!SessionGueltig(tok)) return Results.Json(new { ok = false });

                var liste = new List<object>();
                try
                {
                    using var con = new SqliteConnection($"Data Source={SifuOrga.DatenbankService.DbPfad}");
                    con.Open();
                    var cmd = con.CreateCommand();
                    // Unlike the weekly list, this returns every active exercise regardless of
                    // course or week, and it includes the description.
                    cmd.CommandText = @"
                        SELECT u.Id, u.Titel, u.Beschreibung, b.Name, b.Farbe
                        FROM VtUebungen u
                        LEFT JOIN VtBloecke b ON b.Id = u.BlockId
                        WHERE u.Aktiv = 1
                        ORDER BY b.Sortierung, u.Titel";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        liste.Add(new
                        {
                            id = r.GetInt32(0),
                            titel = r.IsDBNull(1) ? "" : r.GetString(1),
                            beschreibung = r.IsDBNull(2) ? "" : r.GetString(2),
                            block = r.IsDBNull(3) ? "" : r.GetString(3),
                            farbe = r.IsDBNull(4) ? "#4CAF82" : r.GetString(4)
                        });
                }
                catch (Exception ex)
                {
                    return Results.Json(new { ok = false, fehler = ex.Message });
                }
                return Results.Json(new { ok = true, liste });
            });

            // ── Stunde archivieren ────────────────────────────────
            app.MapPost("/api/stunde/archivieren", async (HttpContext ctx) =>
            {
                string tok = ctx.Request.Headers["X-Token"].ToString();
                if (!SessionGueltig(tok)) return Results.Json(new { ok = false });
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                // The body must match StundeArchivierenRequest; a literal JSON null gives req null
                // and leads to the message below.
                var req = System.Text.Json.JsonSerializer.Deserialize<StundeArchivierenRequest>(body);
                if (req == null) return Results.Json(new { ok = false, fehler = "Ungültige Daten" });

                string trainerName;
                // The trainer name comes from the session, not from the request body.
                lock (_sessions) trainerName = _sessions[tok].Benutzer;
                try
                {
                    using var con = new SqliteConnection($"Data Source={SifuOrga.DatenbankService.DbPfad}");
                    con.Open();
                    // The lesson row and its exercise links are written in one transaction. An
                    // exception before Commit leaves tx to be disposed uncommitted, which rolls
                    // back every insert made so far.
                    using var tx = con.BeginTransaction();

                    var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO VtEinheiten(KursId,Datum,TrainerName,Notizen)
                        VALUES($kid,$d,$tn,$n)";
                    // A KursId of zero or less is stored as NULL.
                    cmd.Parameters.AddWithValue("$kid", req.KursId > 0 ? (object)req.KursId : DBNull.Value);
                    // The date is today's date on the server's local clock, stored as yyyy-MM-dd
                    // text.
                    cmd.Parameters.AddWithValue("$d", DateTime.Today.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("$tn", trainerName);
                    cmd.Parameters.AddWithValue("$n", req.Notiz ?? "");
                    cmd.ExecuteNonQuery();

                    var idCmd = con.CreateCommand();
                    idCmd.Transaction = tx;
                    // last_insert_rowid is per connection, so running it on the same connection
                    // right after the insert yields the new VtEinheiten id.
                    idCmd.CommandText = "SELECT last_insert_rowid()";
                    int einheitId = Convert.ToInt32(idCmd.ExecuteScalar());

                    // A null exercise list archives the lesson with no links; otherwise each id in
                    // the list gets its own link row.
                    foreach (var uid in req.UebungIds ?? new List<int>())
                    {
                        var uCmd = con.CreateCommand();
                        uCmd.Transaction = tx;
                        uCmd.CommandText = "INSERT INTO VtEinheitUebungen(EinheitId,UebungId)VALUES($eid,$uid)";
                        uCmd.Parameters.AddWithValue("$eid", einheitId);
                        uCmd.Parameters.AddWithValue("$uid", uid);
                        uCmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                    return Results.Json(new { ok = true, einheitId });
                }
                catch (Exception ex)
                {
                    return Results.Json(new { ok = false, fehler = ex.Message });
                }
            });
        }

        /// <summary>
        /// Returns true only for a known token whose expiry is still in the future. An expired
        /// token is removed during this check, which is the only place entries ever leave
        /// _sessions.
        /// </summary>
        public static bool SessionGueltig(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            lock (_sessions)
            {
                if (!_sessions.TryGetValue(token, out var s)) return false;
                // For example, a token issued at 09:00 expires at 17:00, and a check at 17:01
                // deletes it and returns false.
                if (s.Ablauf < DateTime.Now) { _sessions.Remove(token); return false; }
                return true;
            }
        }

        /// <summary>
        /// Direkte In-Process-Anmeldung – validiert Credentials gegen SQLite
        /// ohne HTTP-Umweg. Gibt Token zurück oder false.
        /// </summary>
        public static bool DirektAnmelden(string benutzername, string passwort, out string token)
        {
            // Runs the same credential query as the /api/login handler, but without HTTP; database
            // errors propagate to the caller instead of being turned into JSON.
            token = "";
            bool gueltig;
            using (var con = new SqliteConnection($"Data Source={SifuOrga.DatenbankService.DbPfad}"))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM Benutzer WHERE Username=$u AND PasswordHash=$h AND Aktiv=1";
                cmd.Parameters.AddWithValue("$u", benutzername.ToLower());
                cmd.Parameters.AddWithValue("$h", SifuOrga.PasswortHash.Vergleichswert(con, benutzername.ToLower(), passwort));
                gueltig = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            if (!gueltig) return false;
            token = Guid.NewGuid().ToString("N");
            // Stores the token in the same _sessions dictionary the routes use, so it is accepted
            // in the X-Token header like a token from /api/login.
            lock (_sessions) _sessions[token] = (benutzername, DateTime.Now.AddHours(8));
            return true;
        }
    }
}
