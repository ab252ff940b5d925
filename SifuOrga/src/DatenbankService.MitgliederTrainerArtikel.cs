/*
 * Reads and writes members, trainer assignments and sale articles in one SQLite database. Each
 * method opens its own short-lived connection to DbPfad and disposes it on return, so no
 * connection or transaction is shared between calls. Member saving compares the stored Status,
 * Grad, Email and VPreis with the new values and reports to LernplattformSyncService only on a
 * real change or a new insert. The trainer-assignment readers swallow exceptions and return
 * whatever they had collected, possibly an empty result. The member and article readers let
 * database errors reach the caller.
 */
using Microsoft.Data.Sqlite;

namespace SifuOrga;

/// <summary>
/// SQLite-Datenbank: Mitglieder, Trainer-Einsätze und Artikel.
/// </summary>
public static partial class DatenbankService
{
    // ══════════════════════════════════════════════════════════════════════
    //  Mitglieder
    // ══════════════════════════════════════════════════════════════════════
    public static List<Mitglied> MitgliederLaden(string suche = "", string status = "Alle", string typ = "Alle")
    {
        // Loads members that match all given filters, sorted by surname then first name, with an
        // empty string or the "Alle" sentinel meaning that filter is off.
        var liste = new List<Mitglied>();
        using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
        var cmd = c.CreateCommand();
        // The column order here fixes the reader ordinals used below, so a new column needs the
        // SELECT and the index mapping changed together. The COALESCE defaults mean a member whose
        // Barcode is NULL shows its Id as text (Id 17 gives "17"), though an empty-string Barcode
        // stays empty.
        string sql = @"SELECT
                       Id, Vorname, Nachname, Geburt, Typ, Strasse, Plz, Ort,
                       Telefon, Email, Status, Grad, VBeginn, VLaufzeit, VPreis,
                       Tshirt, ErzVorname, ErzNachname, ErzTelefon, ErzEmail,
                       ErzAdresse, Notizen, KuendigungsDatum, FotoEinwilligung, FotoPfad,
                       COALESCE(Barcode, CAST(Id AS TEXT)),
                       COALESCE(Zahlungsweise, 'monatlich'),
                       COALESCE(Faelligkeitstag, 5),
                       COALESCE(Verzugskosten, 0),
                       COALESCE(Mahnstufe, 0),
                       COALESCE(LetzteErinnerung, ''),
                       COALESCE(Reserve1, ''),
                       COALESCE(Reserve2, ''),
                       COALESCE(Reserve3, ''),
                       COALESCE(ReserveZahl1, 0),
                       COALESCE(ReserveZahl2, 0),
                       COALESCE(ReserveInt1, 0),
                       COALESCE(ReserveInt2, 0),
                       COALESCE(Funktion, ''),
                       COALESCE(TrainerBarcode, ''),
                       COALESCE(Stundensatz, '')
                FROM Mitglieder WHERE 1=1";
        // The search term matches anywhere in surname, first name or the effective barcode; '%' or
        // '_' typed by the user act as LIKE wildcards.
        if (!string.IsNullOrEmpty(suche))
            sql += " AND (Nachname LIKE $suche OR Vorname LIKE $suche OR COALESCE(Barcode,CAST(Id AS TEXT)) LIKE $suche)";
        // Any value other than "Alle" filters exactly, so an empty status string selects only rows
        // whose Status is ''.
        if (status != "Alle") sql += " AND Status = $status";
        if (typ    != "Alle") sql += " AND Typ = $typ";
        sql += " ORDER BY Nachname, Vorname";
        // Parameters are added only under the same conditions that appended their placeholders, so
        // the SQL and the parameter set always match.
        cmd.CommandText = sql;
        if (!string.IsNullOrEmpty(suche)) cmd.Parameters.AddWithValue("$suche", $"%{suche}%");
        if (status != "Alle")             cmd.Parameters.AddWithValue("$status", status);
        if (typ    != "Alle")             cmd.Parameters.AddWithValue("$typ",    typ);

        using var r = cmd.ExecuteReader();
        // Numeric columns go through Convert on GetValue rather than typed getters, so a value
        // stored as integer, real or numeric text is still accepted.
        while (r.Read())
            liste.Add(new Mitglied
            {
                Id = r.GetInt32(0), Vorname = r.IsDBNull(1)?"":r.GetString(1),
                Nachname = r.IsDBNull(2)?"":r.GetString(2), Geburt = r.IsDBNull(3)?"":r.GetString(3),
                Typ = r.IsDBNull(4)?"":r.GetString(4), Strasse = r.IsDBNull(5)?"":r.GetString(5),
                Plz = r.IsDBNull(6)?"":r.GetString(6), Ort = r.IsDBNull(7)?"":r.GetString(7),
                Telefon = r.IsDBNull(8)?"":r.GetString(8), Email = r.IsDBNull(9)?"":r.GetString(9),
                Status = r.IsDBNull(10)?"":r.GetString(10), Grad = r.IsDBNull(11)?"":r.GetString(11),
                VBeginn = r.IsDBNull(12)?"":r.GetString(12), VLaufzeit = r.IsDBNull(13)?"":r.GetString(13),
                VPreis = r.IsDBNull(14)?"":r.GetString(14), Tshirt = r.IsDBNull(15)?"":r.GetString(15),
                ErzVorname = r.IsDBNull(16)?"":r.GetString(16), ErzNachname = r.IsDBNull(17)?"":r.GetString(17),
                ErzTelefon = r.IsDBNull(18)?"":r.GetString(18), ErzEmail = r.IsDBNull(19)?"":r.GetString(19),
                ErzAdresse = r.IsDBNull(20)?"":r.GetString(20), Notizen = r.IsDBNull(21)?"":r.GetString(21),
                KuendigungsDatum = r.IsDBNull(22)?"":r.GetString(22), FotoEinwilligung = r.IsDBNull(23)?"":r.GetString(23),
                FotoPfad = r.IsDBNull(24)?"":r.GetString(24),
                Barcode = r.IsDBNull(25)?"":r.GetString(25),
                Zahlungsweise = r.IsDBNull(26) ? "monatlich" : r.GetString(26),
                Faelligkeitstag = r.IsDBNull(27) ? 5 : Convert.ToInt32(r.GetValue(27)),
                Verzugskosten = r.IsDBNull(28) ? 0 : Convert.ToDouble(r.GetValue(28)),
                Mahnstufe = r.IsDBNull(29) ? 0 : Convert.ToInt32(r.GetValue(29)),
                LetzteErinnerung = r.IsDBNull(30) ? "" : r.GetString(30),
                Reserve1 = r.IsDBNull(31) ? "" : r.GetString(31),
                Reserve2 = r.IsDBNull(32) ? "" : r.GetString(32),
                Reserve3 = r.IsDBNull(33) ? "" : r.GetString(33),
                ReserveZahl1 = r.IsDBNull(34) ? 0 : Convert.ToDouble(r.GetValue(34)),
                ReserveZahl2 = r.IsDBNull(35) ? 0 : Convert.ToDouble(r.GetValue(35)),
                ReserveInt1 = r.IsDBNull(36) ? 0 : Convert.ToInt32(r.GetValue(36)),
                ReserveInt2 = r.IsDBNull(37) ? 0 : Convert.ToInt32(r.GetValue(37)),
                Funktion = r.IsDBNull(38) ? "" : r.GetString(38),
                TrainerBarcode = r.IsDBNull(39) ? "" : r.GetString(39),
                Stundensatz = r.IsDBNull(40) ? "" : r.GetString(40)
            });
        return liste;
    }

