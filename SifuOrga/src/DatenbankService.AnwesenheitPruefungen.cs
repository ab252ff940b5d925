/*
 * Reads and writes a martial arts school's attendance, trainer ratings, internal exams and
 * prospects in the SQLite file at DbPfad. Every method opens its own connection and disposes it
 * when the method ends, so no connection or transaction is shared between calls. Attendance dates
 * are stored as text TT.MM.JJJJ and times as HH:mm, so age checks and "latest" queries reorder or
 * parse these strings rather than comparing them directly.
 * AnwesenheitMitOffenerBewertungAeltereAlsMinuten returns row Ids that
 * AnwesenheitStandardBewertungSetzen accepts, which fills only the missing ratings.
 * InteressentenLaden first calls InteressentenTabellenAnlegen so the prospect tables and their
 * added columns exist before it queries them.
 */
using Microsoft.Data.Sqlite;
namespace SifuOrga;

public static partial class DatenbankService
{
// ── Anwesenheit: Trainer-Eingabe ─────────────────────────────────────────

/// <summary>Lädt alle Anwesenden für einen Kurs und ein Datum inkl. Bewertung.</summary>
public static List<(int mitgliedId, string name, string grad, string uhrzeit, int id, int? bewertungForm, int? bewertungTechniken, int? bewertungAnwendung)>
    AnwesenheitLaden(int kursId, string datum)
{
    // Filled in the order of the SELECT columns; the three rating values stay null until a trainer
    // or the default of 5 sets them.
    var liste = new List<(int, string, string, string, int, int?, int?, int?)>();
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // The inner join returns only attendance rows with a matching member. Rows are ordered by the
    // Uhrzeit text, which is chronological only while hours are written with two digits.
    cmd.CommandText = @"SELECT m.Id, m.Vorname || ' ' || m.Nachname, m.Grad, a.Uhrzeit, a.Id,
                                a.BewertungForm, a.BewertungTechniken, a.BewertungAnwendung
                         FROM Anwesenheit a JOIN Mitglieder m ON m.Id = a.MitgliedId
                         WHERE a.KursId = $kid AND a.Datum = $d ORDER BY a.Uhrzeit";
    cmd.Parameters.AddWithValue("$kid", kursId);
    cmd.Parameters.AddWithValue("$d",   datum);
    using var rd = cmd.ExecuteReader();
    // Columns 1 to 3 are read without a null check. SQLite's || yields NULL if either name part is
    // NULL, so both name parts, Grad and Uhrzeit must be non-null for the read to succeed.
    while (rd.Read())
        liste.Add((rd.GetInt32(0), rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetInt32(4),
                   rd.IsDBNull(5) ? null : rd.GetInt32(5),
                   rd.IsDBNull(6) ? null : rd.GetInt32(6),
                   rd.IsDBNull(7) ? null : rd.GetInt32(7)));
    return liste;
}

/// <summary>
/// Overwrites all three ratings of one attendance row by its Id, even if they were already set; an
/// unknown Id changes no row and raises no error.
/// </summary>
public static void AnwesenheitBewertungSpeichern(int anwesenheitId, int form, int techniken, int anwendung)
{
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    cmd.CommandText = "UPDATE Anwesenheit SET BewertungForm = $f, BewertungTechniken = $t, BewertungAnwendung = $a WHERE Id = $id";
    cmd.Parameters.AddWithValue("$f",  form);
    cmd.Parameters.AddWithValue("$t",  techniken);
    cmd.Parameters.AddWithValue("$a",  anwendung);
    cmd.Parameters.AddWithValue("$id", anwesenheitId);
    cmd.ExecuteNonQuery();
}

/// <summary>Aktualisiert die Bewertung anhand von MitgliedId + KursId + Datum.</summary>
public static void AnwesenheitBewertungSpeichernFuerMitglied(int mitgliedId, int kursId, string datum, int form, int techniken, int anwendung)
{
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // Matches on member, course and date rather than row Id, so every row for that combination
    // gets the same ratings; if none matches, nothing changes.
    cmd.CommandText = @"UPDATE Anwesenheit SET BewertungForm = $f, BewertungTechniken = $t, BewertungAnwendung = $a
                WHERE MitgliedId = $mid AND KursId = $kid AND Datum = $d";
    cmd.Parameters.AddWithValue("$f", form);
    cmd.Parameters.AddWithValue("$t", techniken);
    cmd.Parameters.AddWithValue("$a", anwendung);
    cmd.Parameters.AddWithValue("$mid", mitgliedId);
    cmd.Parameters.AddWithValue("$kid", kursId);
    cmd.Parameters.AddWithValue("$d", datum);
    cmd.ExecuteNonQuery();
}

/// <summary>Setzt die Standard-Bewertung 5/5/5 für ein einzelnes Anwesenheits-Datensatz (nur wo noch NULL).</summary>
public static void AnwesenheitStandardBewertungSetzen(int anwesenheitId)
{
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // COALESCE keeps any rating already stored and fills only NULL columns. A row with Form 3 and
    // the other two NULL becomes 3/5/5, and a fully rated row is left unchanged.
    cmd.CommandText = @"UPDATE Anwesenheit SET
                BewertungForm = COALESCE(BewertungForm, 5),
                BewertungTechniken = COALESCE(BewertungTechniken, 5),
                BewertungAnwendung = COALESCE(BewertungAnwendung, 5)
                WHERE Id = $id";
    cmd.Parameters.AddWithValue("$id", anwesenheitId);
    cmd.ExecuteNonQuery();
}

/// <summary>
/// Findet Anwesenheits-Einträge, bei denen noch keine vollständige Bewertung gespeichert ist UND
/// Datum + Uhrzeit des Eintrags länger als <paramref name="minuten"/> zurückliegen.
/// </summary>
public static List<int> AnwesenheitMitOffenerBewertungAeltereAlsMinuten(int minuten)
{
    var liste = new List<int>();
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    // Alle Anwesenheiten mit NULL-Bewertung holen und Datum (TT.MM.JJJJ) + Uhrzeit (HH:mm) in C# vergleichen.
    var cmd = con.CreateCommand();
    // OR makes a row open if any one of the three ratings is missing, which is the same set of
    // rows that AnwesenheitStandardBewertungSetzen completes.
    cmd.CommandText = "\n                SELECT Id, Datum, Uhrzeit FROM Anwesenheit\n                WHERE BewertungForm IS NULL OR BewertungTechniken IS NULL OR BewertungAnwendung IS NULL";
    using var rd = cmd.ExecuteReader();
    // All open rows are buffered first, then filtered by time in C#, because day-first date text
    // cannot be compared as time in SQL.
    var pending = new List<(int Id, string Datum, string Uhrzeit)>();
    while (rd.Read())
        pending.Add((rd.GetInt32(0), rd.GetString(1), rd.GetString(2)));
    // Example: with minuten = 30 and a current time of 18:45, grenze is 18:15. A check-in at 18:15
    // qualifies because the test is <=, while one at 18:16 does not. With minuten = 0, every entry
    // up to now qualifies.
    var grenze = DateTime.Now.AddMinutes(-minuten);
    foreach (var p in pending)
    {
        // The exact format with InvariantCulture rejects anything else, for example a one-digit
        // hour "9:05", and such rows are skipped without an exception. The parsed value has no
        // time zone and is compared with local DateTime.Now.
        if (DateTime.TryParseExact(p.Datum + " " + p.Uhrzeit, "dd.MM.yyyy HH:mm",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var zeitpunkt)
            && zeitpunkt <= grenze)
            liste.Add(p.Id);
    }
    return liste;
}

/// <summary>
/// Liefert pro Mitglied-Id das Datum der letzten Anwesenheit (als Anzeige-String TT.MM.JJJJ).
/// Mitglieder ohne Anwesenheitseintrag fehlen im Dictionary.
/// </summary>
public static Dictionary<int, string> LetzteAnwesenheitProMitglied()
{
    var dict = new Dictionary<int, string>();
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // Datum ist als TT.MM.JJJJ gespeichert → für korrekte MAX-Sortierung in JJJJMMTT umrechnen
    cmd.CommandText = @"
                SELECT MitgliedId, MAX(substr(Datum,7,4) || substr(Datum,4,2) || substr(Datum,1,2)) AS DatumSortierbar
                FROM Anwesenheit
                GROUP BY MitgliedId";
    using var rd = cmd.ExecuteReader();
    while (rd.Read())
    {
        int id = rd.GetInt32(0);
        if (!rd.IsDBNull(1))
        {
            string s = rd.GetString(1);
            // Only an 8-character key is converted back. If the maximum key for a member has any
            // other length because a stored date is not in TT.MM.JJJJ, that member is left out
            // even if other rows held valid dates.
            if (s.Length == 8)
            {
                // wieder zurück in TT.MM.JJJJ
                string j = s.Substring(0, 4);
                string m = s.Substring(4, 2);
                string t = s.Substring(6, 2);
                dict[id] = $"{t}.{m}.{j}";
            }
        }
    }
    return dict;
}

/// <summary>
/// Liefert pro Mitglied-Id das Datum der letzten Graduierung. Ein Datum im Format JJJJ-MM-TT wird
/// als TT.MM.JJJJ geliefert, andere Formate unverändert.
/// </summary>
public static Dictionary<int, string> LetztePruefungProMitglied()
{
    var dict = new Dictionary<int, string>();
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // MAX on text is chronological only for year-first dates such as JJJJ-MM-TT. Excluding empty
    // Datum means a member whose gradings all have empty dates is absent from the result.
    cmd.CommandText = "SELECT MitgliedId, MAX(Datum) FROM Graduierungen WHERE Datum<>'' GROUP BY MitgliedId";
    using var rd = cmd.ExecuteReader();
    while (rd.Read())
    {
        int id = rd.GetInt32(0);
        if (!rd.IsDBNull(1))
        {
            string s = rd.GetString(1);
            // A 10-character value is read as JJJJ-MM-TT: characters 8–9 give the day, 5–6 the
            // month and 0–3 the year. Values of any other length are passed through as stored.
            if (s.Length == 10)
                dict[id] = $"{s.Substring(8, 2)}.{s.Substring(5, 2)}.{s.Substring(0, 4)}";
            else
                dict[id] = s;
        }
    }
    return dict;
}

/// <summary>Entfernt (löscht) einen einzelnen Anwesenheits-Eintrag (Check-In für Mitglied+Kurs+Datum).</summary>
public static void AnwesenheitEntfernen(int mitgliedId, int kursId, string datum)
{
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // Deletes every row for this member, course and date, including any ratings stored on those
    // rows.
    cmd.CommandText = "DELETE FROM Anwesenheit WHERE MitgliedId=$mid AND KursId=$kid AND Datum=$d";
    cmd.Parameters.AddWithValue("$mid", mitgliedId);
    cmd.Parameters.AddWithValue("$kid", kursId);
    cmd.Parameters.AddWithValue("$d",   datum);
    cmd.ExecuteNonQuery();
}

// ── Prüfungen (vereinsinterne Bewertungsprüfungen) ──────────────────────
public static List<Pruefung> PruefungenLaden(int mitgliedId)
{
    var liste = new List<Pruefung>();
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // Newest first only if Datum is stored year-first, because the sort compares text. NULL text
    // columns are returned as "".
    cmd.CommandText = "SELECT Id, MitgliedId, Datum, Grad, Ergebnis, Pruefer, Notizen FROM Pruefungen WHERE MitgliedId = $mid ORDER BY Datum DESC";
    cmd.Parameters.AddWithValue("$mid", mitgliedId);
    using var rd = cmd.ExecuteReader();
    while (rd.Read()) liste.Add(new Pruefung
    {
        Id = rd.GetInt32(0), MitgliedId = rd.GetInt32(1),
        Datum = rd.IsDBNull(2) ? "" : rd.GetString(2),
        Grad = rd.IsDBNull(3) ? "" : rd.GetString(3),
        Ergebnis = rd.IsDBNull(4) ? "" : rd.GetString(4),
        Pruefer = rd.IsDBNull(5) ? "" : rd.GetString(5),
        Notizen = rd.IsDBNull(6) ? "" : rd.GetString(6)
    });
    return liste;
}

public static void PruefungSpeichern(Pruefung p)
{
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    // Id 0 marks a new exam, which is inserted; any other Id updates that row. The new row's Id is
    // not read back, so p.Id stays 0 afterwards.
    if (p.Id == 0)
    {
        cmd.CommandText = "INSERT INTO Pruefungen (MitgliedId, Datum, Grad, Ergebnis, Pruefer, Notizen) VALUES ($mid, $d, $g, $e, $pr, $no)";
    }
    else
    {
        // The UPDATE does not set MitgliedId, so an exam keeps the member it was first stored for,
        // even though $mid is still bound below.
        cmd.CommandText = "UPDATE Pruefungen SET Datum=$d, Grad=$g, Ergebnis=$e, Pruefer=$pr, Notizen=$no WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", p.Id);
    }
    cmd.Parameters.AddWithValue("$mid", p.MitgliedId);
    cmd.Parameters.AddWithValue("$d", p.Datum);
    cmd.Parameters.AddWithValue("$g", p.Grad);
    cmd.Parameters.AddWithValue("$e", p.Ergebnis);
    cmd.Parameters.AddWithValue("$pr", p.Pruefer);
    cmd.Parameters.AddWithValue("$no", p.Notizen);
    cmd.ExecuteNonQuery();
}

