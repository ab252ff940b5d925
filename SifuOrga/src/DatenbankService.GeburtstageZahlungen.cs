/*
 * Every method here opens its own SQLite connection to the file named by DbPfad, runs one or a few
 * statements and disposes it, so DbPfad must be set before the first call. Birthday templates, the
 * auto-greeting flag and the greeting log are read and written after GeburtstagTabellenAnlegen has
 * run. Payment methods call ZahlungsTabellenAnlegen first, so the special-payment, category and
 * sender-combination tables exist before they are touched. Templates and sender combinations are
 * saved by deleting the old set and inserting the new one, and the load methods return rows in the
 * saved order. Small data classes carry rows to the WPF views and add display-only properties.
 */
using Microsoft.Data.Sqlite;
using s2industries.ZUGFeRD;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SifuOrga
{
    public static partial class DatenbankService
    {
        // ========== GEBURTSTAG ==========
        public static List<string> GeburtstagVorlagenLaden()
        {
            // Called at the start of each birthday method, before any statement runs.
            GeburtstagTabellenAnlegen();
            var l = new List<string>();
            using var c = new SqliteConnection($"Data Source={DbPfad}");
            c.Open();
            var cmd = c.CreateCommand();
            // Sorting by Position returns the templates in the order GeburtstagVorlagenSpeichern
            // wrote them, because that method numbers them from the list index. An empty table
            // gives an empty list.
            cmd.CommandText = "SELECT Text FROM GeburtstagVorlagen ORDER BY Position";
            using var r = cmd.ExecuteReader();
            while (r.Read()) l.Add(r.GetString(0));
            return l;
        }

        /// <summary>
        /// Replaces the whole template set rather than merging: templates dropped from the list
        /// disappear, and the stored order is exactly the list order. An empty list leaves the
        /// table empty.
        /// </summary>
        public static void GeburtstagVorlagenSpeichern(List<string> vorlagen)
        {
            GeburtstagTabellenAnlegen();
            using var c = new SqliteConnection($"Data Source={DbPfad}");
            c.Open();

            // Alte löschen und neu einfügen
            var del = c.CreateCommand();
            // The delete has to come first. Otherwise the rows from the previous save would stay
            // next to the new ones, positions would repeat and loading would return both sets.
            del.CommandText = "DELETE FROM GeburtstagVorlagen";
            del.ExecuteNonQuery();

            for (int i = 0; i < vorlagen.Count; i++)
            {
                var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO GeburtstagVorlagen (Position, Text) VALUES ($pos, $txt)";
                // Positions are 1-based: a list of three templates gives rows with Position 1, 2
                // and 3.
                cmd.Parameters.AddWithValue("$pos", i + 1);
                cmd.Parameters.AddWithValue("$txt", vorlagen[i]);
                cmd.ExecuteNonQuery();
            }
        }

        public static bool GeburtstagAutoGrussLaden()
        {
            GeburtstagTabellenAnlegen();
            using var c = new SqliteConnection($"Data Source={DbPfad}");
            c.Open();
            var cmd = c.CreateCommand();
            // The flag is one key in the shared Einstellungen key-value table.
            cmd.CommandText = "SELECT Wert FROM Einstellungen WHERE Schluessel='GeburtstagAutoGruss'";
            // ExecuteScalar returns null when no row has this key, so a setting that was never
            // saved ends up as null here.
            var result = cmd.ExecuteScalar()?.ToString();
            // Only the exact text "1" counts as active. "0", any other value or a missing row all
            // give false.
            return result == "1";
        }

        public static void GeburtstagAutoGrussSpeichern(bool aktiv)
        {
            GeburtstagTabellenAnlegen();
            using var c = new SqliteConnection($"Data Source={DbPfad}");
            c.Open();
            var cmd = c.CreateCommand();
            // This is an upsert on Schluessel: the first save inserts the row and later saves
            // overwrite Wert, so the key never gets a second row. In SQLite, ON
            // CONFLICT(Schluessel) only works when Schluessel carries a unique or primary-key
            // constraint.
            cmd.CommandText = @"INSERT INTO Einstellungen (Schluessel, Wert) VALUES ('GeburtstagAutoGruss', $v)
                                ON CONFLICT(Schluessel) DO UPDATE SET Wert=$v";
            // The flag is stored as the text "1" or "0", which matches the string comparison in
            // GeburtstagAutoGrussLaden.
            cmd.Parameters.AddWithValue("$v", aktiv ? "1" : "0");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks for a log row with exactly this member and date text. Datum is compared as a
        /// string, so the caller has to use the same date format as GeburtstagGrussLoggen; the same
        /// day written in two formats does not match.
        /// </summary>
        public static bool GeburtstagGrussVerschickt(int mitgliedId, string datum)
        {
            GeburtstagTabellenAnlegen();
            using var c = new SqliteConnection($"Data Source={DbPfad}");
            c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM GeburtstagLog WHERE MitgliedId=$id AND Datum=$d";
            cmd.Parameters.AddWithValue("$id", mitgliedId);
            cmd.Parameters.AddWithValue("$d", datum);
            // COUNT(*) always returns one row, and SQLite reports it as a 64-bit integer, which is
            // why it is cast to long. Any count above zero means the greeting is already logged.
            return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
        }

        /// <summary>
        /// Writes the row that GeburtstagGrussVerschickt later finds for this member and date.
        /// </summary>
        public static void GeburtstagGrussLoggen(int mitgliedId, string datum)
        {
            using var c = new SqliteConnection($"Data Source={DbPfad}");
            c.Open();
            var cmd = c.CreateCommand();
            // INSERT OR IGNORE skips a row that would break a uniqueness constraint on the log, so
            // logging the same member and date twice does not throw. Either way, the COUNT check
            // reports that pair as sent.
            cmd.CommandText = "INSERT OR IGNORE INTO GeburtstagLog (MitgliedId, Datum) VALUES ($id, $d)";
            cmd.Parameters.AddWithValue("$id", mitgliedId);
            cmd.Parameters.AddWithValue("$d", datum);
            cmd.ExecuteNonQuery();
        }

        // ===== IMAP-Mail-Abruf =====
        public class ImapEinstellungen
        {
            /// <summary>
            /// A new instance starts with a preset host, the usual implicit-TLS IMAP port 993,
            /// empty credentials and retrieval switched off.
            /// </summary>
            public string Host { get; set; } = "imap.ionos.de";
            public int Port { get; set; } = 993;
            public string User { get; set; } = "";
            public string Passwort { get; set; } = "";
            public bool Aktiv { get; set; } = false;
        }

        public class SmtpEinstellungen
        {
            public string Server { get; set; } = "";
            /// <summary>
            /// 587 is the usual SMTP submission port.
            /// </summary>
            public int Port { get; set; } = 587;
            public string User { get; set; } = "";
            public string Passwort { get; set; } = "";
            public string AbsenderName { get; set; } = "";
            public string AbsenderMail { get; set; } = "";
            /// <summary>
            /// Only Server and User are checked, so an empty password or sender address still
            /// counts as configured.
            /// </summary>
            public bool Konfiguriert => !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(User);
        }

        public class BeitragszahlungEintrag
        {
            /// <summary>
            /// An Id of 0 marks an entry with no stored row of its own. The two Visibility
            /// properties below switch on this value.
            /// </summary>
            public int Id { get; set; }
            public string Monat { get; set; } = "";
            public double Betrag { get; set; }
            public bool Bezahlt { get; set; }
            public string Notiz { get; set; } = "";
            public string BetragText { get; set; } = "";

            /// <summary>
            /// Monat is parsed strictly as yyyy-MM with the invariant culture and shown with the
            /// German month name followed by the year. Text in any other shape is shown unchanged.
            /// </summary>
            public string MonatAnzeige =>
                DateTime.TryParseExact(Monat, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt) ? dt.ToString("MMMM yyyy", new System.Globalization.CultureInfo("de-DE")) : Monat;

            public string StatusAnzeige => Bezahlt ? "✓ Bezahlt" : "⚠ Offen";
            /// <summary>
            /// Color strings for the UI, picked by the same Bezahlt test as StatusAnzeige so the
            /// text and the color always agree.
            /// </summary>
            public string StatusFarbe => Bezahlt ? "#2E7D32" : "#C62828";

            /// <summary>
            /// IstVirtuell is visible only for Id 0 and LoeschenSichtbar only for positive Ids. For
            /// non-negative Ids exactly one of the two is shown; a negative Id hides both.
            /// </summary>
            public System.Windows.Visibility IstVirtuell =>
                Id == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            public System.Windows.Visibility LoeschenSichtbar =>
                Id > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Path of the SQLite file. Every connection string is built from it when the method is
        /// called, so it must be set before any database call, and changing it switches all later
        /// calls to the new file.
        /// </summary>
        public static string DbPfad = "";

        // ========== SCHULPROFIL ==========

        public static void SchulprofilSpeichern(string schulname, string inhaber,
            string strasse, string plz, string ort,
            string telefon, string email, string website,
            string steuernummer, string ustId = "",
            string bank = "", string iban = "", string bic = "",
            string logo = "")
        {
            // Creates the Schulprofil table on demand, then writes the profile as the single row
            // with Id 1.
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            var tableCmd = conn.CreateCommand();
            tableCmd.CommandText = @"CREATE TABLE IF NOT EXISTS Schulprofil (
                Id INTEGER PRIMARY KEY,
                Schulname TEXT DEFAULT '',
                Inhaber TEXT DEFAULT '',
                Strasse TEXT DEFAULT '',
                Plz TEXT DEFAULT '',
                Ort TEXT DEFAULT '',
                Telefon TEXT DEFAULT '',
                Email TEXT DEFAULT '',
                Website TEXT DEFAULT '',
                Logo TEXT DEFAULT '',
                Steuernummer TEXT DEFAULT '',
                UstId TEXT DEFAULT '',
                Bank TEXT DEFAULT '',
                Iban TEXT DEFAULT '',
                Bic TEXT DEFAULT ''
            )";
            tableCmd.ExecuteNonQuery();
            var cmd = conn.CreateCommand();
            // The fixed Id 1 together with ON CONFLICT(Id) turns every save after the first into
            // an update of the same row. All columns are assigned, so an optional parameter left
            // at its empty default clears the stored value instead of keeping it.
            cmd.CommandText = @"INSERT INTO Schulprofil
                (Id, Schulname, Inhaber, Strasse, Plz, Ort, Telefon, Email,
                 Website, Logo, Steuernummer, UstId, Bank, Iban, Bic)
                VALUES (1, $sn, $inh, $str, $plz, $ort, $tel, $em,
                        $web, $logo, $st, $ust, $bank, $iban, $bic)
                ON CONFLICT(Id) DO UPDATE SET
                Schulname=$sn, Inhaber=$inh, Strasse=$str, Plz=$plz, Ort=$ort,
                Telefon=$tel, Email=$em, Website=$web, Logo=$logo,
                Steuernummer=$st, UstId=$ust, Bank=$bank, Iban=$iban, Bic=$bic";
            cmd.Parameters.AddWithValue("$sn", schulname);
            cmd.Parameters.AddWithValue("$inh", inhaber);
            cmd.Parameters.AddWithValue("$str", strasse);
            cmd.Parameters.AddWithValue("$plz", plz);
            cmd.Parameters.AddWithValue("$ort", ort);
            cmd.Parameters.AddWithValue("$tel", telefon);
            cmd.Parameters.AddWithValue("$em", email);
            cmd.Parameters.AddWithValue("$web", website);
            cmd.Parameters.AddWithValue("$logo", logo);
            cmd.Parameters.AddWithValue("$st", steuernummer);
            cmd.Parameters.AddWithValue("$ust", ustId);
            cmd.Parameters.AddWithValue("$bank", bank);
            cmd.Parameters.AddWithValue("$iban", iban);
            cmd.Parameters.AddWithValue("$bic", bic);
            cmd.ExecuteNonQuery();
        }

        // ================================================================
        // ZAHLUNGS-ALGORITHMUS
        // ================================================================

        // Tabellen anlegen
        public static void ZahlungsTabellenAnlegen()
        {
            // Every table is created with IF NOT EXISTS, so this method can run at the start of
            // each payment method without touching existing data.
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();

            // Sonderzahlungen
            var cmd1 = conn.CreateCommand();
            // MitgliedId may be NULL for payments not tied to a member. ErstelltAm is filled by
            // SQLite with the local time when the row is inserted.
            cmd1.CommandText = @"CREATE TABLE IF NOT EXISTS Sonderzahlungen (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TransaktionId INTEGER NOT NULL,
                MitgliedId INTEGER,
                MitgliedName TEXT DEFAULT '',
                Kategorie TEXT NOT NULL,
                Betrag REAL NOT NULL,
                Notiz TEXT DEFAULT '',
                Datum TEXT DEFAULT '',
                ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
            )";
            cmd1.ExecuteNonQuery();

            // Kategorien
            var cmd2 = conn.CreateCommand();
            // Name is UNIQUE, and the INSERT OR IGNORE below relies on that to skip a category
            // that already exists.
            cmd2.CommandText = @"CREATE TABLE IF NOT EXISTS Zahlungskategorien (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL UNIQUE,
                Icon TEXT DEFAULT '',
                Aktiv INTEGER DEFAULT 1
            )";
            cmd2.ExecuteNonQuery();

            // Default-Kategorien einfügen
            var cmdCheck = conn.CreateCommand();
            cmdCheck.CommandText = "SELECT COUNT(*) FROM Zahlungskategorien";
            var cnt = Convert.ToInt32(cmdCheck.ExecuteScalar());
            // The defaults are only seeded into an empty table. Once any category exists, deleted
            // defaults do not come back.
            if (cnt == 0)
            {
                var defaults = new[] {
                    ("Grundgebühr", "🏫"),
                    ("Zusatzkurs", "➕"),
                    ("Shirts", "👕"),
                    ("Ausrüstung", "🥋"),
                    ("Zusatz", "📦"),
                };
                // Insertion order determines the Ids, and ZahlungskategorienLaden sorts by Id, so
                // the defaults are listed in this order.
                foreach (var (name, icon) in defaults)
                {
                    var cmd3 = conn.CreateCommand();
                    cmd3.CommandText = "INSERT OR IGNORE INTO Zahlungskategorien (Name, Icon) VALUES ($n, $i)";
                    cmd3.Parameters.AddWithValue("$n", name);
                    cmd3.Parameters.AddWithValue("$i", icon);
                    cmd3.ExecuteNonQuery();
                }
            }

            // Absender-Kombinationen (Speicher des Algorithmus)
            var cmd4 = conn.CreateCommand();
            // Holds one row per part of a remembered split. Suchbegriff is the normalized sender,
            // Reihenfolge is the position within the split, and Anteil is the part's amount, all
            // written by KombinationSpeichern.
            cmd4.CommandText = @"CREATE TABLE IF NOT EXISTS AbsenderKombinationen (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Suchbegriff TEXT NOT NULL,
                Reihenfolge INTEGER NOT NULL,
                Typ TEXT DEFAULT 'Beitrag',
                MitgliedId INTEGER,
                MitgliedName TEXT DEFAULT '',
                Kategorie TEXT DEFAULT '',
                Anteil REAL DEFAULT 0,
                ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
            )";
            cmd4.ExecuteNonQuery();
        }

        // Kategorien laden
        public static List<Zahlungskategorie> ZahlungskategorienLaden()
        {
            ZahlungsTabellenAnlegen();
            var list = new List<Zahlungskategorie>();
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Only categories with Aktiv=1 are returned. With AUTOINCREMENT Ids, sorting by Id
            // gives creation order.
            cmd.CommandText = "SELECT Id, Name, Icon, Aktiv FROM Zahlungskategorien WHERE Aktiv=1 ORDER BY Id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Zahlungskategorie
                {
                    Id = r.GetInt32(0),
                    Name = r.GetString(1),
                    Icon = r.IsDBNull(2) ? "" : r.GetString(2),
                    Aktiv = r.GetInt32(3) == 1
                });
            return list;
        }

        // Sonderzahlung speichern
        public static void SonderzahlungSpeichern(Sonderzahlung s)
        {
            ZahlungsTabellenAnlegen();
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Every call inserts a new row. Nothing checks for duplicates, so saving the same
            // payment twice stores it twice.
            cmd.CommandText = @"INSERT INTO Sonderzahlungen 
                (TransaktionId, MitgliedId, MitgliedName, Kategorie, Betrag, Notiz, Datum)
                VALUES ($txid, $mid, $mn, $kat, $b, $no, $d)";
            cmd.Parameters.AddWithValue("$txid", s.TransaktionId);
            // A null MitgliedId is passed as DBNull so that the column holds SQL NULL, which
            // SonderzahlungenLaden maps back to null.
            cmd.Parameters.AddWithValue("$mid", s.MitgliedId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$mn", s.MitgliedName);
            cmd.Parameters.AddWithValue("$kat", s.Kategorie);
            cmd.Parameters.AddWithValue("$b", s.Betrag);
            cmd.Parameters.AddWithValue("$no", s.Notiz);
            cmd.Parameters.AddWithValue("$d", s.Datum);
            cmd.ExecuteNonQuery();
        }

        // Sonderzahlungen laden (für Monat)
        public static List<Sonderzahlung> SonderzahlungenLaden(string monat = "")
        {
            ZahlungsTabellenAnlegen();
            var list = new List<Sonderzahlung>();
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            // With no month, every payment is returned. With a month, Datum is matched as a
            // substring anywhere in the text, so a yyyy-MM value finds every Datum containing
            // those characters.
            string where = string.IsNullOrEmpty(monat) ? "" : " WHERE s.Datum LIKE $mo";
            // Datum is sorted as text, so newest-first only holds for year-first formats that sort
            // lexically.
            cmd.CommandText = $@"SELECT s.Id, s.TransaktionId, s.MitgliedId, s.MitgliedName,
                s.Kategorie, s.Betrag, s.Notiz, s.Datum
                FROM Sonderzahlungen s{where} ORDER BY s.Datum DESC";
            // The parameter is only added when the WHERE clause references it, which keeps the
            // parameters in step with the SQL text.
            if (!string.IsNullOrEmpty(monat)) cmd.Parameters.AddWithValue("$mo", $"%{monat}%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Sonderzahlung
                {
                    Id = r.GetInt32(0),
                    TransaktionId = r.GetInt32(1),
                    MitgliedId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    MitgliedName = r.IsDBNull(3) ? "" : r.GetString(3),
                    Kategorie = r.GetString(4),
                    Betrag = r.GetDouble(5),
                    Notiz = r.IsDBNull(6) ? "" : r.GetString(6),
                    Datum = r.IsDBNull(7) ? "" : r.GetString(7)
                });
            return list;
        }

        // Mitglieds-Tarif laden
        public static double MitgliedTarifLaden(int mitgliedId)
        {
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Reads the member's VPreis as stored text and turns it into a number. A missing
            // member, a NULL value or unparsable text all give 0.
            cmd.CommandText = "SELECT VPreis FROM Mitglieder WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", mitgliedId);
            string v = cmd.ExecuteScalar()?.ToString() ?? "0";
            // Commas are replaced by dots before parsing with the invariant culture, so "49,90"
            // reads as 49.9. A NULL column arrives as DBNull, whose text is empty, so parsing
            // fails and 0 is returned.
            return double.TryParse(v.Replace(",", "."), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        // Mitglieder nach Nachname suchen (für Split)
        public static List<Mitglied> MitgliederNachNachnamen(string nachname)
        {
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Nachname is matched as a substring, and only rows whose Status is exactly 'aktiv'
            // are returned. SQLite's LIKE ignores case only for ASCII letters, so a lowercase
            // fragment finds a capitalized surname, but umlauts must match in case.
            cmd.CommandText = @"SELECT Id, Vorname, Nachname, VPreis, Typ, Status 
                FROM Mitglieder WHERE Nachname LIKE $n AND Status='aktiv' ORDER BY Vorname";
            cmd.Parameters.AddWithValue("$n", $"%{nachname}%");
            var list = new List<Mitglied>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Mitglied
                {
                    Id = r.GetInt32(0),
                    Vorname = r.GetString(1),
                    Nachname = r.GetString(2),
                    VPreis = r.IsDBNull(3) ? "" : r.GetString(3),
                    Typ = r.IsDBNull(4) ? "" : r.GetString(4),
                    Status = r.IsDBNull(5) ? "" : r.GetString(5)
                });
            return list;
        }

        // Kombination speichern (Algorithmus lernt)
        public static void KombinationSpeichern(string absender, List<KombinationsEintrag> eintraege)
        {
            // Replaces the stored split for one sender. The old rows for the normalized name are
            // deleted, then each entry is inserted with its list index. An empty list just removes
            // the combination.
            ZahlungsTabellenAnlegen();
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            // Alte löschen
            var del = conn.CreateCommand();
            del.CommandText = "DELETE FROM AbsenderKombinationen WHERE Suchbegriff=$s";
            // The sender is trimmed and lowercased, and KombinationLaden normalizes it the same
            // way, so "  Foo Bar " and "foo bar" share one combination.
            del.Parameters.AddWithValue("$s", absender.Trim().ToLower());
            del.ExecuteNonQuery();
            // Neue speichern
            for (int i = 0; i < eintraege.Count; i++)
            {
                var e = eintraege[i];
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO AbsenderKombinationen 
                    (Suchbegriff, Reihenfolge, Typ, MitgliedId, MitgliedName, Kategorie, Anteil)
                    VALUES ($s, $r, $typ, $mid, $mn, $kat, $a)";
                cmd.Parameters.AddWithValue("$s", absender.Trim().ToLower());
                // Reihenfolge starts at 0, unlike the 1-based birthday Position. KombinationLaden
                // only uses it for ordering.
                cmd.Parameters.AddWithValue("$r", i);
                cmd.Parameters.AddWithValue("$typ", e.Typ);
                cmd.Parameters.AddWithValue("$mid", e.MitgliedId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$mn", e.MitgliedName);
                cmd.Parameters.AddWithValue("$kat", e.Kategorie);
                // The entry's Betrag goes into the Anteil column and is read back into Betrag when
                // loading.
                cmd.Parameters.AddWithValue("$a", e.Betrag);
                cmd.ExecuteNonQuery();
            }
        }

        // Kombination laden
        public static List<KombinationsEintrag> KombinationLaden(string absender)
        {
            // Returns the remembered split for a sender in its saved order, or an empty list if
            // nothing was saved for that name.
            ZahlungsTabellenAnlegen();
            var list = new List<KombinationsEintrag>();
            // Null and empty senders return here. A sender made only of spaces passes this check
            // and is looked up as the empty string after trimming.
            if (string.IsNullOrEmpty(absender)) return list;
            using var conn = new SqliteConnection($"Data Source={DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT Typ, MitgliedId, MitgliedName, Kategorie, Anteil 
                FROM AbsenderKombinationen WHERE Suchbegriff=$s ORDER BY Reihenfolge";
            cmd.Parameters.AddWithValue("$s", absender.Trim().ToLower());
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new KombinationsEintrag
                {
                    Typ = r.GetString(0),
                    MitgliedId = r.IsDBNull(1) ? null : r.GetInt32(1),
                    MitgliedName = r.GetString(2),
                    Kategorie = r.IsDBNull(3) ? "" : r.GetString(3),
                    Betrag = r.GetDouble(4)
                });
            return list;
        }
    }

    // ===== PRÜFUNGSTAGE =====

    public class PruefungstagEintrag
    {
        public int GraduierungId { get; set; }
        public int MitgliedId { get; set; }
        public string Vorname { get; set; } = "";
        public string Nachname { get; set; } = "";
        public int GradNummer { get; set; }
        public string GradTyp { get; set; } = "";
        public string Datum { get; set; } = "";
        public string Pruefer { get; set; } = "";
        public string Notizen { get; set; } = "";

        public string GradBezeichnung
        {
            get
            {
                // KG, SG and HG keep their code after the number, so GradNummer 3 with GradTyp
                // "SG" gives "3. SG". Any other type, including an empty one, gives "3. Grad".
                return GradTyp switch
                {
                    "KG" => $"{GradNummer}. KG",
                    "SG" => $"{GradNummer}. SG",
                    "HG" => $"{GradNummer}. HG",
                    _ => $"{GradNummer}. Grad"
                };
            }
        }

        public string DatumAnzeige
        {
            get
            {
                // DateTime.TryParse uses the current culture, so which stored formats are
                // recognized depends on the machine settings. Text that does not parse is shown as
                // stored.
                if (DateTime.TryParse(Datum, out var dt))
                    return dt.ToString("dd.MM.yyyy");
                return Datum;
            }
        }

        /// <summary>
        /// Exposes the raw Datum text as a sort key. It sorts chronologically only when dates are
        /// stored year first.
        /// </summary>
        public string DatumSortierbar => Datum;
    }

    public class Zahlungskategorie
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        /// <summary>
        /// Defaults to true, matching the table's Aktiv default of 1.
        /// </summary>
        public bool Aktiv { get; set; } = true;
    }

    public class Sonderzahlung
    {
        public int Id { get; set; }
        public int TransaktionId { get; set; }
        /// <summary>
        /// Null when the payment belongs to no member; stored as SQL NULL.
        /// </summary>
        public int? MitgliedId { get; set; }
        public string MitgliedName { get; set; } = "";
        public string Kategorie { get; set; } = "";
        public double Betrag { get; set; }
        public string Notiz { get; set; } = "";
        public string Datum { get; set; } = "";
        /// <summary>
        /// Formats with two decimals in the current culture, then turns every dot into a comma, so
        /// 12.5 under a dot-decimal culture shows as "12,50 EUR".
        /// </summary>
        public string BetragAnzeige => $"{Betrag:F2} EUR".Replace(".", ",");
    }

    public class KombinationsEintrag
    {
        public string Typ { get; set; } = "Beitrag";      // Beitrag, Tarif, Kategorie
        /// <summary>
        /// Null when this part of the split is not tied to a member; stored as SQL NULL.
        /// </summary>
        public int? MitgliedId { get; set; }
        public string MitgliedName { get; set; } = "";
        public string Kategorie { get; set; } = "";       // falls Typ=Kategorie
        /// <summary>
        /// Amount of this part of the split, persisted in the Anteil column of
        /// AbsenderKombinationen.
        /// </summary>
        public double Betrag { get; set; }
    }
}