    /// Mitglied anhand Barcode suchen (oder anhand der Mitglieds-ID als Fallback).
    public static Mitglied? MitgliedPerBarcodeSuchen(string barcode)
    {
        // An empty or whitespace-only code returns null at once, without touching the database.
        if (string.IsNullOrWhiteSpace(barcode)) return null;
        // Loads every member and matches in memory, so each lookup costs a full table read.
        var alle = MitgliederLaden();
        // The comparison is exact and case-sensitive; a code like "42" matches either a member
        // whose effective barcode is "42" or the member with Id 42, and the first hit in surname
        // order wins.
        return alle.Find(m => m.Barcode == barcode || m.Id.ToString() == barcode);
    }

    /// <summary>
    /// Inserts when m.Id is 0, otherwise updates that row, and returns the row's Id in both cases.
    /// </summary>
    public static int MitgliedSpeichern(Mitglied m)
    {
        // Neuanlage blockieren, wenn Lizenz-Mitgliederlimit erreicht (Bestandsmitglieder bleiben bearbeitbar).
        if (m.Id == 0) LizenzService.MitgliederLimitPruefen();

        // The same connection must serve the insert and the later last_insert_rowid queries,
        // because SQLite reports that value per connection.
        using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();

        // Vorher-Werte lesen, um nur ECHTE Änderungen an die Lernplattform zu melden
        string alterStatus = "", alterGrad = "", alteMail = "", alterPreis = "";
        if (m.Id != 0)
        {
            // If reading the old values fails, they stay empty, so any non-empty current Status,
            // Grad, Email or VPreis then counts as a change and is reported.
            try
            {
                var cmdRead = c.CreateCommand();
                cmdRead.CommandText = "SELECT Status, Grad, Email, VPreis FROM Mitglieder WHERE Id=$id";
                cmdRead.Parameters.AddWithValue("$id", m.Id);
                using var rd = cmdRead.ExecuteReader();
                if (rd.Read())
                {
                    alterStatus = rd.IsDBNull(0) ? "" : rd.GetString(0);
                    alterGrad   = rd.IsDBNull(1) ? "" : rd.GetString(1);
                    alteMail    = rd.IsDBNull(2) ? "" : rd.GetString(2);
                    alterPreis  = rd.IsDBNull(3) ? "" : rd.GetString(3);
                }
            }
            catch { }
        }

        var cmd = c.CreateCommand();
        // Barcode: wenn leer, gleich Id nutzen (nach dem Insert)
        string bcode = string.IsNullOrEmpty(m.Barcode) && m.Id != 0 ? m.Id.ToString() : m.Barcode;

        // Insert and update share one parameter list; only the update adds $id.
        if (m.Id == 0)
            cmd.CommandText = @"INSERT INTO Mitglieder
                    (Vorname, Nachname, Geburt, Typ, Strasse, Plz, Ort,
                     Telefon, Email, Status, Grad, VBeginn, VLaufzeit, VPreis,
                     Tshirt, ErzVorname, ErzNachname, ErzTelefon, ErzEmail,
                     ErzAdresse, Notizen, KuendigungsDatum, FotoEinwilligung, FotoPfad, Barcode,
                     Zahlungsweise, Faelligkeitstag, Verzugskosten, Mahnstufe, LetzteErinnerung,
                     Reserve1, Reserve2, Reserve3, ReserveZahl1, ReserveZahl2, ReserveInt1, ReserveInt2, Funktion,
                     TrainerBarcode, Stundensatz)
                    VALUES
                    ($vn,$nn,$gb,$tp,$st,$plz,$ot,$tel,$em,$stat,$gr,
                     $vb,$vl,$vp,$ts,$evn,$enn,$et,$ee,$ea,$no,$kd,$fe,$fo,$bc,
                     $zw,$ft,$vk,$ms,$le,
                     $r1,$r2,$r3,$rz1,$rz2,$ri1,$ri2,$funk,
                     $tbc,$sts)";
        else
        {
            cmd.CommandText = @"UPDATE Mitglieder SET
                    Vorname=$vn, Nachname=$nn, Geburt=$gb, Typ=$tp,
                    Strasse=$st, Plz=$plz, Ort=$ot, Telefon=$tel, Email=$em,
                    Status=$stat, Grad=$gr, VBeginn=$vb, VLaufzeit=$vl, VPreis=$vp,
                    Tshirt=$ts, ErzVorname=$evn, ErzNachname=$enn, ErzTelefon=$et,
                    ErzEmail=$ee, ErzAdresse=$ea, Notizen=$no,
                    KuendigungsDatum=$kd, FotoEinwilligung=$fe, FotoPfad=$fo, Barcode=$bc,
                    Zahlungsweise=$zw, Faelligkeitstag=$ft, Verzugskosten=$vk,
                    Mahnstufe=$ms, LetzteErinnerung=$le,
                    Reserve1=$r1, Reserve2=$r2, Reserve3=$r3,
                    ReserveZahl1=$rz1, ReserveZahl2=$rz2,
                    ReserveInt1=$ri1, ReserveInt2=$ri2,
                    Funktion=$funk,
                    TrainerBarcode=$tbc, Stundensatz=$sts
                    WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", m.Id);
        }

        cmd.Parameters.AddWithValue("$vn", m.Vorname);
        cmd.Parameters.AddWithValue("$nn", m.Nachname);
        cmd.Parameters.AddWithValue("$gb", m.Geburt);
        cmd.Parameters.AddWithValue("$tp", m.Typ);
        cmd.Parameters.AddWithValue("$st", m.Strasse);
        cmd.Parameters.AddWithValue("$plz", m.Plz);
        cmd.Parameters.AddWithValue("$ot", m.Ort);
        cmd.Parameters.AddWithValue("$tel", m.Telefon);
        cmd.Parameters.AddWithValue("$em", m.Email);
        cmd.Parameters.AddWithValue("$stat", m.Status);
        cmd.Parameters.AddWithValue("$gr", m.Grad);
        cmd.Parameters.AddWithValue("$vb", m.VBeginn);
        cmd.Parameters.AddWithValue("$vl", m.VLaufzeit);
        cmd.Parameters.AddWithValue("$vp", m.VPreis);
        cmd.Parameters.AddWithValue("$ts", m.Tshirt);
        cmd.Parameters.AddWithValue("$evn", m.ErzVorname);
        cmd.Parameters.AddWithValue("$enn", m.ErzNachname);
        cmd.Parameters.AddWithValue("$et", m.ErzTelefon);
        cmd.Parameters.AddWithValue("$ee", m.ErzEmail);
        cmd.Parameters.AddWithValue("$ea", m.ErzAdresse);
        cmd.Parameters.AddWithValue("$no", m.Notizen);
        cmd.Parameters.AddWithValue("$kd", m.KuendigungsDatum);
        cmd.Parameters.AddWithValue("$fe", m.FotoEinwilligung);
        cmd.Parameters.AddWithValue("$fo", m.FotoPfad);
        cmd.Parameters.AddWithValue("$bc", bcode);
        cmd.Parameters.AddWithValue("$zw", m.Zahlungsweise);
        cmd.Parameters.AddWithValue("$ft", m.Faelligkeitstag);
        cmd.Parameters.AddWithValue("$vk", m.Verzugskosten);
        cmd.Parameters.AddWithValue("$ms", m.Mahnstufe);
        cmd.Parameters.AddWithValue("$le", m.LetzteErinnerung);
        cmd.Parameters.AddWithValue("$r1", m.Reserve1);
        cmd.Parameters.AddWithValue("$r2", m.Reserve2);
        cmd.Parameters.AddWithValue("$r3", m.Reserve3);
        cmd.Parameters.AddWithValue("$rz1", m.ReserveZahl1);
        cmd.Parameters.AddWithValue("$rz2", m.ReserveZahl2);
        cmd.Parameters.AddWithValue("$ri1", m.ReserveInt1);
        cmd.Parameters.AddWithValue("$ri2", m.ReserveInt2);
        cmd.Parameters.AddWithValue("$funk", m.Funktion);
        cmd.Parameters.AddWithValue("$tbc", m.TrainerBarcode);
        cmd.Parameters.AddWithValue("$sts", m.Stundensatz);
        // The write runs before the platform report, so a failed write throws here and nothing is
        // reported.
        cmd.ExecuteNonQuery();

        // An die Lernplattform melden - aber NUR echte Änderungen.
        // Beim Neuanlegen (m.Id == 0) wird ebenfalls gemeldet.
        bool meldungNoetig = m.Id == 0
            || (alterStatus ?? "") != (m.Status ?? "")
            || (alterGrad   ?? "") != (m.Grad   ?? "")
            || (alteMail    ?? "") != (m.Email  ?? "")
            || (alterPreis  ?? "") != (m.VPreis ?? "");
        if (meldungNoetig)
            LernplattformSyncService.ZugangUndGradMelden(m);

        // Only a new member saved without a barcode takes this path; it returns here unless an
        // exception is swallowed, in which case the plain insert return below still yields the new
        // Id.
        if (m.Id == 0 && string.IsNullOrEmpty(m.Barcode))
        {
            // Nach Insert: Barcode = neue Id
            try
            {
                var lastCmd = c.CreateCommand();
                lastCmd.CommandText = "SELECT last_insert_rowid()";
                // last_insert_rowid gives the Id the insert above just created on this connection.
                int newId = Convert.ToInt32(lastCmd.ExecuteScalar());
                var upd = c.CreateCommand();
                // The condition only overwrites a barcode that is still NULL or empty, so a
                // barcode stored by the insert is kept.
                upd.CommandText = "UPDATE Mitglieder SET Barcode=$bc WHERE Id=$id AND (Barcode IS NULL OR Barcode='')";
                upd.Parameters.AddWithValue("$bc", newId.ToString());
                upd.Parameters.AddWithValue("$id", newId);
                upd.ExecuteNonQuery();
                return newId;
            }
            catch { }
        }

        // New members that brought their own barcode end here and get the inserted row's Id.
        if (m.Id == 0)
        {
            var lcmd = c.CreateCommand();
            lcmd.CommandText = "SELECT last_insert_rowid()";
            return Convert.ToInt32(lcmd.ExecuteScalar());
        }
        // For an update, the caller's Id is returned as is, even when no row matched it.
        return m.Id;
    }