public static void PruefungLoeschen(int id)
{
    using var con = new SqliteConnection($"Data Source={DbPfad}");
    con.Open();
    var cmd = con.CreateCommand();
    cmd.CommandText = "DELETE FROM Pruefungen WHERE Id=$id";
    cmd.Parameters.AddWithValue("$id", id);
    cmd.ExecuteNonQuery();
}

// ── Interessenten laden ──────────────────────────────────────────────────

public static void InteressentenTabellenAnlegen(SqliteConnection con)
{
    // Works on the caller's open connection and does not close it. CREATE TABLE IF NOT EXISTS and
    // the column checks below let the method run repeatedly against the same database.
    var cmd = con.CreateCommand();
    cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Interessenten (
                    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    Vorname         TEXT NOT NULL,
                    Nachname        TEXT NOT NULL,
                    Email           TEXT DEFAULT '',
                    Telefon         TEXT DEFAULT '',
                    Geburt          TEXT DEFAULT '',
                    Typ             TEXT DEFAULT 'erwachsen',
                    Herkunft        TEXT DEFAULT '',
                    HerkunftDetail  TEXT DEFAULT '',
                    UtmQuelle       TEXT DEFAULT '',
                    UtmMedium       TEXT DEFAULT '',
                    UtmKampagne     TEXT DEFAULT '',
                    WunschKursId    INTEGER,
                    WunschKursName  TEXT DEFAULT '',
                    Status          TEXT DEFAULT 'neu',
                    MitgliedId      INTEGER,
                    Notizen         TEXT DEFAULT '',
                    NachfassenAm    TEXT DEFAULT '',
                    ErstelltAm      TEXT DEFAULT (datetime('now','localtime')),
                    GeaendertAm     TEXT DEFAULT (datetime('now','localtime'))
                );
                CREATE TABLE IF NOT EXISTS InteressentenProbetraining (
                    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    InteressentId   INTEGER NOT NULL,
                    Nummer          INTEGER NOT NULL DEFAULT 1,
                    Datum           TEXT DEFAULT '',
                    Zeit            TEXT DEFAULT '',
                    KursId          INTEGER,
                    KursName        TEXT DEFAULT '',
                    Status          TEXT DEFAULT 'geplant',
                    Notiz           TEXT DEFAULT '',
                    ErstelltAm      TEXT DEFAULT (datetime('now','localtime')),
                    FOREIGN KEY (InteressentId) REFERENCES Interessenten(Id) ON DELETE CASCADE
                );";
    cmd.ExecuteNonQuery();

    // Migration: UTM-Spalten nachrüsten falls nicht vorhanden
    foreach (var col in new[] { "UtmQuelle", "UtmMedium", "UtmKampagne" })
    {
        try
        {
            var alterCmd = con.CreateCommand();
            alterCmd.CommandText = $"ALTER TABLE Interessenten ADD COLUMN {col} TEXT DEFAULT ''";
            alterCmd.ExecuteNonQuery();
        }
        catch { } // Spalte existiert bereits
    }

    // Migration Bewertungsspalten
    foreach (var col in new[] { "Anwesend INTEGER DEFAULT NULL", "BewTeilnahme INTEGER DEFAULT 0",
                               "BewAufgeschlossenheit INTEGER DEFAULT 0", "BewFitness INTEGER DEFAULT 0",
                               "BewTechnik INTEGER DEFAULT 0", "Tendenz TEXT DEFAULT ''",
                               "NaechsterTerminGeplant TEXT DEFAULT ''", "TrainerNotiz TEXT DEFAULT ''", "BewertetAm TEXT DEFAULT ''" })
    {
        try
        {
            var colName = col.Split(' ')[0];
            // Prüfen ob Spalte existiert
            var checkCmd = con.CreateCommand();
            checkCmd.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('InteressentenProbetraining') WHERE name='{colName}'";
            int exists = System.Convert.ToInt32(checkCmd.ExecuteScalar());
            if (exists == 0)
            {
                var alterCmd = con.CreateCommand();
                alterCmd.CommandText = $"ALTER TABLE InteressentenProbetraining ADD COLUMN {col}";
                alterCmd.ExecuteNonQuery();
            }
        }
        catch { }
    }

    // Feedback zum Probetraining
    var fbCmd = con.CreateCommand();
    // Created after the migrations and linked to Interessenten with ON DELETE CASCADE. In SQLite
    // the cascade acts only when foreign keys are enabled on the connection.
    fbCmd.CommandText = @"CREATE TABLE IF NOT EXISTS ProbetrainingFeedback (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                InteressentId   INTEGER NOT NULL,
                Sterne          INTEGER DEFAULT 0,
                Weitermachen    TEXT DEFAULT '',
                Kommentar       TEXT DEFAULT '',
                EingegangenAm   TEXT DEFAULT (datetime('now','localtime')),
                FOREIGN KEY (InteressentId) REFERENCES Interessenten(Id) ON DELETE CASCADE
            )";
    fbCmd.ExecuteNonQuery();
}

