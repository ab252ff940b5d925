/*
 * Serves the trainer board's data by combining calls to DatenbankService with direct SQLite
 * queries on the same database file (DatenbankService.DbPfad), opening a fresh connection per
 * method. Courses, the weekly plan and the exercise list are read for display, and members are
 * shown with a paid, unpaid or no-status flag for the current month. Attendance and performance
 * ratings are passed through to DatenbankService, while archived lessons and their per-block
 * ratings are written here. StundeArchivieren returns the unit id that RelevanteBloeckeFuerEinheit
 * and BewertungSpeichern later expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SifuOrga.BlazorUI;

namespace SifuOrga;

// Adapter: liefert Trainerboard-Daten aus SifuOrga-DB (DatenbankService).
public class TrainerboardDienst : ITrainerboardDienst
{
    /// <summary>
    /// Only active courses are returned, each reduced to the five fields the board needs.
    /// </summary>
    public List<KursInfo> KurseLaden()
    {
        return DatenbankService.KurseLaden()
            .Where(k => k.Aktiv)
            .Select(k => new KursInfo(k.Id, k.Name, k.Tag, k.Zeit, k.Trainer))
            .ToList();
    }

    /// <summary>
    /// The week is the ISO week of today and the year is the ISO year of that week. Rows for the given
    /// course and rows with a NULL KursId, which apply to every course, are both included. If any
    /// step throws, the method still returns the week number with whatever rows were read before
    /// the error.
    /// </summary>
    public (int kw, List<BlazorUI.VorgabeUebung> items) VorgabeLaden(int kursId)
    {
        int kw = System.Globalization.ISOWeek.GetWeekOfYear(DateTime.Today);
        int jahr = System.Globalization.ISOWeek.GetYear(DateTime.Today);
        var result = new List<BlazorUI.VorgabeUebung>();
        try
        {
            using var con = new Microsoft.Data.Sqlite.SqliteConnection(
                "Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            // The LEFT JOINs keep plan entries whose exercise or block row is missing. Those NULL
            // columns become empty strings or the fallback colour, and every entry is flagged
            // true.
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
            while (r.Read())
                result.Add(new BlazorUI.VorgabeUebung(
                    r.GetInt32(0),
                    r.IsDBNull(1) ? "" : r.GetString(1),
                    r.IsDBNull(2) ? "" : r.GetString(2),
                    r.IsDBNull(3) ? "#4CAF82" : r.GetString(3),
                    true
                ));
        }
        catch { }
        return (kw, result);
    }

    /// <summary>
    /// Returns only exercises with Aktiv = 1, sorted by block order and then title. Missing texts
    /// become empty strings and a missing block colour uses the same fallback as the weekly plan;
    /// any error yields the rows read so far.
    /// </summary>
    public List<UebungInfo> UebungenLaden()
    {
        var result = new List<UebungInfo>();
        try
        {
            using var con = new Microsoft.Data.Sqlite.SqliteConnection(
                "Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = @"
                    SELECT u.Id, u.Titel, u.Beschreibung, b.Name, b.Farbe
                    FROM VtUebungen u
                    LEFT JOIN VtBloecke b ON b.Id = u.BlockId
                    WHERE u.Aktiv = 1
                    ORDER BY b.Sortierung, u.Titel";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new UebungInfo(
                    r.GetInt32(0),
                    r.IsDBNull(1) ? "" : r.GetString(1),
                    r.IsDBNull(2) ? "" : r.GetString(2),
                    r.IsDBNull(3) ? "" : r.GetString(3),
                    r.IsDBNull(4) ? "#4CAF82" : r.GetString(4)
                ));
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Writes the lesson row and its exercise links in one transaction and returns the new unit id.
    /// If any insert throws, Commit is never reached and disposing the transaction discards the
    /// partial lesson.
    /// </summary>
    public int StundeArchivieren(int kursId, string trainerName, string notiz, List<int> uebungIds)
    {
        using var con = new Microsoft.Data.Sqlite.SqliteConnection(
            "Data Source=" + DatenbankService.DbPfad);
        con.Open();
        using var tx = con.BeginTransaction();

        var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO VtEinheiten(KursId,Datum,TrainerName,Notizen)
                VALUES($kid,$d,$tn,$n)";
        // A kursId of zero or less is stored as NULL rather than as a course reference.
        cmd.Parameters.AddWithValue("$kid", kursId > 0 ? (object)kursId : DBNull.Value);
        cmd.Parameters.AddWithValue("$d", DateTime.Today.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$tn", trainerName);
        cmd.Parameters.AddWithValue("$n", notiz ?? "");
        cmd.ExecuteNonQuery();

        var getId = con.CreateCommand();
        getId.Transaction = tx;
        // last_insert_rowid is tracked per connection, so it must run on this connection right
        // after the lesson insert, before any exercise link is inserted.
        getId.CommandText = "SELECT last_insert_rowid()";
        int einheitId = Convert.ToInt32(getId.ExecuteScalar());

        // A null list is treated as empty, which archives a lesson without exercises; duplicate
        // ids are inserted as given.
        foreach (var uid in uebungIds ?? new List<int>())
        {
            var ins = con.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO VtEinheitUebungen(EinheitId,UebungId)VALUES($eid,$uid)";
            ins.Parameters.AddWithValue("$eid", einheitId);
            ins.Parameters.AddWithValue("$uid", uid);
            ins.ExecuteNonQuery();
        }

        tx.Commit();
        return einheitId;
    }

    /// <summary>
    /// Loads active members sorted by display name, each with a nullable paid flag for the current
    /// month.
    /// </summary>
    public List<MitgliedKurz> AlleMitgliederLaden()
    {
        // Beitragsstatus für den aktuellen Monat abrufen.
        string currentMonat = DateTime.Now.ToString("yyyy-MM");
        // Collects the ids with a paid row for the month string built above, so each member check
        // below is a set lookup.
        var bezahlteIds = new HashSet<int>();
        using (var con = new Microsoft.Data.Sqlite.SqliteConnection(
            "Data Source=" + DatenbankService.DbPfad))
        {
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT MitgliedId FROM Beitragszahlungen WHERE Monat=$m AND Bezahlt=1";
            cmd.Parameters.AddWithValue("$m", currentMonat);
            using var r = cmd.ExecuteReader();
            while (r.Read()) bezahlteIds.Add(r.GetInt32(0));
        }

        return DatenbankService.MitgliederLaden("", "aktiv", "Alle")
            .Select(m =>
            {
                // Kostenfrei? (VPreis leer oder 0) – dann kein Status anzeigen.
                double.TryParse((m.VPreis ?? "").Replace(",", "."),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double preis);
                bool? bezahlt = preis <= 0 ? null : bezahlteIds.Contains(m.Id);
                // The name is "Nachname, Vorname", and the photo is reduced to its file name,
                // matching the value FotoSpeichern returns.
                return new MitgliedKurz(m.Id, m.Nachname + ", " + m.Vorname, m.Grad,
                    string.IsNullOrEmpty(m.FotoPfad) ? "" : System.IO.Path.GetFileName(m.FotoPfad),
                    bezahlt);
            })
            .OrderBy(m => m.Name)
            .ToList();
    }

    /// <summary>
    /// Reduces the attendance rows for the course and date to member ids.
    /// </summary>
    public List<int> AnwesendeIdsFuerDatum(int kursId, string datum)
    {
        return DatenbankService.AnwesenheitLaden(kursId, datum).Select(x => x.mitgliedId).ToList();
    }

    /// <summary>
    /// Maps each attendance row to its three rating values, so only members already marked present
    /// get a prefilled rating.
    /// </summary>
    public List<BewertungKurz> LeistungsbeurteilungenFuerDatum(int kursId, string datum)
    {
        // Bestehende Leistungsbeurteilungen des Kurstermins vorbelegen.
        return DatenbankService.AnwesenheitLaden(kursId, datum)
            .Select(x => new BewertungKurz(x.mitgliedId, x.bewertungForm, x.bewertungTechniken, x.bewertungAnwendung))
            .ToList();
    }

    public void LeistungsbeurteilungSpeichern(int mitgliedId, int kursId, string datum, int form, int techniken, int anwendung)
        => DatenbankService.AnwesenheitBewertungSpeichernFuerMitglied(mitgliedId, kursId, datum, form, techniken, anwendung);

    /// <summary>
    /// The check-in time is the current local time as hours and minutes.
    /// </summary>
    public void AnwesenheitEintragen(int mitgliedId, int kursId, string datum)
    {
        string uhrzeit = DateTime.Now.ToString("HH:mm");
        DatenbankService.AnwesenheitEintragen(mitgliedId, kursId, datum, uhrzeit);
    }

    public void AnwesenheitEntfernen(int mitgliedId, int kursId, string datum)
        => DatenbankService.AnwesenheitEntfernen(mitgliedId, kursId, datum);

    /// <summary>
    /// Searches all members with the "Alle" filters, so the photo can be stored for inactive
    /// members too. An unknown id returns an empty string without writing anything.
    /// </summary>
    public string FotoSpeichern(int mitgliedId, byte[] fotoBytes)
    {
        var m = DatenbankService.MitgliederLaden("", "Alle", "Alle")
            .FirstOrDefault(x => x.Id == mitgliedId);
        if (m == null) return "";

        string dir = AppConfig.Instanz.AktiverFotoPfad;
        if (!System.IO.Directory.Exists(dir))
            System.IO.Directory.CreateDirectory(dir);

        // The name follows the pattern id_Nachname_Vorname.jpg, for example "7_Muller_Anna.jpg". A
        // second upload for the same member overwrites the earlier file unless the stored name has
        // changed.
        string filename = $"{m.Id}_{DateiNameBereinigt(m.Nachname)}_{DateiNameBereinigt(m.Vorname)}.jpg";
        string fullPath = System.IO.Path.Combine(dir, filename);
        System.IO.File.WriteAllBytes(fullPath, fotoBytes);

        // Only the file name is stored, as the desktop does.
        m.FotoPfad = filename;
        DatenbankService.MitgliedSpeichern(m);

        return filename;
    }

    /// <summary>
    /// Only blocks with exactly these names are offered for rating. Their positions give the
    /// parameter names $b0 to $b3.
    /// </summary>
    private static readonly string[] RelevanteBloecke =
        { "Form", "Techniken", "Selbstverteidigung", "Realitätstraining" };

    public List<int> AnwesendeHeuteFuerKurs(int kursId)
    {
        // This date string is day.month.year, so it matches only attendance rows saved in that
        // format.
        string heute = DateTime.Today.ToString("dd.MM.yyyy");
        return DatenbankService.AnwesenheitLaden(kursId, heute)
            .Select(x => x.mitgliedId)
            .ToList();
    }

    /// <summary>
    /// Lists each relevant block once that has at least one exercise archived for the unit, in
    /// block sort order. If the unit has no such exercises, the list is empty.
    /// </summary>
    public List<BlockKurz> RelevanteBloeckeFuerEinheit(int einheitId)
    {
        var result = new List<BlockKurz>();
        using var con = new Microsoft.Data.Sqlite.SqliteConnection(
            "Data Source=" + DatenbankService.DbPfad);
        con.Open();

        // Builds "$b0,$b1,$b2,$b3", so the block names are bound as parameters instead of being
        // written into the SQL text.
        var inClause = string.Join(",", RelevanteBloecke.Select((_, i) => $"$b{i}"));
        var cmd = con.CreateCommand();
        cmd.CommandText = $@"SELECT DISTINCT bl.Id, bl.Name
                FROM VtEinheitUebungen eu
                JOIN VtUebungen u ON u.Id = eu.UebungId
                JOIN VtBloecke bl ON bl.Id = u.BlockId
                WHERE eu.EinheitId = $eid AND bl.Name IN ({inClause})
                ORDER BY bl.Sortierung";
        cmd.Parameters.AddWithValue("$eid", einheitId);
        for (int i = 0; i < RelevanteBloecke.Length; i++)
            cmd.Parameters.AddWithValue($"$b{i}", RelevanteBloecke[i]);

        using var r = cmd.ExecuteReader();
        while (r.Read())
            result.Add(new BlockKurz(r.GetInt32(0), r.GetString(1)));
        return result;
    }

    /// <summary>
    /// Stores one score per unit, member and block, creating or migrating the table first. It then
    /// triggers the learning platform's delayed progress report for the member.
    /// </summary>
    public void BewertungSpeichern(int einheitId, int mitgliedId, int blockId, int punkte)
    {
        using var con = new Microsoft.Data.Sqlite.SqliteConnection(
            "Data Source=" + DatenbankService.DbPfad);
        con.Open();

        // Tabelle ggf. anlegen; alten BlockId-losen Stand migrieren.
        var table = con.CreateCommand();
        table.CommandText = @"CREATE TABLE IF NOT EXISTS VtEinheitBewertungen(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EinheitId INTEGER NOT NULL,
                MitgliedId INTEGER NOT NULL,
                BlockId INTEGER NOT NULL DEFAULT 0,
                Punkte INTEGER NOT NULL,
                UNIQUE(EinheitId,MitgliedId,BlockId))";
        table.ExecuteNonQuery();

        var schemaCmd = con.CreateCommand();
        schemaCmd.CommandText =
            "SELECT sql FROM sqlite_master WHERE type='table' AND name='VtEinheitBewertungen'";
        // sqlite_master holds the table's CREATE statement. A table just created above always
        // contains BlockId, so only an older table without that column reaches the migration.
        string schema = schemaCmd.ExecuteScalar() as string ?? "";
        if (!schema.Contains("BlockId"))
        {
            // The rename, recreate, copy and drop run in one transaction, so a failure cannot
            // leave the data only in the renamed table. Old scores are copied with BlockId 0.
            using var tx = con.BeginTransaction();
            void Exec(string sql)
            {
                var c = con.CreateCommand();
                c.Transaction = tx;
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
            Exec("ALTER TABLE VtEinheitBewertungen RENAME TO VtEinheitBewertungen_Alt");
            Exec(@"CREATE TABLE VtEinheitBewertungen(
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EinheitId INTEGER NOT NULL,
                    MitgliedId INTEGER NOT NULL,
                    BlockId INTEGER NOT NULL DEFAULT 0,
                    Punkte INTEGER NOT NULL,
                    UNIQUE(EinheitId,MitgliedId,BlockId))");
            Exec(@"INSERT INTO VtEinheitBewertungen(EinheitId,MitgliedId,BlockId,Punkte)
                    SELECT EinheitId,MitgliedId,0,Punkte FROM VtEinheitBewertungen_Alt");
            Exec("DROP TABLE VtEinheitBewertungen_Alt");
            tx.Commit();
        }

        var cmd = con.CreateCommand();
        // The unique triple turns a repeated save for the same unit, member and block into an
        // update of Punkte instead of a second row.
        cmd.CommandText = @"INSERT INTO VtEinheitBewertungen(EinheitId,MitgliedId,BlockId,Punkte)VALUES($e,$m,$b,$p)
                ON CONFLICT(EinheitId,MitgliedId,BlockId) DO UPDATE SET Punkte=$p";
        cmd.Parameters.AddWithValue("$e", einheitId);
        cmd.Parameters.AddWithValue("$m", mitgliedId);
        cmd.Parameters.AddWithValue("$b", blockId);
        cmd.Parameters.AddWithValue("$p", punkte);
        cmd.ExecuteNonQuery();

        // Lernplattform: Fortschritt des Mitglieds verzögert melden.
        LernplattformSyncService.FortschrittVerzoegertMelden(mitgliedId);
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names with an underscore, for example
    /// "A/B" becomes "A_B".
    /// </summary>
    private static string DateiNameBereinigt(string s)
    {
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }
}