    /// <summary>
    /// Removes only the member row; nothing is reported to the learning platform, and an unknown Id
    /// deletes zero rows without error.
    /// </summary>
    public static void MitgliedLoeschen(int id)
    {
        using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
        var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Mitglieder WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
    // ══════════════════════════════════════════════════════════════════════
    //  Trainer-Einsätze – welche Trainer an welchem Datum welcher Kurs
    // ══════════════════════════════════════════════════════════════════════
    /// <summary>Alle aktiven Trainer (Id, Vorname, Nachname).</summary>
    public static List<(int Id, string Vorname, string Nachname)> TrainerLaden()
    {
        // Returns active trainers from the Trainer table, sorted by surname then first name, or an
        // empty or partial list if the query fails.
        var l = new List<(int, string, string)>();
        try
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT Id, Vorname, Nachname FROM Trainer WHERE Aktiv=1 ORDER BY Nachname, Vorname";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                l.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2)));
        }
        catch { }
        return l;
    }

    /// <summary>Trainer-Einsatz für einen Kurs an einem Datum setzen / ändern.</summary>
    public static void TrainerEinsatzSpeichern(int kursId, string datum, int trainerId, string trainerName,
        string? uhrzeit = null)
    {
        // Passing trainerId 0 clears the assignment; otherwise the trainer is added or refreshed
        // for that course and date.
        using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
        var cmd = c.CreateCommand();
        if (trainerId == 0)
        {
            // This removes every trainer entered for the course on that date, not just one.
            cmd.CommandText = "DELETE FROM TrainerEinsatz WHERE KursId=$kid AND Datum=$d";
            cmd.Parameters.AddWithValue("$kid", kursId);
            cmd.Parameters.AddWithValue("$d", datum);
        }
        else
        {
            // Without a given time, the current local clock time is stored, e.g. "18:05"; on an
            // existing entry this replaces the earlier time.
            if (uhrzeit == null) uhrzeit = DateTime.Now.ToString("HH:mm");
            // The upsert key is KursId, Datum and TrainerId, so several trainers can share one
            // course and date, and saving the same trainer again updates name and time instead of
            // adding a row.
            cmd.CommandText = @"INSERT INTO TrainerEinsatz (KursId, Datum, TrainerId, TrainerName, Uhrzeit)
                    VALUES ($kid, $d, $tid, $tn, $uz)
                    ON CONFLICT(KursId, Datum, TrainerId) DO UPDATE SET TrainerName=$tn, Uhrzeit=$uz";
            cmd.Parameters.AddWithValue("$kid", kursId);
            cmd.Parameters.AddWithValue("$d", datum);
            cmd.Parameters.AddWithValue("$tid", trainerId);
            cmd.Parameters.AddWithValue("$tn", trainerName);
            cmd.Parameters.AddWithValue("$uz", uhrzeit);
        }
        cmd.ExecuteNonQuery();
    }