/// <summary>Lädt alle Interessenten, optional gefiltert.</summary>
public static List<Interessent> InteressentenLaden(string suche = "", string status = "Alle", string typ = "Alle")
{
    var liste = new List<Interessent>();
    // On any exception the method returns the list as far as it got: empty if the failure came
    // before reading, partial if it came during reading.
    try
    {
        using var con = new SqliteConnection($"Data Source={DbPfad}");
        con.Open();
        // Guarantees that the tables and UTM columns named in the SELECT exist before the query
        // runs.
        InteressentenTabellenAnlegen(con);

        var cmd = con.CreateCommand();
        // WHERE 1=1 lets each optional filter below be appended as " AND …" without tracking
        // whether it is the first condition.
        cmd.CommandText = @"SELECT Id, Vorname, Nachname, Email, Telefon, Geburt,
                    Typ, Herkunft, HerkunftDetail, WunschKursId, WunschKursName,
                    Status, MitgliedId, Notizen, NachfassenAm, ErstelltAm,
                    UtmQuelle, UtmMedium, UtmKampagne
                    FROM Interessenten WHERE 1=1";

        // "Alle" means no filter for status or type; any other value is bound as a parameter and
        // compared exactly.
        if (status != "Alle") { cmd.CommandText += " AND Status=$st"; cmd.Parameters.AddWithValue("$st", status); }
        if (typ != "Alle") { cmd.CommandText += " AND Typ=$typ"; cmd.Parameters.AddWithValue("$typ", typ); }
        if (!string.IsNullOrEmpty(suche))
        {
            cmd.CommandText += " AND (Vorname LIKE $s OR Nachname LIKE $s OR Email LIKE $s OR Telefon LIKE $s)";
            // The search text is wrapped in % for a substring match in four columns using one
            // shared parameter. % or _ typed by the user also act as wildcards.
            cmd.Parameters.AddWithValue("$s", "%" + suche + "%");
        }
        // ErstelltAm defaults to datetime('now','localtime'), written year-first, so descending
        // text order puts the newest prospects first.
        cmd.CommandText += " ORDER BY ErstelltAm DESC";

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // NULL columns fall back to the table defaults: Typ becomes "erwachsen", Status
            // becomes "neu", the two ids become 0 and text fields become "".
            liste.Add(new Interessent
            {
                Id = rd.GetInt32(0),
                Vorname = rd.IsDBNull(1) ? "" : rd.GetString(1),
                Nachname = rd.IsDBNull(2) ? "" : rd.GetString(2),
                Email = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Telefon = rd.IsDBNull(4) ? "" : rd.GetString(4),
                Geburt = rd.IsDBNull(5) ? "" : rd.GetString(5),
                Typ = rd.IsDBNull(6) ? "erwachsen" : rd.GetString(6),
                Herkunft = rd.IsDBNull(7) ? "" : rd.GetString(7),
                HerkunftDetail = rd.IsDBNull(8) ? "" : rd.GetString(8),
                WunschKursId = rd.IsDBNull(9) ? 0 : rd.GetInt32(9),
                WunschKursName = rd.IsDBNull(10) ? "" : rd.GetString(10),
                Status = rd.IsDBNull(11) ? "neu" : rd.GetString(11),
                MitgliedId = rd.IsDBNull(12) ? 0 : rd.GetInt32(12),
                Notizen = rd.IsDBNull(13) ? "" : rd.GetString(13),
                NachfassenAm = rd.IsDBNull(14) ? "" : rd.GetString(14),
                ErstelltAm = rd.IsDBNull(15) ? "" : rd.GetString(15),
                UtmQuelle      = rd.IsDBNull(16) ? "" : rd.GetString(16),
                UtmMedium      = rd.IsDBNull(17) ? "" : rd.GetString(17),
                UtmKampagne    = rd.IsDBNull(18) ? "" : rd.GetString(18),
            });
        }
    }
    catch { }
    return liste;
}

