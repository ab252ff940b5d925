/*
 * Persists school settings and records in one SQLite file at DbPfad, and every public method opens
 * its own short-lived connection, runs its statements and disposes it. The schema is built on
 * demand: Briefe, ProbetrainingToken, ProbetrainingFeedbackToken and the birthday tables are
 * created with CREATE TABLE IF NOT EXISTS, and later columns are added with ALTER TABLE whose
 * duplicate-column error is swallowed. Settings live in the single Schulprofil row with Id 1. Fee
 * months are keyed as zero-padded "yyyy-MM" text, built the same way by MonatFuerZahlungsdatum and
 * the overview, so text order matches calendar order. Most methods catch errors and return an
 * empty or default value instead of throwing.
 */
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public static partial class DatenbankService
{
    /// <summary>
    /// Writes the IMAP fields into the Schulprofil row with Id 1. The UPDATE changes nothing if
    /// that row does not exist, and errors are caught, so the method returns normally in every
    /// case.
    /// </summary>
    public static void ImapEinstellungenSpeichern(ImapEinstellungen e)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE Schulprofil SET
                    ImapAktiv=$aktiv, ImapHost=$host, ImapPort=$port,
                    ImapUser=$user, ImapPasswort=$pw WHERE Id=1";
            // SQLite has no boolean type, so the flag is stored as the integer 1 or 0.
            cmd.Parameters.AddWithValue("$aktiv", e.Aktiv ? 1 : 0);
            cmd.Parameters.AddWithValue("$host",  e.Host);
            cmd.Parameters.AddWithValue("$port",  e.Port);
            cmd.Parameters.AddWithValue("$user",  e.User);
            cmd.Parameters.AddWithValue("$pw",    e.Passwort);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }
    /// <summary>
    /// Creates the Briefe table if needed and then adds each later column one at a time. On a
    /// database that already has a column, that column's ALTER TABLE throws and only that step is
    /// skipped. Failures while opening the connection or creating the table are not caught and
    /// reach the caller, and the finally block still disposes the connection.
    /// </summary>
    public static void BriefeTabelleSicherstellen()
    {
        var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);

        // This local helper captures conn, so it may only run after conn.Open below. It swallows
        // the error SQLite raises when the column already exists, which makes the whole method
        // repeatable on every start.
        void SpalteHinzufuegen(string sql)
        {
            try { var c = conn.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
            catch { }
        }

        try
        {
            conn.Open();
            var cmd = conn.CreateCommand();
            // This must run before the ALTER statements, because adding a column to a table that
            // does not exist fails and the helper would silently skip it.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Briefe (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Betreff TEXT NOT NULL,
                Inhalt TEXT DEFAULT '',
                ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
            )";
            cmd.ExecuteNonQuery();

            // Each added column has a DEFAULT, so rows written before the column existed read back
            // as empty text, as 0, or as 'Entwurf' for Status.
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN EmpAnrede TEXT DEFAULT ''");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN EmpVorname TEXT DEFAULT ''");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN EmpNachname TEXT DEFAULT ''");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN EmpStrasse TEXT DEFAULT ''");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN EmpPlz TEXT DEFAULT ''");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN EmpOrt TEXT DEFAULT ''");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN EmpEmail TEXT DEFAULT ''");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN MitgliedId INTEGER DEFAULT 0");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN IstVorlage INTEGER DEFAULT 0");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN Status TEXT DEFAULT 'Entwurf'");
            SpalteHinzufuegen("ALTER TABLE Briefe ADD COLUMN ErstelltVon TEXT DEFAULT ''");
        }
        finally { conn?.Dispose(); }
    }
    /// <summary>
    /// Reads the SMTP fields of Schulprofil row 1 into a new SmtpEinstellungen. If the row is
    /// missing or any error occurs, the object is returned as it was freshly constructed.
    /// </summary>
    public static SmtpEinstellungen SmtpEinstellungenLaden()
    {
        var e = new SmtpEinstellungen();
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT SmtpServer, SmtpPort, SmtpUser, SmtpPass, SmtpAbsenderName, SmtpAbsenderEmail FROM Schulprofil WHERE Id=1";
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                e.Server = r.IsDBNull(0) ? "" : r.GetString(0);
                // A NULL port falls back to 587, while NULL text columns become empty strings.
                e.Port = r.IsDBNull(1) ? 587 : r.GetInt32(1);
                e.User = r.IsDBNull(2) ? "" : r.GetString(2);
                e.Passwort = r.IsDBNull(3) ? "" : r.GetString(3);
                e.AbsenderName = r.IsDBNull(4) ? "" : r.GetString(4);
                e.AbsenderMail = r.IsDBNull(5) ? "" : r.GetString(5);
            }
        }
        catch { }
        return e;
    }


    // ════════════════════════════════════════
    //  Beitragsabgleich
    // ════════════════════════════════════════
    public static void LetzterBeitragsAbgleichAufHeuteSetzen()
    {
        // Stores today's local date as "dd.MM.yyyy" text in Schulprofil row 1.
        // LetzterBeitragsAbgleichLesen returns exactly this string, so both methods depend on the
        // same format.
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Schulprofil SET LetzterBeitragsAbgleich=$d WHERE Id=1";
            cmd.Parameters.AddWithValue("$d", DateTime.Now.ToString("dd.MM.yyyy"));
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public static string LetzterBeitragsAbgleichLesen()
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT LetzterBeitragsAbgleich FROM Schulprofil WHERE Id=1";
            var r = cmd.ExecuteScalar();
            // Returns "" when the row is missing (ExecuteScalar gives null), when the column is
            // NULL (DBNull) or when the query fails. Callers therefore only need to test for an
            // empty string.
            return r != null && r is not DBNull ? r.ToString() ?? "" : "";
        }
        catch { return ""; }
    }
    // Erstellt einen eindeutigen Token für die Probetraining-Einladung
    public static string ProbetrainingTokenErstellen(
        int interessentId, int probetrainingId)
    {
        // The token is 32 hex digits without hyphens ("N" format). It is created before the try,
        // and it is returned only if the row below was stored, otherwise null is returned.
        var token = Guid.NewGuid().ToString("N");
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
                "Data Source=" + DbPfad);
            conn.Open();
            // Tabelle anlegen falls nicht vorhanden
            var cmd = conn.CreateCommand();
            // Creating the table here means the first invitation on a fresh database also builds
            // the schema. Bestaetigt starts at 0 and is set to 1 by ProbetrainingTokenBestaetigen.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ProbetrainingToken (
                    Token TEXT PRIMARY KEY,
                    InteressentId INTEGER NOT NULL,
                    ProbetrainingId INTEGER NOT NULL,
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime')),
                    Bestaetigt INTEGER DEFAULT 0
                )";
            cmd.ExecuteNonQuery();
            var ins = conn.CreateCommand();
            // Token is the primary key, so OR REPLACE overwrites an existing row with the same
            // token instead of failing. ErstelltAm and Bestaetigt take their column defaults.
            ins.CommandText = @"INSERT OR REPLACE INTO ProbetrainingToken
                    (Token, InteressentId, ProbetrainingId) VALUES ($t, $iid, $pid)";
            ins.Parameters.AddWithValue("$t", token);
            ins.Parameters.AddWithValue("$iid", interessentId);
            ins.Parameters.AddWithValue("$pid", probetrainingId);
            ins.ExecuteNonQuery();
        }
        catch { return null; }
        return token;
    }

    // Erstellt einen Feedback-Token für die Probetraining-Rückmeldung
    public static string ProbetrainingFeedbackTokenErstellen(
        int interessentId, int probetrainingId)
    {
        // Follows the same scheme as the invitation token but uses its own table, so a feedback
        // token never resolves as an invitation token, and the reverse.
        var token = Guid.NewGuid().ToString("N");
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
                "Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Eingeloest defaults to 0, like Bestaetigt in the invitation table.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ProbetrainingFeedbackToken (
                    Token TEXT PRIMARY KEY,
                    InteressentId INTEGER NOT NULL,
                    ProbetrainingId INTEGER NOT NULL,
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime')),
                    Eingeloest INTEGER DEFAULT 0
                )";
            cmd.ExecuteNonQuery();
            var ins = conn.CreateCommand();
            ins.CommandText = @"INSERT OR REPLACE INTO ProbetrainingFeedbackToken
                    (Token, InteressentId, ProbetrainingId) VALUES ($t, $iid, $pid)";
            ins.Parameters.AddWithValue("$t", token);
            ins.Parameters.AddWithValue("$iid", interessentId);
            ins.Parameters.AddWithValue("$pid", probetrainingId);
            ins.ExecuteNonQuery();
        }
        catch { return null; }
        return token;
    }

    // Gibt die InteressentId zum Feedback-Token zurück, sonst null
    public static int? ProbetrainingFeedbackInteressentIdAufloesen(string token)
    {
        // Null, empty or whitespace tokens return null without touching the database.
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT InteressentId FROM ProbetrainingFeedbackToken WHERE Token=$t";
            cmd.Parameters.AddWithValue("$t", token);
            var val = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no row has this token. A missing table throws, and the
            // catch also turns that into null.
            if (val == null || val == DBNull.Value) return null;
            return Convert.ToInt32(val);
        }
        catch { return null; }
    }

    // Löst einen Token auf: InteressentStatus → "probetraining", Token wird als bestätigt markiert
    public static bool ProbetrainingTokenBestaetigen(string token)
    {
        // Returns true only for the first confirmation of a known token. The query below matches
        // only rows with Bestaetigt=0, so a repeated token, an unknown token or any error returns
        // false.
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
                "Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT InteressentId, ProbetrainingId FROM ProbetrainingToken WHERE Token=$t AND Bestaetigt=0";
            cmd.Parameters.AddWithValue("$t", token);
            using var r = cmd.ExecuteReader();
            // An unknown or already confirmed token leaves both the interested person's status and
            // the token row unchanged.
            if (!r.Read()) return false;
            int iid = r.GetInt32(0);
            int pid = r.GetInt32(1);
            // The reader is closed before InteressentStatusSetzen and the UPDATE run, so reading
            // is finished before anything is written.
            r.Close();
            // Interessent auf "Probetraining besucht" setzen
            InteressentStatusSetzen(iid, "probetraining");
            // Token als bestätigt markieren
            var upd = conn.CreateCommand();
            // The token is marked only after InteressentStatusSetzen has returned. If that call
            // throws, the catch returns false and the token stays unconfirmed, so it can be
            // confirmed again later.
            upd.CommandText = "UPDATE ProbetrainingToken SET Bestaetigt=1 WHERE Token=$t";
            upd.Parameters.AddWithValue("$t", token);
            upd.ExecuteNonQuery();
            return true;
        }
        catch { return false; }
    }
    // ════════════════════════════════════════
    //  Beitragszahlungen
    // ════════════════════════════════════════
    // Berechnet den Zahlungs-Monat für ein Datum
    // Mitglieder die am 26-31. zahlen = nächster Monat
    public static string MonatFuerZahlungsdatum(string datumDdMmYyyy)
    {
        // Expects "dd.MM.yyyy" and reads day, month and year at fixed positions. Input shorter
        // than 10 characters returns "", and non-numeric parts make int.Parse throw, which also
        // returns "".
        if (string.IsNullOrEmpty(datumDdMmYyyy) || datumDdMmYyyy.Length < 10)
            return "";
        try
        {
            int tag = int.Parse(datumDdMmYyyy.Substring(0, 2));
            int monat = int.Parse(datumDdMmYyyy.Substring(3, 2));
            int jahr = int.Parse(datumDdMmYyyy.Substring(6, 4));
            // A payment on day 26 or later counts for the following month. For example, 27.05.yyyy
            // gives month 6, and 27.12 rolls over to month 1 of the next year.
            if (tag >= 26)
            {
                monat++;
                if (monat > 12) { monat = 1; jahr++; }
            }
            // Produces a four-digit year and a two-digit month, such as yyyy-06. These keys match
            // those built in ZahlungsuebersichtFuerMitglied, and their text order equals calendar
            // order.
            return $"{jahr:D4}-{monat:D2}";
        }
        catch { return ""; }
    }

    // Gibt den aktuellen Zahlungsmonat zurück (mit 26+ Regel)
    public static (int jahr, int monat) AktuellerBeitragsMonat()
    {
        // Formats today as "dd.MM.yyyy" so it passes through the 26+ rule. For example, day 28 of
        // month 6 gives (same year, 7).
        string monat = MonatFuerZahlungsdatum(DateTime.Now.ToString("dd.MM.yyyy"));
        // Turns the "yyyy-MM" key back into numbers. If the rule returned "", parsing fails and
        // the plain calendar month of today is used instead.
        if (DateTime.TryParseExact(monat, "yyyy-MM",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dt))
            return (dt.Year, dt.Month);
        return (DateTime.Now.Year, DateTime.Now.Month);
    }

    /// <summary>
    /// Returns the stored rows for one member, newest month first. On error, whatever was read so
    /// far is returned.
    /// </summary>
    public static List<BeitragszahlungEintrag> BeitragszahlungenFuerMitglied(int mitgliedId)
    {
        var liste = new List<BeitragszahlungEintrag>();
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // ORDER BY Monat DESC sorts text, which gives calendar order only because months are
            // stored as zero-padded "yyyy-MM".
            cmd.CommandText = @"SELECT Id, Monat, Betrag, Bezahlt, Notiz
                    FROM Beitragszahlungen WHERE MitgliedId=$id ORDER BY Monat DESC";
            cmd.Parameters.AddWithValue("$id", mitgliedId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                double betrag = r.IsDBNull(2) ? 0 : r.GetDouble(2);
                // BetragText always shows two decimals with a comma: 45.5 becomes "45,50" whether
                // the current culture writes a point or already a comma, and F2 adds no group
                // separators. Bezahlt is true only for a stored 1, so NULL or 0 read as unpaid.
                liste.Add(new BeitragszahlungEintrag
                {
                    Id = r.GetInt32(0),
                    Monat = r.IsDBNull(1) ? "" : r.GetString(1),
                    Betrag = betrag,
                    BetragText = betrag.ToString("F2").Replace(".", ","),
                    Bezahlt = !r.IsDBNull(3) && r.GetInt32(3) == 1,
                    Notiz = r.IsDBNull(4) ? "" : r.GetString(4),
                });
            }
        }
        catch { }
        return liste;
    }

    /// <summary>Creates a full payment overview: actual entries + empty months.</summary>
    public static List<BeitragszahlungEintrag> ZahlungsuebersichtFuerMitglied(int mitgliedId)
    {
        // Builds one entry per month from the member's entry month up to the current month, newest
        // first, then appends stored payments that fall outside that range. A month with a stored
        // row uses that row unchanged. A month without one gets an unpaid placeholder with Id 0,
        // priced from the member's VPreis.
        var alle = new List<BeitragszahlungEintrag>();
        try
        {
            // Mitglied-Daten holen
            var mitglieder = MitgliederLaden();
            var mg = mitglieder.FirstOrDefault(m => m.Id == mitgliedId);
            // A price such as "49,90" becomes "49.90" and parses to 49.9 under invariant culture.
            // An unknown member or unparsable text leaves preis at 0.
            var preisText = mg?.VPreis ?? "";
            double.TryParse(preisText.Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double preis);

            // Eintrittsdatum → erster Monat
            DateTime eintritt;
            // If the member is not found or VBeginn does not parse, the range starts 11 months
            // back, which gives twelve months including the current one.
            if (mg == null || !DateTime.TryParse(mg.VBeginn, out eintritt))
                eintritt = DateTime.Now.AddMonths(-11); // fallback

            var vonMonat = new DateTime(eintritt.Year, eintritt.Month, 1);
            var heuteMonat = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Counts months inclusively. For example, an entry in month 3 of one year and today in
            // month 5 of the next year give 12 + 5 - 3 + 1 = 15 entries.
            int anzahlMonate = (heuteMonat.Year - vonMonat.Year) * 12
                             + heuteMonat.Month - vonMonat.Month + 1;
            // The count is clamped to between 1 and 240. With a start date in the future, the loop
            // below still stops at once, because the current month lies before vonMonat.
            if (anzahlMonate < 1) anzahlMonate = 1;
            if (anzahlMonate > 240) anzahlMonate = 240; // Sicherheit

            // Vorhandene Zahlungen laden (nach Monat gruppiert, neuester Eintrag je Monat)
            var zahlungen = BeitragszahlungenFuerMitglied(mitgliedId);
            // When several rows share a month, the one with the highest Id is kept, so each month
            // key appears once in the dictionary.
            var zahlungenDict = zahlungen
                .GroupBy(z => z.Monat)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(z => z.Id).First());

            // Zeitraum-Liste aufbauen (von heute zurück bis Eintritt)
            for (int i = 0; i < anzahlMonate; i++)
            {
                // Steps back one calendar month per pass from today. AddMonths keeps the date
                // valid in shorter months, and only the year and month are used afterwards.
                var dt = DateTime.Now.AddMonths(-i);
                var dtMonat = new DateTime(dt.Year, dt.Month, 1);
                // Nicht vor Eintrittsmonat
                if (dtMonat < vonMonat) break;

                // Builds the same zero-padded "yyyy-MM" key as MonatFuerZahlungsdatum so it can
                // match stored rows.
                var key = $"{dt.Year}-{dt.Month:D2}";
                if (zahlungenDict.TryGetValue(key, out var eintrag))
                {
                    // Aus DB (mit Id) → wird nicht angetastet
                    alle.Add(eintrag);
                }
                else
                {
                    // Fehlender Monat → neuer Leereintrag (Id=0)
                    alle.Add(new BeitragszahlungEintrag
                    {
                        Id = 0,
                        Monat = key,
                        Betrag = preis,
                        BetragText = preis.ToString("F2").Replace(".", ","),
                        Bezahlt = false,
                        Notiz = ""
                    });
                }
            }

            // Zahlungen außerhalb des Eintrittszeitraums ANHÄNGEN (nicht voranstellen → keine Duplikate)
            var bereitsGezeigt = new HashSet<string>(alle.Select(e => e.Monat));
            // Stored months outside the generated range are added after the generated list, newest
            // first. Examples are a next-month payment made under the 26+ rule or a payment before
            // the entry month. The HashSet prevents any month from appearing twice.
            var extra = zahlungenDict.Values
                .Where(v => !bereitsGezeigt.Contains(v.Monat))
                .OrderByDescending(v => v.Monat);
            alle.AddRange(extra);
        }
        catch
        {
            // On any error while building the overview, the plain stored rows are returned
            // instead, without placeholder months.
            try { alle = BeitragszahlungenFuerMitglied(mitgliedId); } catch { }
        }
        return alle;
    }

    /// <summary>
    /// Inserts or updates one member's payment for one month. It returns null on success or the
    /// exception message on failure, so callers test the result for null.
    /// </summary>
    public static string BeitragszahlungSpeichern(int mitgliedId,
        string mitgliedName, string monat, double betrag,
        bool bezahlt, string notiz)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            // The Notiz migration runs before every save. On a table that already has the column
            // the ALTER throws, and the inner catch lets the save continue.
            conn.Open();
            // Notiz-Spalte sicherstellen (Migration)
            try { var mc = conn.CreateCommand(); mc.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN Notiz TEXT DEFAULT ''"; mc.ExecuteNonQuery(); } catch { }
            var cmd = conn.CreateCommand();
            // SQLite accepts ON CONFLICT(MitgliedId, Monat) only with a unique constraint or index
            // on that pair in Beitragszahlungen. With it, saving a month twice updates the
            // existing row instead of adding a second one.
            cmd.CommandText = @"INSERT INTO Beitragszahlungen
                    (MitgliedId, MitgliedName, Monat, Betrag, Bezahlt, Notiz, BezahltAm)
                    VALUES ($mid, $mn, $mo, $b, $bz, $no, $ba)
                    ON CONFLICT(MitgliedId, Monat) DO UPDATE SET
                    Betrag=$b, Bezahlt=$bz, Notiz=$no, BezahltAm=$ba, MitgliedName=$mn";
            cmd.Parameters.AddWithValue("$mid", mitgliedId);
            cmd.Parameters.AddWithValue("$mn", mitgliedName ?? "");
            cmd.Parameters.AddWithValue("$mo", monat);
            cmd.Parameters.AddWithValue("$b", betrag);
            cmd.Parameters.AddWithValue("$bz", bezahlt ? 1 : 0);
            cmd.Parameters.AddWithValue("$no", notiz ?? "");
            // BezahltAm is set to today's date as "dd.MM.yyyy" when the month is marked paid and
            // cleared to "" otherwise. Re-saving a paid month therefore moves the date to today.
            cmd.Parameters.AddWithValue("$ba", bezahlt
                ? DateTime.Now.ToString("dd.MM.yyyy") : "");
            cmd.ExecuteNonQuery();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Deletes one row by its Id. The placeholder entries from ZahlungsuebersichtFuerMitglied have
    /// Id 0 and were never stored.
    /// </summary>
    public static void BeitragszahlungLoeschen(int id)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Beitragszahlungen WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }


    // Lädt alle Graduierungen mit Mitgliedsname, sortiert nach Datum (neueste zuerst), dann Nachname
    public static List<PruefungstagEintrag> AlleGraduierungenMitNamenLaden(
        string suche = "", string vonDatum = "", string bisDatum = "")
    {
        // Returns graduations joined to their member names. All filters are optional, and an empty
        // string disables each one.
        var liste = new List<PruefungstagEintrag>();
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // WHERE 1=1 lets every optional filter be appended with AND without tracking whether
            // it is the first condition. The inner JOIN drops graduations whose MitgliedId has no
            // member row.
            string sql = @"SELECT g.Id, g.MitgliedId, m.Vorname, m.Nachname,
                               g.GradTyp, g.GradNummer, g.Datum, g.Pruefer, g.Notizen
                               FROM Graduierungen g
                               JOIN Mitglieder m ON m.Id = g.MitgliedId
                               WHERE 1=1";
            // The same search text is matched against first name and last name, wrapped in % so it
            // matches anywhere. SQLite LIKE ignores ASCII case, so "ann" also finds a name
            // containing "Ann".
            if (!string.IsNullOrEmpty(suche))
                sql += " AND (m.Vorname LIKE $s OR m.Nachname LIKE $s)";
            // Date bounds are compared as text. vonDatum and bisDatum must use the same format as
            // the stored Datum, and the range is only chronological if that format sorts like the
            // calendar.
            if (!string.IsNullOrEmpty(vonDatum))
                sql += " AND g.Datum >= $von";
            if (!string.IsNullOrEmpty(bisDatum))
                sql += " AND g.Datum <= $bis";
            sql += " ORDER BY g.Datum DESC, m.Nachname, m.Vorname";
            cmd.CommandText = sql;
            // Parameters are added under the same conditions as their clauses above, so every
            // placeholder in the SQL has a value and no unused parameter is bound.
            if (!string.IsNullOrEmpty(suche))
                cmd.Parameters.AddWithValue("$s", "%" + suche + "%");
            if (!string.IsNullOrEmpty(vonDatum))
                cmd.Parameters.AddWithValue("$von", vonDatum);
            if (!string.IsNullOrEmpty(bisDatum))
                cmd.Parameters.AddWithValue("$bis", bisDatum);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // GradNummer is read with GetValue and Convert.ToInt32, so a number stored as an
                // integer or as numeric text both convert. NULL columns become "" or 0.
                liste.Add(new PruefungstagEintrag
                {
                    GraduierungId = r.GetInt32(0),
                    MitgliedId = r.GetInt32(1),
                    Vorname = r.IsDBNull(2) ? "" : r.GetString(2),
                    Nachname = r.IsDBNull(3) ? "" : r.GetString(3),
                    GradTyp = r.IsDBNull(4) ? "" : r.GetString(4),
                    GradNummer = r.IsDBNull(5) ? 0 : Convert.ToInt32(r.GetValue(5)),
                    Datum = r.IsDBNull(6) ? "" : r.GetString(6),
                    Pruefer = r.IsDBNull(7) ? "" : r.GetString(7),
                    Notizen = r.IsDBNull(8) ? "" : r.GetString(8),
                });
            }
        }
        catch { }
        return liste;
    }


    /// <summary>
    /// Creates the birthday template, send log and key-value settings tables, and seeds default
    /// templates once. Unlike most methods here it has no try, so any database error reaches the
    /// caller.
    /// </summary>
    public static void GeburtstagTabellenAnlegen()
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DbPfad);
        conn.Open();
        // Vorlagen, Versandprotokoll und Einstellungen anlegen
        var cmd1 = conn.CreateCommand();
        cmd1.CommandText = @"CREATE TABLE IF NOT EXISTS GeburtstagVorlagen (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Position INTEGER NOT NULL,
                Text TEXT NOT NULL
            )";
        cmd1.ExecuteNonQuery();
        var cmd2 = conn.CreateCommand();
        // UNIQUE(MitgliedId, Datum) means the same member can be logged only once for the same
        // date.
        cmd2.CommandText = @"CREATE TABLE IF NOT EXISTS GeburtstagLog (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MitgliedId INTEGER NOT NULL,
                Datum TEXT NOT NULL,
                UNIQUE(MitgliedId, Datum)
            )";
        cmd2.ExecuteNonQuery();
        var cmd3 = conn.CreateCommand();
        cmd3.CommandText = @"CREATE TABLE IF NOT EXISTS Einstellungen (
                Schluessel TEXT PRIMARY KEY,
                Wert TEXT NOT NULL DEFAULT ''
            )";
        cmd3.ExecuteNonQuery();
        // Standardvorlagen beim ersten Start anlegen
        var count = conn.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM GeburtstagVorlagen";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long. The null fallback
        // keeps the cast from failing.
        var anzahl = (long)(count.ExecuteScalar() ?? 0L);
        // Templates are seeded only into an empty table. Templates edited later are not reset on
        // the next start, and deleted ones are restored only if every template has been removed.
        if (anzahl == 0)
        {
            string[] texte = new[]{
            "Hallo {Name},\n\nwir wünschen Dir von ganzem Herzen alles Gute zum Geburtstag! 🎂\n\nMöge das neue Lebensjahr voller Energie, Freude und schöner Trainingsmomente sein.\n\nDein {Schulname}-Team",
            "Herzlichen Glückwunsch, {Name}! 🥳\n\nAuch wenn man beim VingTsun lernt, Schläge abzuwehren – einen Geburtstagskuss lassen wir gerne durch! 😄\n\nAlles Gute wünscht Dir Dein {Schulname}-Team!",
            "Liebe/r {Name},\n\nheute ist Dein Tag! Wir gratulieren Dir herzlich und wünschen Dir Gesundheit, Glück und viele tolle Stunden auf der Matte.\n\nBis zum nächsten Training!\nDein {Schulname}-Team",
            "Hey {Name}, alles Gute zum Geburtstag! 🎉\n\nWir sind froh, Dich in unserer Schulgemeinschaft zu haben. Feier heute ausgelassen – das Training wartet schon auf Dich!\n\n{Schulname}",
            "Hallo {Name},\n\nein weiteres Jahr wertvoller Erfahrungen liegt vor Dir. Wir wünschen Dir Kraft, Weisheit und viel Spaß beim VingTsun!\n\nHerzliche Glückwünsche von Deinem {Schulname}-Team 🙏",
            "Alles Gute zum Geburtstag, {Name}! 🎂\n\nMit jedem Jahr wächst nicht nur das Alter, sondern auch die Weisheit – genau wie beim Kung Fu. Wir freuen uns auf viele weitere gemeinsame Trainingsjahre!\n\n{Schulname}",
        };
            // Positions are numbered from 1 in array order. The texts keep {Name} and {Schulname}
            // as literal placeholders.
            for (int i = 0; i < texte.Length; i++)
            {
                var c = conn.CreateCommand();
                c.CommandText = "INSERT INTO GeburtstagVorlagen (Position, Text) VALUES ($pos, $txt)";
                c.Parameters.AddWithValue("$pos", i + 1);
                c.Parameters.AddWithValue("$txt", texte[i]);
                c.ExecuteNonQuery();
            }
        }
    }

};