    /// <summary>Alle Trainer, die an einem Datum bei einem Kurs eingetragen sind ({TrainerId, TrainerName, Uhrzeit}).</summary>
    public static List<(int trainerId, string trainerName, string uhrzeit)> TrainerEinsatzFuerKursLaden(int kursId, string datumIso)
    {
        // Returns all trainers for one course and date, sorted by name; datumIso must match the
        // stored date text exactly.
        var l = new List<(int, string, string)>();
        try
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT TrainerId, TrainerName, Uhrzeit FROM TrainerEinsatz WHERE KursId=$kid AND Datum=$d ORDER BY TrainerName";
            cmd.Parameters.AddWithValue("$kid", kursId);
            cmd.Parameters.AddWithValue("$d", datumIso);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                l.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2)));
        }
        catch { }
        return l;
    }

    /// <summary>Trainer-Einsätze am angegebenen Datum (ISO yyyy-MM-dd) als Zuordnung KursId → TrainerId.</summary>
    public static Dictionary<int, int> TrainerEinsaetzeHeuteLaden(string datum)
    {
        // Maps each course Id to one trainer Id for the given date.
        var erg = new Dictionary<int, int>();
        try
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT KursId, TrainerId FROM TrainerEinsatz WHERE Datum=$d";
            cmd.Parameters.AddWithValue("$d", datum);
            using var r = cmd.ExecuteReader();
            // When several trainers are entered for a course that day, each row overwrites the
            // previous one, so the dictionary keeps whichever was read last.
            while (r.Read())
                erg[r.GetInt32(0)] = r.GetInt32(1);
        }
        catch { }
        return erg;
    }

    /// <summary>Trainer-Einsätze eines ganzen Monats: {TrainerName, KursName, Datum(ISO), Uhrzeit}.</summary>
    public static List<(string TrainerName, string KursName, string Datum, string Uhrzeit)> TrainerEinsatzMonatLaden(int jahr, int monat)
    {
        // The fourth value of each tuple is the course's Zeit from Kurse, not the Uhrzeit stored
        // with the entry.
        var l = new List<(string, string, string, string)>();
        try
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // The LEFT JOIN keeps entries whose course row is missing; their course name and time
            // come back as empty strings.
            cmd.CommandText = @"SELECT te.TrainerName, k.Name, te.Datum, k.Zeit
                    FROM TrainerEinsatz te
                    LEFT JOIN Kurse k ON k.Id = te.KursId
                    WHERE te.Datum LIKE $monat
                    ORDER BY te.TrainerName, te.Datum";
            // The pattern relies on dates stored as yyyy-MM-dd; monat 3 is padded to "03", giving
            // "{jahr}-03-%", so a single-digit month cannot match another month's dates.
            cmd.Parameters.AddWithValue("$monat", $"{jahr}-{monat:D2}-%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                l.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3)));
        }
        catch { }
        return l;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Artikel (Kasse)
    // ══════════════════════════════════════════════════════════════════════
    public static List<Artikel> ArtikelLaden(string suche = "", string kategorie = "")
    {
        // Returns articles filtered by a substring search over name, description and category and
        // by an exact category, sorted by category then name.
        var liste = new List<Artikel>();
        using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
        var cmd = c.CreateCommand();
        string sql = "SELECT Id, Bezeichnung, Beschreibung, Preis, MwstProzent, Kategorie, Aktiv FROM Artikel WHERE 1=1";
        if (!string.IsNullOrEmpty(suche))    sql += " AND (Bezeichnung LIKE $s OR Beschreibung LIKE $s OR Kategorie LIKE $s)";
        if (!string.IsNullOrEmpty(kategorie)) sql += " AND Kategorie = $kat";
        sql += " ORDER BY Kategorie, Bezeichnung";
        cmd.CommandText = sql;
        if (!string.IsNullOrEmpty(suche))     cmd.Parameters.AddWithValue("$s",   $"%{suche}%");
        if (!string.IsNullOrEmpty(kategorie)) cmd.Parameters.AddWithValue("$kat", kategorie);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A row whose values fail to convert is skipped rather than aborting the whole list.
            try
            {
                // NULL defaults are: price 0, VAT 19 percent, and inactive, since Aktiv is true
                // only when the stored value equals 1.
                liste.Add(new Artikel
                {
                    Id = Convert.ToInt32(r.GetValue(0)),
                    Bezeichnung = r.IsDBNull(1) ? "" : r.GetString(1),
                    Beschreibung = r.IsDBNull(2) ? "" : r.GetString(2),
                    Preis = r.IsDBNull(3) ? 0d : Convert.ToDouble(r.GetValue(3)),
                    MwstProzent = r.IsDBNull(4) ? 19d : Convert.ToDouble(r.GetValue(4)),
                    Kategorie = r.IsDBNull(5) ? "" : r.GetString(5),
                    Aktiv = !r.IsDBNull(6) && Convert.ToInt32(r.GetValue(6)) == 1
                });
            }
            catch { }
        }
        return liste;
    }

    /// <summary>
    /// Lists each non-empty category once, in sorted order, for filter choices.
    /// </summary>
    public static List<string> ArtikelKategorienLaden()
    {
        var k = new List<string>();
        using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
        var cmd = c.CreateCommand();
        // Rows with a NULL category are also left out, because NULL != '' does not evaluate to
        // true in SQL.
        cmd.CommandText = "SELECT DISTINCT Kategorie FROM Artikel WHERE Kategorie != '' ORDER BY Kategorie";
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (!r.IsDBNull(0)) k.Add(r.GetString(0));
        return k;
    }
}
