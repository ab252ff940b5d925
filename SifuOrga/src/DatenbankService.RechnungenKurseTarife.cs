/*
 * Stores and loads the school's data in an SQLite file whose path is DbPfad: articles, the school
 * profile, invoices and quotes with their line items, courses, tariffs and attendance. Every
 * method opens its own connection for a single call and disposes it at the end, so no connection
 * or reader is shared between calls. Saving follows one pattern throughout: an Id of 0 means a new
 * row and is inserted, and any other Id updates the row with that Id. An invoice's header and its
 * line items are written in one transaction. NaechsteRechnungsNr only works out the next free
 * number; RechnungSpeichern is the call that stores it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public static partial class DatenbankService
    {
        // ── Artikel CRUD ──────────────────────────────────────────

        public static void ArtikelSpeichern(Artikel a)
        {
            // The connection opened here lives until the method returns, because the using
            // declaration disposes it at the end of the scope.
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // Id 0 marks an article that is not yet stored. The Id of a new row is not read back
            // here, so the caller's object keeps Id 0 after the insert.
            if (a.Id == 0)
                cmd.CommandText = "INSERT INTO Artikel (Bezeichnung, Beschreibung, Preis, MwstProzent, Kategorie, Aktiv) VALUES ($b,$desc,$p,$mwst,$kat,$aktiv)";
            else
            {
                cmd.CommandText = "UPDATE Artikel SET Bezeichnung=$b, Beschreibung=$desc, Preis=$p, MwstProzent=$mwst, Kategorie=$kat, Aktiv=$aktiv WHERE Id=$id";
                // $id is only added for the UPDATE, because the INSERT text has no such
                // placeholder and lets the database assign the key.
                cmd.Parameters.AddWithValue("$id", a.Id);
            }
            cmd.Parameters.AddWithValue("$b", a.Bezeichnung);
            cmd.Parameters.AddWithValue("$desc", a.Beschreibung);
            cmd.Parameters.AddWithValue("$p", a.Preis);
            cmd.Parameters.AddWithValue("$mwst", a.MwstProzent);
            cmd.Parameters.AddWithValue("$kat", a.Kategorie);
            // The flag is stored as the integer 1 or 0, and the loaders read it back by comparing
            // with 1.
            cmd.Parameters.AddWithValue("$aktiv", a.Aktiv ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        public static void ArtikelLoeschen(int id)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // An Id that does not exist deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM Artikel WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // ── Schulprofil ───────────────────────────────────────────

        public static (string Schulname, string Inhaber, string Strasse, string PLZ, string Ort, string Telefon, string Email,
            string Website, string Logo, string Steuernr, string UstId, string Bank, string IBAN, string BIC) SchulprofilLaden()
        {
            // Any failure, such as a missing table or file, is caught below, and the caller then
            // gets the all-empty tuple instead of an exception.
            try
            {
                using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
                var cmd = c.CreateCommand();
                // Only the row with Id 1 is read, so the profile is treated as a single record.
                cmd.CommandText = "SELECT Schulname, Inhaber, Strasse, Plz, Ort, Telefon, Email, Website, Logo, Steuernummer, UstId, Bank, Iban, Bic FROM Schulprofil WHERE Id=1";
                using var r = cmd.ExecuteReader();
                // Each NULL column becomes an empty string, so callers never receive null in any
                // of the fourteen fields.
                if (r.Read())
                    return (
                        r.IsDBNull(0)?"":r.GetString(0), r.IsDBNull(1)?"":r.GetString(1), r.IsDBNull(2)?"":r.GetString(2),
                        r.IsDBNull(3)?"":r.GetString(3), r.IsDBNull(4)?"":r.GetString(4), r.IsDBNull(5)?"":r.GetString(5),
                        r.IsDBNull(6)?"":r.GetString(6), r.IsDBNull(7)?"":r.GetString(7), r.IsDBNull(8)?"":r.GetString(8),
                        r.IsDBNull(9)?"":r.GetString(9), r.IsDBNull(10)?"":r.GetString(10), r.IsDBNull(11)?"":r.GetString(11),
                        r.IsDBNull(12)?"":r.GetString(12), r.IsDBNull(13)?"":r.GetString(13));
            }
            catch { }
            // Reached when there is no row with Id 1 or when an exception was swallowed. Both
            // cases look the same to the caller.
            return ("","","","","","","","","","","","","","");
        }

        // ── Rechnungen CRUD ───────────────────────────────────────

        public static string NaechsteRechnungsNr(string typ = "Rechnung")
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            // The prefix comes from the local clock, so the count starts again at 1 in every new
            // month.
            var jetzt = DateTime.Now;
            // Quotes get an extra A between year and month, giving "yyyyAMM" instead of "yyyyMM",
            // so quote and invoice numbers in the same month count separately.
            string praefix = typ == "Angebot" ? $"{jetzt:yyyy}A{jetzt:MM}" : $"{jetzt:yyyy}{jetzt:MM}";
            // Höchste vorhandene Nr für diesen Monat holen
            var cmd = c.CreateCommand();
            // The highest number is found by descending text order. This matches numeric order
            // because every suffix is written with the same four digits.
            cmd.CommandText = "SELECT RechnungsNr FROM Rechnungen WHERE RechnungsNr LIKE $p ORDER BY RechnungsNr DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$p", praefix + "%");
            var letzte = cmd.ExecuteScalar() as string;
            int naechste = 1;
            // The part after the prefix is parsed as the counter. If the prefix is followed by
            // 0007, n is 7 and the result is the prefix followed by 0008. With no matching row, or
            // a suffix that is not a number, the count starts at 1.
            if (letzte != null && letzte.Length > praefix.Length && int.TryParse(letzte.Substring(praefix.Length), out int n))
                naechste = n + 1;
            // "D4" pads the counter with zeros to four digits, so 1 becomes 0001.
            return praefix + naechste.ToString("D4");
        }

        /// <summary>
        /// Empty strings for suche, vonDatum and bisDatum, and "Alle" for status, each switch that
        /// filter off. Only typ is always applied.
        /// </summary>
        public static List<RechnungListItem> RechnungenLaden(string typ = "Rechnung", string suche = "", string vonDatum = "", string bisDatum = "", string status = "Alle")
        {
            var list = new List<RechnungListItem>();
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            string sql = "SELECT Id, RechnungsNr, Typ, Datum, FaelligAm, EmpfaengerName, MitgliedName, Anmerkungen, Zahlungsstatus, Brutto FROM Rechnungen WHERE Typ=$typ";
            // One $s placeholder serves all four LIKE comparisons, so a single parameter value
            // covers them.
            if (!string.IsNullOrEmpty(suche))
                sql += " AND (EmpfaengerName LIKE $s OR MitgliedName LIKE $s OR RechnungsNr LIKE $s OR Anmerkungen LIKE $s)";
            // The date bounds are compared as text, so the stored date format decides whether this
            // matches calendar order. Both bounds are inclusive.
            if (!string.IsNullOrEmpty(vonDatum))
                sql += " AND Datum >= $von";
            if (!string.IsNullOrEmpty(bisDatum))
                sql += " AND Datum <= $bis";
            if (status != "Alle")
                sql += " AND Zahlungsstatus = $status";
            // Newest date first, and within the same date the higher number first.
            sql += " ORDER BY Datum DESC, RechnungsNr DESC";
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$typ", typ);
            // Parameters are added under exactly the same conditions as the clauses above, so
            // every placeholder in the built SQL has a value and no unused parameter is bound.
            if (!string.IsNullOrEmpty(suche))
                cmd.Parameters.AddWithValue("$s", $"%{suche}%");
            if (!string.IsNullOrEmpty(vonDatum))
                cmd.Parameters.AddWithValue("$von", vonDatum);
            if (!string.IsNullOrEmpty(bisDatum))
                cmd.Parameters.AddWithValue("$bis", bisDatum);
            if (status != "Alle")
                cmd.Parameters.AddWithValue("$status", status);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // NULL text columns become empty strings, a NULL status becomes "Entwurf" and a
                // NULL gross amount becomes 0.
                list.Add(new RechnungListItem
                {
                    Id = r.GetInt32(0), RechnungsNr = r.IsDBNull(1) ? "" : r.GetString(1),
                    Typ = r.IsDBNull(2) ? "" : r.GetString(2), Datum = r.IsDBNull(3) ? "" : r.GetString(3),
                    FaelligAm = r.IsDBNull(4) ? "" : r.GetString(4), EmpfaengerName = r.IsDBNull(5) ? "" : r.GetString(5),
                    MitgliedName = r.IsDBNull(6) ? "" : r.GetString(6), Anmerkungen = r.IsDBNull(7) ? "" : r.GetString(7),
                    Zahlungsstatus = r.IsDBNull(8) ? "Entwurf" : r.GetString(8), Brutto = r.IsDBNull(9) ? 0 : r.GetDouble(9)
                });
            }
            return list;
        }

        public static Rechnung? RechnungLaden(int id)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT Id, RechnungsNr, Typ, MitgliedId, EmpfaengerName, EmpfaengerAdresse, EmpfaengerEmail, MitgliedName, Datum, FaelligAm, Zahlungsstatus, Anmerkungen, Netto, MwstBetrag, Brutto FROM Rechnungen WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            // An unknown Id gives null, not an empty invoice.
            if (!r.Read()) return null;
            // The defaults for NULL columns are Typ "Rechnung", status "Entwurf", amounts 0, and a
            // null MitgliedId when the invoice has no member.
            var re = new Rechnung { Id = r.GetInt32(0), RechnungsNr = r.IsDBNull(1)?"":r.GetString(1), Typ = r.IsDBNull(2)?"Rechnung":r.GetString(2),
                MitgliedId = r.IsDBNull(3)?null:r.GetInt32(3), EmpfaengerName = r.IsDBNull(4)?"":r.GetString(4), EmpfaengerAdresse = r.IsDBNull(5)?"":r.GetString(5),
                EmpfaengerEmail = r.IsDBNull(6)?"":r.GetString(6), MitgliedName = r.IsDBNull(7)?"":r.GetString(7), Datum = r.IsDBNull(8)?"":r.GetString(8),
                FaelligAm = r.IsDBNull(9)?"":r.GetString(9), Zahlungsstatus = r.IsDBNull(10)?"Entwurf":r.GetString(10), Anmerkungen = r.IsDBNull(11)?"":r.GetString(11),
                Netto = r.IsDBNull(12)?0:r.GetDouble(12), MwstBetrag = r.IsDBNull(13)?0:r.GetDouble(13), Brutto = r.IsDBNull(14)?0:r.GetDouble(14) };
            // The header reader is closed before the second command runs on the same connection.
            r.Close();
            // Positionen laden
            var cmd2 = c.CreateCommand();
            // Line items come back in their stored Pos order, which RechnungSpeichern numbers from
            // 1 upward.
            cmd2.CommandText = "SELECT Id, RechnungId, Pos, Bezeichnung, Menge, Einzelpreis, MwstProzent FROM RechnungsPositionen WHERE RechnungId=$rid ORDER BY Pos";
            cmd2.Parameters.AddWithValue("$rid", id);
            using var r2 = cmd2.ExecuteReader();
            while (r2.Read())
            {
                // NULL quantity becomes 1 and a NULL VAT rate becomes 19, so an item with missing
                // values still counts as one piece at that rate.
                re.Positionen.Add(new RechnungsPosition
                {
                    Id = r2.GetInt32(0), RechnungId = r2.GetInt32(1), Pos = r2.GetInt32(2),
                    Bezeichnung = r2.IsDBNull(3)?"":r2.GetString(3), Menge = r2.IsDBNull(4)?1:r2.GetDouble(4),
                    Einzelpreis = r2.IsDBNull(5)?0:r2.GetDouble(5), MwstProzent = r2.IsDBNull(6)?19:r2.GetDouble(6)
                });
            }
            return re;
        }

        public static void RechnungSpeichern(Rechnung re)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            // The header and all line items are committed together. If any statement throws before
            // Commit, disposing the transaction undoes the changes, so a header is never left with
            // only some of its items.
            using var tx = c.BeginTransaction();
            var cmd = c.CreateCommand();
            // Microsoft.Data.Sqlite requires each command on a connection with an active
            // transaction to have that transaction assigned. This is why every later command sets
            // it as well.
            cmd.Transaction = tx;
            if (re.Id == 0)
                cmd.CommandText = "INSERT INTO Rechnungen (RechnungsNr, Typ, MitgliedId, EmpfaengerName, EmpfaengerAdresse, EmpfaengerEmail, MitgliedName, Datum, FaelligAm, Zahlungsstatus, Anmerkungen, Netto, MwstBetrag, Brutto) VALUES ($nr,$typ,$mid,$en,$ea,$ee,$mn,$d,$f,$zs,$ann,$net,$mwst,$brutto)";
            else
            {
                cmd.CommandText = "UPDATE Rechnungen SET RechnungsNr=$nr, Typ=$typ, MitgliedId=$mid, EmpfaengerName=$en, EmpfaengerAdresse=$ea, EmpfaengerEmail=$ee, MitgliedName=$mn, Datum=$d, FaelligAm=$f, Zahlungsstatus=$zs, Anmerkungen=$ann, Netto=$net, MwstBetrag=$mwst, Brutto=$brutto WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", re.Id);
            }
            cmd.Parameters.AddWithValue("$nr", re.RechnungsNr);
            cmd.Parameters.AddWithValue("$typ", re.Typ);
            // A missing member is written as database NULL rather than as 0.
            cmd.Parameters.AddWithValue("$mid", re.MitgliedId.HasValue ? (object)re.MitgliedId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$en", re.EmpfaengerName);
            cmd.Parameters.AddWithValue("$ea", re.EmpfaengerAdresse);
            cmd.Parameters.AddWithValue("$ee", re.EmpfaengerEmail);
            cmd.Parameters.AddWithValue("$mn", re.MitgliedName);
            cmd.Parameters.AddWithValue("$d", re.Datum);
            cmd.Parameters.AddWithValue("$f", re.FaelligAm);
            cmd.Parameters.AddWithValue("$zs", re.Zahlungsstatus);
            cmd.Parameters.AddWithValue("$ann", re.Anmerkungen);
            // Netto, MwstBetrag and Brutto are stored exactly as the object holds them; nothing
            // here recomputes them from the line items.
            cmd.Parameters.AddWithValue("$net", re.Netto);
            cmd.Parameters.AddWithValue("$mwst", re.MwstBetrag);
            cmd.Parameters.AddWithValue("$brutto", re.Brutto);
            cmd.ExecuteNonQuery();

            if (re.Id == 0)
            {
                var lastId = c.CreateCommand();
                lastId.Transaction = tx;
                lastId.CommandText = "SELECT last_insert_rowid()";
                // last_insert_rowid reads the key of the header just inserted on this connection.
                // It is written back into re.Id so that the line items below, and the caller, use
                // the new key.
                re.Id = Convert.ToInt32(lastId.ExecuteScalar());
            }
            else
            {
                // For an existing invoice, all stored line items are removed and then written
                // again from re.Positionen. Items the user removed therefore disappear, and no
                // item is stored twice.
                var del = c.CreateCommand();
                del.Transaction = tx;
                del.CommandText = "DELETE FROM RechnungsPositionen WHERE RechnungId=$rid";
                del.Parameters.AddWithValue("$rid", re.Id);
                del.ExecuteNonQuery();
            }

            // Positions are numbered again from 1 in list order. Each item's own Pos and Id are
            // not written, so the database assigns new item Ids on every save.
            int pos = 1;
            foreach (var p in re.Positionen)
            {
                var pc = c.CreateCommand();
                pc.Transaction = tx;
                pc.CommandText = "INSERT INTO RechnungsPositionen (RechnungId, Pos, Bezeichnung, Menge, Einzelpreis, MwstProzent) VALUES ($rid,$pos,$bez,$mg,$ep,$mwst)";
                pc.Parameters.AddWithValue("$rid", re.Id);
                pc.Parameters.AddWithValue("$pos", pos++);
                pc.Parameters.AddWithValue("$bez", p.Bezeichnung);
                pc.Parameters.AddWithValue("$mg", p.Menge);
                pc.Parameters.AddWithValue("$ep", p.Einzelpreis);
                pc.Parameters.AddWithValue("$mwst", p.MwstProzent);
                pc.ExecuteNonQuery();
            }
            // Nothing is visible to other connections until this commit succeeds.
            tx.Commit();
        }

        public static void RechnungLoeschen(int id)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // Only the Rechnungen row is addressed; an unknown Id changes nothing.
            cmd.CommandText = "DELETE FROM Rechnungen WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        public static void RechnungStatusSetzen(int id, string status)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // Only the status column changes. The string is stored as given, and RechnungenLaden
            // filters by exactly that value.
            cmd.CommandText = "UPDATE Rechnungen SET Zahlungsstatus=$s WHERE Id=$id";
            cmd.Parameters.AddWithValue("$s", status);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // ── Kurse CRUD ─────────────────────────────────────────────

        public static List<Kurs> KurseLaden()
        {
            var list = new List<Kurs>();
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // Courses are sorted by name. Aktiv is true only when the stored value is exactly 1.
            cmd.CommandText = "SELECT Id, Name, Tag, Zeit, Trainer, Beschreibung, Aktiv FROM Kurse ORDER BY Name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Kurs {
                    Id = r.GetInt32(0), Name = r.IsDBNull(1)?"":r.GetString(1),
                    Tag = r.IsDBNull(2)?"":r.GetString(2), Zeit = r.IsDBNull(3)?"":r.GetString(3),
                    Trainer = r.IsDBNull(4)?"":r.GetString(4), Beschreibung = r.IsDBNull(5)?"":r.GetString(5),
                    Aktiv = r.GetInt32(6) == 1
                });
            return list;
        }

        public static void KursSpeichern(Kurs k)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // As with articles, Id 0 inserts and the new key is not copied back into k.
            if (k.Id == 0) {
                cmd.CommandText = "INSERT INTO Kurse (Name, Tag, Zeit, Trainer, Beschreibung, Aktiv) VALUES ($n,$t,$z,$tr,$b,$a)";
            } else {
                cmd.CommandText = "UPDATE Kurse SET Name=$n, Tag=$t, Zeit=$z, Trainer=$tr, Beschreibung=$b, Aktiv=$a WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", k.Id);
            }
            cmd.Parameters.AddWithValue("$n", k.Name);
            cmd.Parameters.AddWithValue("$t", k.Tag);
            cmd.Parameters.AddWithValue("$z", k.Zeit);
            cmd.Parameters.AddWithValue("$tr", k.Trainer);
            cmd.Parameters.AddWithValue("$b", k.Beschreibung);
            cmd.Parameters.AddWithValue("$a", k.Aktiv ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        public static void KursLoeschen(int id)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // An unknown Id deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM Kurse WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // ── Tarife CRUD ────────────────────────────────────────────

        public static List<Tarif> TarifeLaden()
        {
            var list = new List<Tarif>();
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // Tariffs are grouped by type and, within each type, listed from cheapest to most
            // expensive.
            cmd.CommandText = "SELECT Id, Bezeichnung, Typ, Laufzeit, Preis, Aktiv FROM Tarife ORDER BY Typ, Preis";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Tarif {
                    Id = r.GetInt32(0), Bezeichnung = r.IsDBNull(1)?"":r.GetString(1),
                    Typ = r.IsDBNull(2)?"":r.GetString(2), Laufzeit = r.IsDBNull(3)?"":r.GetString(3),
                    Preis = r.IsDBNull(4)?0:r.GetDouble(4), Aktiv = r.GetInt32(5) == 1
                });
            return list;
        }

        public static void TarifSpeichern(Tarif t)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // Id 0 inserts a new tariff; any other Id overwrites every column of the row with that
            // Id.
            if (t.Id == 0) {
                cmd.CommandText = "INSERT INTO Tarife (Bezeichnung, Typ, Laufzeit, Preis, Aktiv) VALUES ($b,$ty,$l,$p,$a)";
            } else {
                cmd.CommandText = "UPDATE Tarife SET Bezeichnung=$b, Typ=$ty, Laufzeit=$l, Preis=$p, Aktiv=$a WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", t.Id);
            }
            cmd.Parameters.AddWithValue("$b", t.Bezeichnung);
            cmd.Parameters.AddWithValue("$ty", t.Typ);
            cmd.Parameters.AddWithValue("$l", t.Laufzeit);
            cmd.Parameters.AddWithValue("$p", t.Preis);
            cmd.Parameters.AddWithValue("$a", t.Aktiv ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        public static void TarifLoeschen(int id)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // An unknown Id deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM Tarife WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        // ── Anwesenheit ────────────────────────────────────────────
        public static void AnwesenheitEintragen(int mitgliedId, int kursId, string datum, string uhrzeit)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}"); c.Open();
            var cmd = c.CreateCommand();
            // OR IGNORE skips a row that would break a constraint of the table, without an error.
            // A check-in that cannot be stored therefore leaves the call silent instead of
            // throwing.
            cmd.CommandText = "INSERT OR IGNORE INTO Anwesenheit (MitgliedId, KursId, Datum, Uhrzeit) VALUES ($mid, $kid, $d, $u)";
            cmd.Parameters.AddWithValue("$mid", mitgliedId);
            cmd.Parameters.AddWithValue("$kid", kursId);
            // Date and time are stored as the strings the caller passes in. Nothing is taken from
            // the clock here.
            cmd.Parameters.AddWithValue("$d", datum);
            cmd.Parameters.AddWithValue("$u", uhrzeit);
            cmd.ExecuteNonQuery();
        }
    }
}