/// <summary>Lädt einen einzelnen Interessenten.</summary>
public static Interessent? InteressentLaden(int id)
{
    // Returns null both when no row has this Id and when any exception occurs. It does not create
    // tables or columns, so before InteressentenTabellenAnlegen has run once on a database, the
    // query fails and the method returns null.
    try
    {
        using var con = new SqliteConnection($"Data Source={DbPfad}");
        con.Open();
        var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT Id, Vorname, Nachname, Email, Telefon, Geburt,
                    Typ, Herkunft, HerkunftDetail, WunschKursId, WunschKursName,
                    Status, MitgliedId, Notizen, NachfassenAm, ErstelltAm,
                    UtmQuelle, UtmMedium, UtmKampagne
                    FROM Interessenten WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var rd = cmd.ExecuteReader();
        // Id is the primary key, so at most one row matches and only that row is read.
        if (rd.Read())
        {
            return new Interessent
            {
                Id = rd.GetInt32(0),
                Vorname = rd.IsDBNull(1) ? "" : rd.GetString(1),
                Nachname = rd.IsDBNull(2) ? "" : rd.GetString(2),
                Email = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Telefon = rd.IsDBNull(4) ? "" : rd.GetString(4),
                Geburt = rd.IsDBNull(5) ? "" : rd.GetString(5),
                Typ = rd.IsDBNull(6) ? "erwachsen" : rd.GetString(6),
                Herkunft = rd.IsDBNull(7) ? "" : rd.GetString(7),
                HerkunftDetail = rd.IsDBNull(8) ? "" : rd.GetString(8),
                WunschKursId = rd.IsDBNull(9) ? 0 : rd.GetInt32(9),
                WunschKursName = rd.IsDBNull(10) ? "" : rd.GetString(10),
                Status = rd.IsDBNull(11) ? "neu" : rd.GetString(11),
                MitgliedId = rd.IsDBNull(12) ? 0 : rd.GetInt32(12),
                Notizen = rd.IsDBNull(13) ? "" : rd.GetString(13),
                NachfassenAm = rd.IsDBNull(14) ? "" : rd.GetString(14),
                ErstelltAm = rd.IsDBNull(15) ? "" : rd.GetString(15),
                UtmQuelle      = rd.IsDBNull(16) ? "" : rd.GetString(16),
                UtmMedium      = rd.IsDBNull(17) ? "" : rd.GetString(17),
                UtmKampagne    = rd.IsDBNull(18) ? "" : rd.GetString(18),
            };
        }
    }
    catch { }
    return null;
}
}
