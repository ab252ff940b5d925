/*
 * Stores prospects and their trial lessons in SQLite, opening a fresh connection to DbPfad on
 * every call and closing it when the method ends. Saving a prospect or a trial picks INSERT for Id
 * 0 and UPDATE otherwise, and the prospect save hands back the row id so trials can be attached to
 * it. Trainer ratings are written into the trial row, while the prospect's own feedback goes into
 * ProbetrainingFeedback; both are read back by prospect id. Today's, tomorrow's and unrated trials
 * are chosen by comparing the stored date text with SQLite's local date, and a side table keyed by
 * trial id records which reminders went out so each is sent once. Read methods swallow errors and
 * return empty lists, false, null or default settings, while most write methods let exceptions
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public static partial class DatenbankService
    {
        /// <summary>Interessent speichern → Id zurück</summary>
        public static int InteressentSpeichern(Interessent i)
        {
            // Each call opens its own connection, and the using declaration closes it when the
            // method returns, so no connection state is shared between calls.
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            con.Open();
            // The schema routine runs on this same open connection before the command is built, so
            // the statement below runs only after it.
            InteressentenTabellenAnlegen(con);
            var cmd = con.CreateCommand();
            // Id 0 marks a prospect not yet stored; any other value is treated as an existing row
            // to overwrite.
            if (i.Id == 0)
            {
                // Two statements run in one command: after the INSERT, last_insert_rowid() yields
                // the new key, and ExecuteScalar below returns it because the INSERT itself
                // produces no row.
                cmd.CommandText = @"INSERT INTO Interessenten
                    (Vorname,Nachname,Email,Telefon,Geburt,Typ,Herkunft,HerkunftDetail,
                     UtmQuelle,UtmMedium,UtmKampagne,
                     WunschKursId,WunschKursName,Status,Notizen,NachfassenAm)
                    VALUES ($vn,$nn,$em,$tel,$gb,$typ,$her,$herd,$uq,$um,$uk,$wkid,$wkn,$st,$no,$nf);
                    SELECT last_insert_rowid();";
            }
            else
            {
                // Every listed column is overwritten, so the caller must pass a fully loaded
                // object, since an empty field replaces the stored value. The trailing SELECT $id
                // echoes the given id, so the method returns it whether or not a row matched.
                cmd.CommandText = @"UPDATE Interessenten SET
                    Vorname=$vn, Nachname=$nn, Email=$em, Telefon=$tel, Geburt=$gb,
                    Typ=$typ, Herkunft=$her, HerkunftDetail=$herd,
                    UtmQuelle=$uq, UtmMedium=$um, UtmKampagne=$uk,
                    WunschKursId=$wkid, WunschKursName=$wkn, Status=$st,
                    Notizen=$no, NachfassenAm=$nf,
                    GeaendertAm=datetime('now','localtime')
                    WHERE Id=$id;
                    SELECT $id;";
                // $id is bound only on the update path because the insert text does not reference
                // it.
                cmd.Parameters.AddWithValue("$id", i.Id);
            }
            // The remaining parameters are used by both statements, so they are bound after the
            // branch; each name must match a placeholder in whichever text was chosen.
            cmd.Parameters.AddWithValue("$vn", i.Vorname);
            cmd.Parameters.AddWithValue("$nn", i.Nachname);
            cmd.Parameters.AddWithValue("$em", i.Email);
            cmd.Parameters.AddWithValue("$tel", i.Telefon);
            cmd.Parameters.AddWithValue("$gb", i.Geburt);
            cmd.Parameters.AddWithValue("$typ", i.Typ);
            cmd.Parameters.AddWithValue("$her", i.Herkunft);
            cmd.Parameters.AddWithValue("$herd", i.HerkunftDetail);
            cmd.Parameters.AddWithValue("$uq", i.UtmQuelle);
            cmd.Parameters.AddWithValue("$um", i.UtmMedium);
            cmd.Parameters.AddWithValue("$uk", i.UtmKampagne);
            // A course id of 0 or below means no preferred course and is stored as NULL. For
            // example, WunschKursId 0 writes NULL, while 7 writes 7. The cast to object lets both
            // branches of the conditional share one type.
            cmd.Parameters.AddWithValue("$wkid", i.WunschKursId > 0 ? (object)i.WunschKursId : DBNull.Value);
            cmd.Parameters.AddWithValue("$wkn", i.WunschKursName);
            cmd.Parameters.AddWithValue("$st", i.Status);
            cmd.Parameters.AddWithValue("$no", i.Notizen);
            cmd.Parameters.AddWithValue("$nf", i.NachfassenAm);
            // ExecuteScalar returns the first column of the first result row, either the new id or
            // the echoed id. That 64-bit value is converted to int.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>Interessent löschen</summary>
        public static void InteressentLoeschen(int id)
        {
            // Removes only the prospect row with this id. An unknown id deletes nothing and raises
            // no error.
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM Interessenten WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Status setzen</summary>
        public static void InteressentStatusSetzen(int id, string status, int mitgliedId = 0)
        {
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // Sets the status and the member link together and refreshes GeaendertAm. No schema
            // call runs first.
            cmd.CommandText = @"UPDATE Interessenten SET Status=$st, MitgliedId=$mid,
                GeaendertAm=datetime('now','localtime') WHERE Id=$id";
            cmd.Parameters.AddWithValue("$st", status);
            // With the default mitgliedId of 0 the column is written as NULL, so a status change
            // without a member id also clears any earlier link. A positive id such as 12 stores
            // 12.
            cmd.Parameters.AddWithValue("$mid", mitgliedId > 0 ? mitgliedId : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // ── Probetraining für Interessenten ──────────────
        public static List<InteressentProbetraining> ProbetrainingLaden(int interessentId)
        {
            // The list is created before the try, so any failure, including a missing table or
            // column, still returns whatever was read so far, often an empty list.
            var liste = new List<InteressentProbetraining>();
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                InteressentenTabellenAnlegen(con); // stellt sicher dass Spalten existieren
                var cmd = con.CreateCommand();
                // Columns are read by position below, so the order in this SELECT must stay in
                // step with indexes 0 to 17. ORDER BY Nummer returns a prospect's trials in their
                // numbered sequence.
                cmd.CommandText = @"SELECT Id, InteressentId, Nummer, Datum, Zeit,
                    KursId, KursName, Status, Notiz,
                    Anwesend, BewTeilnahme, BewAufgeschlossenheit, BewFitness, BewTechnik,
                    Tendenz, NaechsterTerminGeplant, TrainerNotiz, BewertetAm
                    FROM InteressentenProbetraining
                    WHERE InteressentId=$id ORDER BY Nummer";
                cmd.Parameters.AddWithValue("$id", interessentId);
                using var r = cmd.ExecuteReader();
                // NULL text becomes an empty string, a NULL Status becomes geplant and NULL
                // ratings become 0. A NULL Anwesend stays null so that "not yet recorded" differs
                // from absent, and any nonzero stored value reads as present.
                while (r.Read())
                    liste.Add(new InteressentProbetraining
                    {
                        Id = r.GetInt32(0),
                        InteressentId = r.GetInt32(1),
                        Nummer = r.GetInt32(2),
                        Datum = r.IsDBNull(3) ? "" : r.GetString(3),
                        Zeit = r.IsDBNull(4) ? "" : r.GetString(4),
                        KursId = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                        KursName = r.IsDBNull(6) ? "" : r.GetString(6),
                        Status = r.IsDBNull(7) ? "geplant" : r.GetString(7),
                        Notiz = r.IsDBNull(8) ? "" : r.GetString(8),
                        Anwesend = r.IsDBNull(9) ? null : r.GetInt32(9) != 0,
                        BewTeilnahme = r.IsDBNull(10) ? 0 : r.GetInt32(10),
                        BewAufgeschlossenheit = r.IsDBNull(11) ? 0 : r.GetInt32(11),
                        BewFitness = r.IsDBNull(12) ? 0 : r.GetInt32(12),
                        BewTechnik = r.IsDBNull(13) ? 0 : r.GetInt32(13),
                        Tendenz = r.IsDBNull(14) ? "" : r.GetString(14),
                        NaechsterTerminGeplant = r.IsDBNull(15) ? "" : r.GetString(15),
                        TrainerNotiz = r.IsDBNull(16) ? "" : r.GetString(16),
                        BewertetAm = r.IsDBNull(17) ? "" : r.GetString(17)
                    });
            }
            catch { }
            return liste;
        }

        /// <summary>Trainer-Bewertung speichern</summary>
        public static void ProbetrainingBewertungSpeichern(InteressentProbetraining p)
        {
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            con.Open();
            InteressentenTabellenAnlegen(con);
            var cmd = con.CreateCommand();
            // Writes only the rating columns of an existing trial row, leaving date, time, course
            // and status untouched. BewertetAm is stamped with local time, which drops the row
            // from ProbetrainingUnbewertet. An unknown Id updates nothing.
            cmd.CommandText = @"UPDATE InteressentenProbetraining SET
                Anwesend=$anw, BewTeilnahme=$t, BewAufgeschlossenheit=$a, BewFitness=$f, BewTechnik=$te,
                Tendenz=$td, NaechsterTerminGeplant=$nt, TrainerNotiz=$no,
                BewertetAm=datetime('now','localtime')
                WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", p.Id);
            // Attendance is stored as 1, 0 or NULL, matching how ProbetrainingLaden reads it back:
            // true writes 1, false writes 0 and no value writes NULL.
            cmd.Parameters.AddWithValue("$anw", p.Anwesend.HasValue ? (p.Anwesend.Value ? 1 : 0) : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$t", p.BewTeilnahme);
            cmd.Parameters.AddWithValue("$a", p.BewAufgeschlossenheit);
            cmd.Parameters.AddWithValue("$f", p.BewFitness);
            cmd.Parameters.AddWithValue("$te", p.BewTechnik);
            cmd.Parameters.AddWithValue("$td", p.Tendenz);
            cmd.Parameters.AddWithValue("$nt", p.NaechsterTerminGeplant);
            cmd.Parameters.AddWithValue("$no", p.TrainerNotiz);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Feedback-Formular-Eintrag speichern (vom Interessent selbst ausgefüllt)</summary>
        public static void ProbetrainingFeedbackSpeichern(int interessentId, int sterne, string weitermachen, string kommentar)
        {
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            con.Open();
            InteressentenTabellenAnlegen(con);
            var cmd = con.CreateCommand();
            // Each call adds a new row, so repeated submissions by the same prospect pile up
            // rather than replace each other. The receipt time column is not set here.
            cmd.CommandText = @"INSERT INTO ProbetrainingFeedback (InteressentId, Sterne, Weitermachen, Kommentar)
                VALUES ($iid,$st,$w,$k)";
            cmd.Parameters.AddWithValue("$iid", interessentId);
            cmd.Parameters.AddWithValue("$st", sterne);
            // Null answers are stored as empty strings. The star count is passed through
            // unchanged, with no range check.
            cmd.Parameters.AddWithValue("$w", weitermachen ?? "");
            cmd.Parameters.AddWithValue("$k", kommentar ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>Alle Feedback-Einträge eines Interessenten laden (neueste zuerst)</summary>
        public static List<(int Sterne, string Weitermachen, string Kommentar, string Datum)> ProbetrainingFeedbackLaden(int interessentId)
        {
            // Returns tuples rather than a model type, and an error leaves the list empty or
            // partial.
            var liste = new List<(int, string, string, string)>();
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                var cmd = con.CreateCommand();
                // Rows come newest first by EingegangenAm, compared as stored text, so the order
                // is chronological only when that column holds sortable date text.
                cmd.CommandText = "SELECT Sterne, Weitermachen, Kommentar, EingegangenAm FROM ProbetrainingFeedback WHERE InteressentId=$id ORDER BY EingegangenAm DESC";
                cmd.Parameters.AddWithValue("$id", interessentId);
                using var r = cmd.ExecuteReader();
                // Sterne is read without a NULL check, so a row with NULL Sterne throws, and the
                // catch returns the rows read before it.
                while (r.Read())
                    liste.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3)));
            }
            catch { }
            return liste;
        }

        /// <summary>
        /// Stores the scheduling part of a trial, using INSERT for Id 0 and UPDATE otherwise.
        /// Rating fields are never written here, so rescheduling keeps an existing rating. No id is
        /// handed back, so p.Id stays 0 after an insert.
        /// </summary>
        public static void ProbetrainingSpeichern(InteressentProbetraining p)
        {
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            if (p.Id == 0)
            {
                cmd.CommandText = @"INSERT INTO InteressentenProbetraining
                    (InteressentId,Nummer,Datum,Zeit,KursId,KursName,Status,Notiz)
                    VALUES ($iid,$nr,$dat,$zt,$kid,$kn,$st,$no)";
            }
            else
            {
                // The update changes date, time, course, status and note only; InteressentId and
                // Nummer stay as first inserted.
                cmd.CommandText = @"UPDATE InteressentenProbetraining SET
                    Datum=$dat, Zeit=$zt, KursId=$kid, KursName=$kn, Status=$st, Notiz=$no
                    WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", p.Id);
            }
            // $iid and $nr are bound on both paths but are used only by the INSERT text.
            cmd.Parameters.AddWithValue("$iid", p.InteressentId);
            cmd.Parameters.AddWithValue("$nr", p.Nummer);
            cmd.Parameters.AddWithValue("$dat", p.Datum);
            cmd.Parameters.AddWithValue("$zt", p.Zeit);
            // As with the preferred course, a KursId of 0 or below is stored as NULL, and reading
            // it back turns NULL into 0 again.
            cmd.Parameters.AddWithValue("$kid", p.KursId > 0 ? (object)p.KursId : DBNull.Value);
            cmd.Parameters.AddWithValue("$kn", p.KursName);
            cmd.Parameters.AddWithValue("$st", p.Status);
            cmd.Parameters.AddWithValue("$no", p.Notiz);
            cmd.ExecuteNonQuery();
        }

        public static void ProbetrainingLoeschen(int id)
        {
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM InteressentenProbetraining WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Alle geplanten/bestätigten Probetrainings von HEUTE mit Interessent-Infos</summary>
        public static List<InteressentProbetraining> ProbetrainingHeute()
        {
            var liste = new List<InteressentProbetraining>();
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                var cmd = con.CreateCommand();
                // date('now','localtime') yields YYYY-MM-DD, so a trial matches only if Datum is
                // stored in exactly that text form, and only with status geplant or bestaetigt.
                // The join drops trials without a prospect row. ORDER BY p.Zeit sorts text, so
                // 09:00 comes before 18:30 but 9:00 comes after it.
                cmd.CommandText = @"SELECT p.Id, p.InteressentId, p.Nummer, p.Datum, p.Zeit,
                    p.KursId, p.KursName, p.Status, p.Notiz,
                    i.Vorname, i.Nachname, i.Typ
                    FROM InteressentenProbetraining p
                    JOIN Interessenten i ON i.Id = p.InteressentId
                    WHERE p.Datum = date('now','localtime')
                    AND p.Status IN ('geplant','bestaetigt')
                    ORDER BY p.Zeit";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Only the schedule columns and the prospect's name and type are filled; the
                    // rating fields keep their defaults in this list.
                    var pt = new InteressentProbetraining
                    {
                        Id = r.GetInt32(0),
                        InteressentId = r.GetInt32(1),
                        Nummer = r.GetInt32(2),
                        Datum = r.IsDBNull(3) ? "" : r.GetString(3),
                        Zeit = r.IsDBNull(4) ? "" : r.GetString(4),
                        KursId = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                        KursName = r.IsDBNull(6) ? "" : r.GetString(6),
                        Status = r.IsDBNull(7) ? "geplant" : r.GetString(7),
                        Notiz = r.IsDBNull(8) ? "" : r.GetString(8),
                        InteressentVorname = r.IsDBNull(9) ? "" : r.GetString(9),
                        InteressentNachname = r.IsDBNull(10) ? "" : r.GetString(10),
                        InteressentTyp = r.IsDBNull(11) ? "" : r.GetString(11),
                    };
                    liste.Add(pt);
                }
            }
            catch { }
            return liste;
        }

        /// <summary>Alle vergangenen und heutigen Probetrainings ohne Bewertung (BewertetAm leer), außer abgesagten</summary>
        public static List<InteressentProbetraining> ProbetrainingUnbewertet()
        {
            var liste = new List<InteressentProbetraining>();
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                InteressentenTabellenAnlegen(con);
                var cmd = con.CreateCommand();
                // Datum <= today compares text, which orders correctly for YYYY-MM-DD values, so
                // past days and all of today qualify, including a trial that has not started yet.
                // Both NULL and empty BewertetAm count as unrated, and every status except
                // abgesagt passes. Rows come newest day first, then by ascending time.
                cmd.CommandText = @"SELECT p.Id, p.InteressentId, p.Nummer, p.Datum, p.Zeit,
                    p.KursId, p.KursName, p.Status, p.Notiz,
                    i.Vorname, i.Nachname, i.Typ, i.Email
                    FROM InteressentenProbetraining p
                    JOIN Interessenten i ON i.Id = p.InteressentId
                    WHERE p.Datum <= date('now','localtime')
                    AND (p.BewertetAm IS NULL OR p.BewertetAm = '')
                    AND p.Status <> 'abgesagt'
                    ORDER BY p.Datum DESC, p.Zeit";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    liste.Add(new InteressentProbetraining
                    {
                        Id = r.GetInt32(0),
                        InteressentId = r.GetInt32(1),
                        Nummer = r.GetInt32(2),
                        Datum = r.IsDBNull(3) ? "" : r.GetString(3),
                        Zeit = r.IsDBNull(4) ? "" : r.GetString(4),
                        KursId = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                        KursName = r.IsDBNull(6) ? "" : r.GetString(6),
                        Status = r.IsDBNull(7) ? "geplant" : r.GetString(7),
                        Notiz = r.IsDBNull(8) ? "" : r.GetString(8),
                        InteressentVorname = r.IsDBNull(9) ? "" : r.GetString(9),
                        InteressentNachname = r.IsDBNull(10) ? "" : r.GetString(10),
                        InteressentTyp = r.IsDBNull(11) ? "" : r.GetString(11),
                        InteressentEmail = r.IsDBNull(12) ? "" : r.GetString(12),
                    });
            }
            catch { }
            return liste;
        }

        /// <summary>Alle geplanten/bestätigten Probetrainings von MORGEN mit Interessent-Mail</summary>
        public static List<InteressentProbetraining> ProbetrainingMorgen()
        {
            var liste = new List<InteressentProbetraining>();
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                var cmd = con.CreateCommand();
                // The '+1 day' modifier moves the local date to tomorrow. i.Email <> '' also
                // filters out NULL addresses, because a comparison with NULL is not true, so every
                // returned trial has an address to mail.
                cmd.CommandText = @"SELECT p.Id, p.InteressentId, p.Nummer, p.Datum, p.Zeit,
                    p.KursId, p.KursName, p.Status, p.Notiz,
                    i.Vorname, i.Nachname, i.Typ, i.Email
                    FROM InteressentenProbetraining p
                    JOIN Interessenten i ON i.Id = p.InteressentId
                    WHERE p.Datum = date('now','localtime','+1 day')
                    AND p.Status IN ('geplant','bestaetigt')
                    AND i.Email <> ''
                    ORDER BY p.Zeit";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    liste.Add(new InteressentProbetraining
                    {
                        Id = r.GetInt32(0),
                        InteressentId = r.GetInt32(1),
                        Nummer = r.GetInt32(2),
                        Datum = r.IsDBNull(3) ? "" : r.GetString(3),
                        Zeit = r.IsDBNull(4) ? "" : r.GetString(4),
                        KursId = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                        KursName = r.IsDBNull(6) ? "" : r.GetString(6),
                        Status = r.IsDBNull(7) ? "geplant" : r.GetString(7),
                        Notiz = r.IsDBNull(8) ? "" : r.GetString(8),
                        InteressentVorname = r.IsDBNull(9) ? "" : r.GetString(9),
                        InteressentNachname = r.IsDBNull(10) ? "" : r.GetString(10),
                        InteressentTyp = r.IsDBNull(11) ? "" : r.GetString(11),
                        InteressentEmail = r.IsDBNull(12) ? "" : r.GetString(12),
                    });
            }
            catch { }
            return liste;
        }

        /// <summary>Prüft ob die Erinnerung für ein Probetraining schon versendet wurde</summary>
        public static bool ErinnerungBereitsVersendet(int probetrainingId)
        {
            // Returns false only when no row exists; when anything fails it returns true, so a
            // caller sees an error as "already sent" and does not send again.
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                // Tabelle anlegen falls nicht vorhanden
                var tbl = con.CreateCommand();
                // Each of the three reminder methods creates the table if needed, so whichever
                // runs first sets it up. ProbetrainingId as primary key allows one row per trial,
                // and GesendetAm defaults to the local time of the insert.
                tbl.CommandText = "CREATE TABLE IF NOT EXISTS ProbetrainingErinnerungen(ProbetrainingId INTEGER PRIMARY KEY, GesendetAm TEXT DEFAULT (datetime('now','localtime')))";
                tbl.ExecuteNonQuery();

                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM ProbetrainingErinnerungen WHERE ProbetrainingId=$id";
                cmd.Parameters.AddWithValue("$id", probetrainingId);
                // Because of the primary key, COUNT(*) is 0 or 1, and converting it handles the
                // 64-bit value that ExecuteScalar returns.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch { return true; }
        }
        /// <summary>
        /// Records that the reminder for a trial went out; calling it again for the same id changes
        /// nothing, and errors are swallowed.
        /// </summary>
        public static void ErinnerungAlsVersendetMarkieren(int probetrainingId)
        {
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                var tbl = con.CreateCommand();
                tbl.CommandText = "CREATE TABLE IF NOT EXISTS ProbetrainingErinnerungen(ProbetrainingId INTEGER PRIMARY KEY, GesendetAm TEXT DEFAULT (datetime('now','localtime')))";
                tbl.ExecuteNonQuery();

                var cmd = con.CreateCommand();
                // OR IGNORE turns a duplicate key into a no-op, so the first GesendetAm is kept.
                // For example, marking trial 5 twice keeps the time of the first call.
                cmd.CommandText = @"INSERT OR IGNORE INTO ProbetrainingErinnerungen(ProbetrainingId) VALUES ($id)";
                cmd.Parameters.AddWithValue("$id", probetrainingId);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Returns the send time as display text, or null when no reminder is recorded or the
        /// lookup fails.
        /// </summary>
        public static string ErinnerungGesendetAm(int probetrainingId)
        {
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                var tbl = con.CreateCommand();
                tbl.CommandText = "CREATE TABLE IF NOT EXISTS ProbetrainingErinnerungen(ProbetrainingId INTEGER PRIMARY KEY, GesendetAm TEXT DEFAULT (datetime('now','localtime')))";
                tbl.ExecuteNonQuery();
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT GesendetAm FROM ProbetrainingErinnerungen WHERE ProbetrainingId=$id";
                cmd.Parameters.AddWithValue("$id", probetrainingId);
                var res = cmd.ExecuteScalar();
                if (res == null || res is DBNull) return null;
                // The stored text is parsed with the current culture, so a value like YYYY-MM-DD
                // HH:MM:SS comes back as DD.MM.YYYY HH:MM with seconds dropped. Text that does not
                // parse is returned as stored.
                if (DateTime.TryParse(Convert.ToString(res), out var dt))
                    return dt.ToString("dd.MM.yyyy HH:mm");
                return Convert.ToString(res);
            }
            catch { return null; }
        }

        // ── Rückkanal per E-Mail ─────────────────────────────────────────
        /// <summary>IMAP-Einstellungen laden</summary>
        public static ImapEinstellungen ImapEinstellungenLaden()
        {
            // Starts from a fresh settings object, so if the profile row is missing or the query
            // fails, the caller gets that object's initial values.
            var r = new ImapEinstellungen();
            try
            {
                using var con = new SqliteConnection($"Data Source={DbPfad}");
                con.Open();
                var cmd = con.CreateCommand();
                // Reads the single school profile row with Id 1.
                cmd.CommandText = "SELECT ImapAktiv, ImapHost, ImapPort, ImapUser, ImapPasswort FROM Schulprofil WHERE Id=1";
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // Aktiv is set only when ImapAktiv is exactly 1, so NULL, 0 or any other
                    // number leaves it off.
                    r.Aktiv = !reader.IsDBNull(0) && reader.GetInt32(0) == 1;
                    // A NULL host or port falls back to a fixed host and port 993, and a NULL user
                    // or password falls back to an empty string.
                    r.Host = reader.IsDBNull(1) ? "imap.ionos.de" : reader.GetString(1);
                    r.Port = reader.IsDBNull(2) ? 993 : reader.GetInt32(2);
                    r.User = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    r.Passwort = reader.IsDBNull(4) ? "" : reader.GetString(4);
                }
            }
            catch { }
            return r;
        }
    }
}
