/*
 * Copies data into the application's SQLite database from two sources: an older database file and
 * a spreadsheet of members. The database path runs each checked step in a fixed order on a worker
 * thread over two open connections. Each step reads one source table and inserts or updates target
 * rows by the source ids, so the later steps (barcodes, payments, attendance, photos) rely on
 * members and courses already being in the target. The spreadsheet path first finds a header row
 * and maps columns to canonical fields through normalized header aliases, then shows that map in
 * an editable grid. Preview, sample lookup and import all read cells through one shared
 * field-to-column map and one header-row index. Both paths report progress by appending to their
 * own log buffer through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using OfficeOpenXml;

namespace SifuOrga
{
    public partial class ImportV2Window : Window
    {
        /// <summary>
        /// Sentinel offered as the first choice in every column combo box and used as the default
        /// of a mapping row; rows holding it are left out of the field-to-column map, so their
        /// fields read as empty strings.
        /// </summary>
        public const string KeineSpalte = "— nicht importieren —";

        /// <summary>
        /// Each tab keeps its full log text here; every log call appends a line and reassigns the
        /// whole text to its TextBox, and each import or preview clears its buffer first.
        /// </summary>
        private StringBuilder _log = new StringBuilder();
        private StringBuilder _matoolLog = new StringBuilder();

        /// <summary>
        /// Rows of the editable mapping grid, one per canonical field; when this list is not empty,
        /// preview and import take their column choices from it instead of running header detection
        /// again.
        /// </summary>
        public ObservableCollection<ZuordnungZeile> Zuordnung { get; } = new ObservableCollection<ZuordnungZeile>();
        /// <summary>
        /// Shared items of every combo box in the grid: the sentinel first, then one display string
        /// per worksheet column such as "B: Vorname"; the combo boxes bind to it through the grid's
        /// DataContext.
        /// </summary>
        public ObservableCollection<string> SpaltenAuswahl { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Maps each display string back to its 1-based column number; the column-letter prefix
        /// keeps keys unique even when two headers have the same text.
        /// </summary>
        private readonly Dictionary<string, int> _excelSpaltenNachName = new Dictionary<string, int>();

        // Matool-Excel: kanonischer Feldname -> erlaubte Spaltenueberschriften (bereits normalisiert)
        private static readonly Dictionary<string, string[]> MatoolAliase = new Dictionary<string, string[]>
        {
            ["MITGLIED-VORNAME"]    = new[] { "MITGLIEDVORNAME", "VORNAME", "FIRSTNAME", "MITGLIEDVORNAMEN" },
            ["MITGLIED-NACHNAME"]   = new[] { "MITGLIEDNACHNAME", "NACHNAME", "FAMILIENNAME", "LASTNAME", "NAME" },
            ["MITGLIED-GEBURTSTAG"] = new[] { "MITGLIEDGEBURTSTAG", "GEBURTSTAG", "GEBURTSDATUM", "GEBDATUM", "GEB", "GEBURTSDAT", "GEBAM", "BIRTHDAY" },
            ["MITGLIED-STRASSE"]    = new[] { "MITGLIEDSTRASSE", "STRASSE", "STRASSEHAUSNR", "STRASSENR", "ADRESSE", "ANSCHRIFT" },
            ["MITGLIED-PLZ"]        = new[] { "MITGLIEDPLZ", "PLZ", "POSTLEITZAHL" },
            ["MITGLIED-ORT"]        = new[] { "MITGLIEDORT", "ORT", "WOHNORT", "STADT" },
            ["MITGLIED-TELEFON"]    = new[] { "MITGLIEDTELEFON", "TELEFON", "TEL", "TELEFONNR", "FESTNETZ" },
            ["MITGLIED-HANDY"]      = new[] { "MITGLIEDHANDY", "HANDY", "MOBIL", "MOBILNR", "MOBILTELEFON", "HANDYNR" },
            ["MITGLIED-E-MAIL"]     = new[] { "MITGLIEDEMAIL", "EMAIL", "MAIL", "EMAILADRESSE" },
            ["VERTRAG"]             = new[] { "VERTRAG", "VERTRAGSART", "TARIF", "TARIFNAME", "MITGLIEDSCHAFT" },
            ["VERTRAGSBEGINN"]      = new[] { "VERTRAGSBEGINN", "VERTRAGSSTART", "VERTRAGSANFANG", "BEGINN", "EINTRITT", "EINTRITTSDATUM", "MITGLIEDSEIT", "STARTDATUM", "ANMELDEDATUM", "BEITRITT" },
            ["BEITRAG"]             = new[] { "BEITRAG", "MONATSBEITRAG", "PREIS", "BETRAG", "MONATLICHERBEITRAG" },
            ["EB VORNAME"]          = new[] { "EBVORNAME", "ERZIEHUNGSBERECHTIGTERVORNAME", "ERZIEHUNGSBERECHTIGTEVORNAME", "ELTERNVORNAME", "VORNAMEEB" },
            ["EB NACHNAME"]         = new[] { "EBNACHNAME", "ERZIEHUNGSBERECHTIGTERNACHNAME", "ERZIEHUNGSBERECHTIGTENACHNAME", "ELTERNNACHNAME", "NACHNAMEEB" },
            ["EB STRASSE"]          = new[] { "EBSTRASSE", "ERZIEHUNGSBERECHTIGTERSTRASSE", "ELTERNSTRASSE" },
            ["EB PLZ"]              = new[] { "EBPLZ", "ERZIEHUNGSBERECHTIGTERPLZ", "ELTERNPLZ" },
            ["EB ORT"]              = new[] { "EBORT", "ERZIEHUNGSBERECHTIGTERORT", "ELTERNORT" }
        };

        /// <summary>
        /// Canonical field to 1-based column, read by Zelle through SpalteIndex; detection, grid
        /// adoption and the sample lookup each replace the whole dictionary rather than editing it,
        /// and a field without a key reads as empty.
        /// </summary>
        private Dictionary<string, int> _matoolSpalten = new Dictionary<string, int>();
        /// <summary>
        /// All spreadsheet reads are relative to this row: data rows start one below it, and the
        /// preview counts records as used rows minus this value.
        /// </summary>
        private int _matoolKopfzeile = 1; // 1-basiert, wird beim Einlesen der Datei gefunden

        public ImportV2Window()
        {
            InitializeComponent();
        }

        private void BtnDurchsuchen_Click(object sender, RoutedEventArgs e)
        {
            // Only picks a path; nothing is read until the import starts, which checks again that
            // the file exists.
            var dlg = new OpenFileDialog { Title = "V2-Datenbank auswaehlen", Filter = "SQLite Datenbank|*.db;*.sqlite" };
            if (dlg.ShowDialog() == true)
                TxtDbPfad.Text = dlg.FileName;
        }

        /// <summary>
        /// Import steps call this from a thread-pool thread, and WPF controls may only be touched
        /// on their own thread, so the append and the TextBox update are marshalled; Invoke is
        /// synchronous, so lines appear in the order a step logs them.
        /// </summary>
        private void LogV2(string text)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _log.AppendLine(text);
                TxtLog.Text = _log.ToString();
                TxtLog.ScrollToEnd();
            });
        }

        /// <summary>
        /// The member limit check runs first; a LizenzLimitException stops the handler before any
        /// file is opened.
        /// </summary>
        private async void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // Mitgliederlimit prüfen (Mitgliederdaten)
            try { LizenzService.MitgliederLimitPruefen(); }
            catch (LizenzLimitException ex)
            { MessageBox.Show(ex.Message, "Mitgliederlimit", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Only the file's existence is checked here; a file that is not a usable SQLite
            // database fails later inside the worker and is reported by the catch below.
            if (!File.Exists(TxtDbPfad.Text))
            { MessageBox.Show("V2-Datenbankdatei nicht gefunden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            _log.Clear();
            LogV2("=== V2-Import gestartet ===");

            // Checkbox states and the path are copied into locals because the lambda below runs on
            // a worker thread, where reading WPF controls would throw.
            bool ueberschreiben = ChkUeberschreiben.IsChecked == true;
            bool importTarife = ChkTarife.IsChecked == true;
            bool importKurse = ChkKurse.IsChecked == true;
            bool importTrainer = ChkTrainer.IsChecked == true;
            bool importMitglieder = ChkMitglieder.IsChecked == true;
            bool importBarcodes = ChkBarcodes.IsChecked == true;
            bool importGrad = ChkGraduierungen.IsChecked == true;
            bool importZahlungen = ChkZahlungen.IsChecked == true;
            bool importAnwesenheit = ChkAnwesenheit.IsChecked == true;
            bool importFotos = ChkFotos.IsChecked == true;
            string dbPfad = TxtDbPfad.Text;

            // The button stays disabled until the finally block, so a second click cannot start an
            // overlapping import into the same target database.
            BtnImport.IsEnabled = false;
            Overlay.Zeigen("Import läuft...", "Bitte warten");

            try
            {
                // Exceptions thrown inside the worker come back through the await into the catch
                // below; there is no enclosing transaction, so steps that finished before a
                // failure keep their rows.
                await Task.Run(() =>
                {
                    // Both connections stay open for all steps, and each step reads from one and
                    // writes to the other; only the Graduierungen step works from the source path
                    // instead of these connections.
                    using var v2 = new SqliteConnection($"Data Source={dbPfad}");
                    v2.Open();
                    using var ziel = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                    ziel.Open();

                    // Step order matters: tariffs, courses and trainers come before members,
                    // members keep their source ids so barcodes, payments and photos can update or
                    // reference them, and attendance resolves course names against courses already
                    // in the target.
                    if (importTarife)
                    {
                        Overlay.StatusSetzen("Importiere Tarife...", "");
                        ImportTarife(v2, ziel, ueberschreiben);
                    }
                    if (importKurse)
                    {
                        Overlay.StatusSetzen("Importiere Kurse...", "");
                        ImportKurse(v2, ziel, ueberschreiben);
                    }
                    if (importTrainer)
                    {
                        Overlay.StatusSetzen("Importiere Trainer...", "");
                        ImportTrainer(v2, ziel, ueberschreiben);
                    }
                    if (importMitglieder)
                    {
                        Overlay.StatusSetzen("Importiere Mitglieder...", "");
                        ImportMitglieder(v2, ziel, ueberschreiben);
                    }
                    if (importBarcodes)
                    {
                        Overlay.StatusSetzen("Importiere Barcodes...", "");
                        ImportBarcodes(v2, ziel);
                    }
                    if (importGrad)
                    {
                        Overlay.StatusSetzen("Importiere Graduierungen...", "");
                        ImportGraduierungen(dbPfad, ueberschreiben);
                    }
                    if (importZahlungen)
                    {
                        Overlay.StatusSetzen("Importiere Zahlungen...", "");
                        ImportZahlungen(v2, ziel, ueberschreiben);
                    }
                    if (importAnwesenheit)
                    {
                        Overlay.StatusSetzen("Importiere Anwesenheit...", "");
                        ImportAnwesenheit(v2, ziel, ueberschreiben);
                    }
                    if (importFotos)
                    {
                        Overlay.StatusSetzen("Importiere Fotos...", "");
                        ImportFotos(v2, ziel);
                    }
                });

                // Reached only when every selected step returned without throwing.
                LogV2("");
                LogV2("=== Import abgeschlossen ===");
                MessageBox.Show("V2-Import erfolgreich abgeschlossen!", "Erfolg",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogV2($"FEHLER: {ex.Message}");
                MessageBox.Show($"Fehler beim Import: {ex.Message}", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, so the overlay is always hidden and the button
                // always re-enabled.
                Overlay.Verstecken();
                BtnImport.IsEnabled = true;
            }
        }

        /// <summary>
        /// Copies every source tariff with its source id; the counter counts rows read, so with
        /// INSERT OR IGNORE it also includes rows skipped because a conflicting row already
        /// existed.
        /// </summary>
        private void ImportTarife(SqliteConnection v2, SqliteConnection ziel, bool ueberschreiben)
        {
            LogV2("-> Importiere Tarife...");
            using var cmd = v2.CreateCommand();
            cmd.CommandText = "SELECT id, name, typ, laufzeit, preis, aktiv FROM tarife";
            using var r = cmd.ExecuteReader();
            int count = 0;
            while (r.Read())
            {
                using var ins = ziel.CreateCommand();
                // SQLite conflict rule: with overwriting, REPLACE deletes the conflicting target
                // row and inserts the source values; without it, IGNORE keeps the existing row
                // unchanged.
                ins.CommandText = ueberschreiben
                    ? "INSERT OR REPLACE INTO Tarife (Id, Bezeichnung, Typ, Laufzeit, Preis, Aktiv) VALUES ($id, $bez, $typ, $lz, $preis, $aktiv)"
                    : "INSERT OR IGNORE INTO Tarife (Id, Bezeichnung, Typ, Laufzeit, Preis, Aktiv) VALUES ($id, $bez, $typ, $lz, $preis, $aktiv)";
                ins.Parameters.AddWithValue("$id", r.GetInt32(0));
                // Source NULLs become defaults instead of NULL: empty text, type "erwachsen",
                // price 0.0, active 1.
                ins.Parameters.AddWithValue("$bez", r.IsDBNull(1) ? "" : r.GetString(1));
                ins.Parameters.AddWithValue("$typ", r.IsDBNull(2) ? "erwachsen" : r.GetString(2));
                // The integer term is stored as text: a source value of 12 becomes "12", NULL
                // becomes "".
                ins.Parameters.AddWithValue("$lz", r.IsDBNull(3) ? "" : r.GetInt32(3).ToString());
                ins.Parameters.AddWithValue("$preis", r.IsDBNull(4) ? 0.0 : r.GetDouble(4));
                ins.Parameters.AddWithValue("$aktiv", r.IsDBNull(5) ? 1 : r.GetInt32(5));
                ins.ExecuteNonQuery();
                count++;
            }
            LogV2($"  {count} Tarife importiert");
        }

        /// <summary>
        /// Same pattern as the tariff step: ids are kept, NULL text becomes "", NULL active becomes
        /// 1, and the count includes ignored rows; the trainer column is copied as plain text
        /// without any link to the trainer table.
        /// </summary>
        private void ImportKurse(SqliteConnection v2, SqliteConnection ziel, bool ueberschreiben)
        {
            LogV2("-> Importiere Kurse...");
            using var cmd = v2.CreateCommand();
            cmd.CommandText = "SELECT id, name, tag, zeit, trainer, beschr, aktiv FROM kurse";
            using var r = cmd.ExecuteReader();
            int count = 0;
            while (r.Read())
            {
                using var ins = ziel.CreateCommand();
                ins.CommandText = ueberschreiben
                    ? "INSERT OR REPLACE INTO Kurse (Id, Name, Tag, Zeit, Trainer, Beschreibung, Aktiv) VALUES ($id, $name, $tag, $zeit, $trainer, $beschr, $aktiv)"
                    : "INSERT OR IGNORE INTO Kurse (Id, Name, Tag, Zeit, Trainer, Beschreibung, Aktiv) VALUES ($id, $name, $tag, $zeit, $trainer, $beschr, $aktiv)";
                ins.Parameters.AddWithValue("$id", r.GetInt32(0));
                ins.Parameters.AddWithValue("$name", r.IsDBNull(1) ? "" : r.GetString(1));
                ins.Parameters.AddWithValue("$tag", r.IsDBNull(2) ? "" : r.GetString(2));
                ins.Parameters.AddWithValue("$zeit", r.IsDBNull(3) ? "" : r.GetString(3));
                ins.Parameters.AddWithValue("$trainer", r.IsDBNull(4) ? "" : r.GetString(4));
                ins.Parameters.AddWithValue("$beschr", r.IsDBNull(5) ? "" : r.GetString(5));
                ins.Parameters.AddWithValue("$aktiv", r.IsDBNull(6) ? 1 : r.GetInt32(6));
                ins.ExecuteNonQuery();
                count++;
            }
            LogV2($"  {count} Kurse importiert");
        }

        /// <summary>
        /// Same copy pattern for trainers: source ids are kept and every row read is counted,
        /// written or not.
        /// </summary>
        private void ImportTrainer(SqliteConnection v2, SqliteConnection ziel, bool ueberschreiben)
        {
            LogV2("-> Importiere Trainer...");
            using var cmd = v2.CreateCommand();
            cmd.CommandText = "SELECT id, vorname, nachname, telefon, email, aktiv, notizen FROM trainer";
            using var r = cmd.ExecuteReader();
            int count = 0;
            while (r.Read())
            {
                using var ins = ziel.CreateCommand();
                ins.CommandText = ueberschreiben
                    ? "INSERT OR REPLACE INTO Trainer (Id, Vorname, Nachname, Telefon, Email, Aktiv, Notizen) VALUES ($id, $vn, $nn, $tel, $em, $aktiv, $notiz)"
                    : "INSERT OR IGNORE INTO Trainer (Id, Vorname, Nachname, Telefon, Email, Aktiv, Notizen) VALUES ($id, $vn, $nn, $tel, $em, $aktiv, $notiz)";
                ins.Parameters.AddWithValue("$id", r.GetInt32(0));
                ins.Parameters.AddWithValue("$vn", r.IsDBNull(1) ? "" : r.GetString(1));
                ins.Parameters.AddWithValue("$nn", r.IsDBNull(2) ? "" : r.GetString(2));
                ins.Parameters.AddWithValue("$tel", r.IsDBNull(3) ? "" : r.GetString(3));
                ins.Parameters.AddWithValue("$em", r.IsDBNull(4) ? "" : r.GetString(4));
                ins.Parameters.AddWithValue("$aktiv", r.IsDBNull(5) ? 1 : r.GetInt32(5));
                ins.Parameters.AddWithValue("$notiz", r.IsDBNull(6) ? "" : r.GetString(6));
                ins.ExecuteNonQuery();
                count++;
            }
            LogV2($"  {count} Trainer importiert");
        }

        /// <summary>
        /// Copies every member with its source id, which the barcode, payment, attendance and photo
        /// steps depend on. With REPLACE the conflicting target row is deleted first, so target
        /// columns not listed here, such as FotoPfad, fall back to their defaults; the photo step
        /// fills FotoPfad again when it runs.
        /// </summary>
        private void ImportMitglieder(SqliteConnection v2, SqliteConnection ziel, bool ueberschreiben)
        {
            LogV2("-> Importiere Mitglieder...");

            using var cmd = v2.CreateCommand();
            // COALESCE gives every member a barcode: a member whose barcode is NULL gets its id as
            // text, e.g. id 42 gets "42".
            cmd.CommandText = @"SELECT id, vorname, nachname, geburt, typ, strasse, plz, ort,
                telefon, email, status, v_beginn, v_laufzeit, v_preis, tshirt,
                erz_vorname, erz_nachname, erz_telefon, erz_email, erz_adresse,
                notizen, kuendigungs_datum, foto_einwilligung,
                COALESCE(barcode, CAST(id AS TEXT)) as barcode
                FROM mitglieder";

            using var r = cmd.ExecuteReader();
            int count = 0;
            while (r.Read())
            {
                using var ins = ziel.CreateCommand();
                ins.CommandText = ueberschreiben
                    ? @"INSERT OR REPLACE INTO Mitglieder
                        (Id, Vorname, Nachname, Geburt, Typ, Strasse, Plz, Ort,
                         Telefon, Email, Status, VBeginn, VLaufzeit, VPreis, Tshirt,
                         ErzVorname, ErzNachname, ErzTelefon, ErzEmail, ErzAdresse,
                         Notizen, KuendigungsDatum, FotoEinwilligung, Barcode)
                        VALUES ($id,$vn,$nn,$gb,$tp,$st,$plz,$ot,$tel,$em,$stat,$vb,$vl,$vp,$ts,$evn,$enn,$et,$ee,$ea,$no,$kd,$fe,$bc)"
                    : @"INSERT OR IGNORE INTO Mitglieder
                        (Id, Vorname, Nachname, Geburt, Typ, Strasse, Plz, Ort,
                         Telefon, Email, Status, VBeginn, VLaufzeit, VPreis, Tshirt,
                         ErzVorname, ErzNachname, ErzTelefon, ErzEmail, ErzAdresse,
                         Notizen, KuendigungsDatum, FotoEinwilligung, Barcode)
                        VALUES ($id,$vn,$nn,$gb,$tp,$st,$plz,$ot,$tel,$em,$stat,$vb,$vl,$vp,$ts,$evn,$enn,$et,$ee,$ea,$no,$kd,$fe,$bc)";

                ins.Parameters.AddWithValue("$id", r.GetInt32(0));
                ins.Parameters.AddWithValue("$vn", r.IsDBNull(1) ? "" : r.GetString(1));
                ins.Parameters.AddWithValue("$nn", r.IsDBNull(2) ? "" : r.GetString(2));
                ins.Parameters.AddWithValue("$gb", r.IsDBNull(3) ? "" : r.GetString(3));
                // Type defaults to "erwachsen" and status to "aktiv"; every other NULL becomes "".
                ins.Parameters.AddWithValue("$tp", r.IsDBNull(4) ? "erwachsen" : r.GetString(4));
                ins.Parameters.AddWithValue("$st", r.IsDBNull(5) ? "" : r.GetString(5));
                ins.Parameters.AddWithValue("$plz", r.IsDBNull(6) ? "" : r.GetString(6));
                ins.Parameters.AddWithValue("$ot", r.IsDBNull(7) ? "" : r.GetString(7));
                ins.Parameters.AddWithValue("$tel", r.IsDBNull(8) ? "" : r.GetString(8));
                ins.Parameters.AddWithValue("$em", r.IsDBNull(9) ? "" : r.GetString(9));
                ins.Parameters.AddWithValue("$stat", r.IsDBNull(10) ? "aktiv" : r.GetString(10));
                ins.Parameters.AddWithValue("$vb", r.IsDBNull(11) ? "" : r.GetString(11));
                ins.Parameters.AddWithValue("$vl", r.IsDBNull(12) ? "" : r.GetString(12));
                ins.Parameters.AddWithValue("$vp", r.IsDBNull(13) ? "" : r.GetString(13));
                ins.Parameters.AddWithValue("$ts", r.IsDBNull(14) ? "" : r.GetString(14));
                ins.Parameters.AddWithValue("$evn", r.IsDBNull(15) ? "" : r.GetString(15));
                ins.Parameters.AddWithValue("$enn", r.IsDBNull(16) ? "" : r.GetString(16));
                ins.Parameters.AddWithValue("$et", r.IsDBNull(17) ? "" : r.GetString(17));
                ins.Parameters.AddWithValue("$ee", r.IsDBNull(18) ? "" : r.GetString(18));
                ins.Parameters.AddWithValue("$ea", r.IsDBNull(19) ? "" : r.GetString(19));
                ins.Parameters.AddWithValue("$no", r.IsDBNull(20) ? "" : r.GetString(20));
                ins.Parameters.AddWithValue("$kd", r.IsDBNull(21) ? "" : r.GetString(21));
                ins.Parameters.AddWithValue("$fe", r.IsDBNull(22) ? "" : r.GetString(22));
                // Applies the same id-as-text fallback as the COALESCE in the query.
                ins.Parameters.AddWithValue("$bc", r.IsDBNull(23) ? r.GetInt32(0).ToString() : r.GetString(23));
                ins.ExecuteNonQuery();
                count++;
            }
            LogV2($"  {count} Mitglieder importiert");
        }

        /// <summary>
        /// Updates barcodes only for source members whose id already exists in the target; the
        /// others are counted as not found and skipped, so no member row is created here.
        /// </summary>
        private void ImportBarcodes(SqliteConnection v2, SqliteConnection ziel)
        {
            LogV2("-> Importiere Barcodes...");
            using var cmd = v2.CreateCommand();
            cmd.CommandText = "SELECT id, COALESCE(barcode, CAST(id AS TEXT)) as barcode FROM mitglieder";
            using var r = cmd.ExecuteReader();
            int updated = 0; int notFound = 0;
            while (r.Read())
            {
                int id = r.GetInt32(0);
                // Same fallback as the member import: id 7 without a barcode gets "7".
                string bc = r.IsDBNull(1) ? id.ToString() : r.GetString(1);

                using var check = ziel.CreateCommand();
                check.CommandText = "SELECT Id FROM Mitglieder WHERE Id=$id";
                check.Parameters.AddWithValue("$id", id);
                // ExecuteScalar returns null when no row matches, which marks the member as
                // missing.
                var exists = check.ExecuteScalar();
                if (exists == null) { notFound++; continue; }

                using var upd = ziel.CreateCommand();
                upd.CommandText = "UPDATE Mitglieder SET Barcode=$bc WHERE Id=$id";
                upd.Parameters.AddWithValue("$bc", bc);
                upd.Parameters.AddWithValue("$id", id);
                upd.ExecuteNonQuery();
                updated++;
            }
            LogV2($"  {updated} Barcodes importiert, {notFound} nicht gefunden");
        }

        /// <summary>
        /// With overwriting, every grade row in the target is deleted before the copy, not only
        /// rows that would be replaced; the copy itself is done by DatenbankService from the source
        /// file path, and only its returned count is logged.
        /// </summary>
        private void ImportGraduierungen(string v2DbPfad, bool ueberschreiben)
        {
            LogV2("-> Importiere Graduierungen...");
            if (ueberschreiben)
            {
                // Alle bestehenden Graduierungen löschen
                using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM Graduierungen";
                cmd.ExecuteNonQuery();
                LogV2("  Bestehende Graduierungen gelöscht");
            }
            int anzahl = DatenbankService.GraduierungenAusV2Importieren(v2DbPfad);
            LogV2($"  {anzahl} Graduierungseintraege importiert");
        }

        /// <summary>
        /// Copies every payment that has a member id as a paid transfer with an empty payment date;
        /// the name is built as "Nachname, Vorname", and when the member is missing from the source
        /// table the LEFT JOIN makes the concatenation NULL, which becomes an empty name. Whether a
        /// repeated payment is ignored depends on the target table's constraints, since OR IGNORE
        /// only acts on a constraint conflict.
        /// </summary>
        private void ImportZahlungen(SqliteConnection v2, SqliteConnection ziel, bool ueberschreiben)
        {
            LogV2("-> Importiere Beitragszahlungen...");
            using var cmd = v2.CreateCommand();
            cmd.CommandText = @"SELECT kz.mitglied_id, kz.monat, kz.betrag,
                m.nachname || ', ' || m.vorname as name
                FROM konto_zahlungen kz
                LEFT JOIN mitglieder m ON m.id = kz.mitglied_id
                WHERE kz.mitglied_id IS NOT NULL";
            using var r = cmd.ExecuteReader();
            int count = 0;
            while (r.Read())
            {
                using var ins = ziel.CreateCommand();
                ins.CommandText = @"INSERT OR IGNORE INTO Beitragszahlungen
                    (MitgliedId, MitgliedName, Monat, Betrag, Bezahlt, Zahlungsart, BezahltAm)
                    VALUES ($mid, $mn, $mo, $b, 1, 'ueberweisung', '')";
                ins.Parameters.AddWithValue("$mid", r.GetInt32(0));
                ins.Parameters.AddWithValue("$mo", r.IsDBNull(1) ? "" : r.GetString(1));
                ins.Parameters.AddWithValue("$b", r.IsDBNull(2) ? 0.0 : r.GetDouble(2));
                ins.Parameters.AddWithValue("$mn", r.IsDBNull(3) ? "" : r.GetString(3));
                ins.ExecuteNonQuery();
                count++;
            }
            LogV2($"  {count} Zahlungen importiert");
        }

        /// <summary>
        /// Splits each source timestamp into date and time and resolves the course by name in the
        /// target; rows whose course name is not found there are dropped without being counted or
        /// logged.
        /// </summary>
        private void ImportAnwesenheit(SqliteConnection v2, SqliteConnection ziel, bool ueberschreiben)
        {
            LogV2("-> Importiere Anwesenheit...");
            using var cmd = v2.CreateCommand();
            cmd.CommandText = "SELECT mitglied_id, kurs_name, ts FROM anwesenheit";
            using var r = cmd.ExecuteReader();
            int count = 0;
            while (r.Read())
            {
                // V2 speichert Datum+Zeit in ts, Trennung in Ziel
                string kursname = r.IsDBNull(1) ? "" : r.GetString(1);
                string ts = r.IsDBNull(2) ? "" : r.GetString(2);
                // The date is the first ten characters, stored as DD.MM.YYYY like every other
                // attendance date, and the time the five after index 10, so "YYYY-MM-DD HH:MM:SS"
                // gives "DD.MM.YYYY" and "HH:MM". A value of 10 to 15 characters gets a date and an
                // empty time, and a shorter value is used whole as the date.
                string datum = ts.Length >= 10 ? $"{ts.Substring(8, 2)}.{ts.Substring(5, 2)}.{ts.Substring(0, 4)}" : ts;
                string uhrzeit = ts.Length >= 16 ? ts.Substring(11, 5) : "";

                // Kurs-Id finden
                using var findKurs = ziel.CreateCommand();
                // With several courses of the same name, the first row SQLite returns is used.
                findKurs.CommandText = "SELECT Id FROM Kurse WHERE Name=$name LIMIT 1";
                findKurs.Parameters.AddWithValue("$name", kursname);
                var kursIdObj = findKurs.ExecuteScalar();

                if (kursIdObj != null)
                {
                    using var ins = ziel.CreateCommand();
                    ins.CommandText = "INSERT OR IGNORE INTO Anwesenheit (MitgliedId, KursId, Datum, Uhrzeit) VALUES ($mid, $kid, $d, $u)";
                    ins.Parameters.AddWithValue("$mid", r.GetInt32(0));
                    ins.Parameters.AddWithValue("$kid", kursIdObj);
                    ins.Parameters.AddWithValue("$d", datum);
                    ins.Parameters.AddWithValue("$u", uhrzeit);
                    ins.ExecuteNonQuery();
                    count++;
                }
            }
            LogV2($"  {count} Anwesenheitseintraege importiert");
        }

        /// <summary>
        /// Writes each source photo as a file into the photo folder and stores only the file name
        /// in FotoPfad, updating members by id; a failure for one photo is logged and counted
        /// without stopping the rest.
        /// </summary>
        private void ImportFotos(SqliteConnection v2, SqliteConnection ziel)
        {
            LogV2("-> Importiere Fotos...");
            string fotosOrdner = FotoService.FotoOrdner;
            // Creating a folder that already exists does nothing; any error here is swallowed, and
            // a missing folder then appears as per-photo write errors.
            try { System.IO.Directory.CreateDirectory(fotosOrdner); } catch { }
            using var cmd = v2.CreateCommand();
            cmd.CommandText = "SELECT id, vorname, nachname, foto FROM mitglieder WHERE foto IS NOT NULL AND foto != ''";
            using var r = cmd.ExecuteReader();
            int count = 0; int fehler = 0; int uebersprungen = 0;
            while (r.Read())
            {
                int id = r.GetInt32(0);
                string vn = r.IsDBNull(1) ? "" : r.GetString(1);
                string nn = r.IsDBNull(2) ? "" : r.GetString(2);
                string fotoB64 = r.IsDBNull(3) ? "" : r.GetString(3);

                if (string.IsNullOrEmpty(fotoB64)) { uebersprungen++; continue; }

                try
                {
                    // Base64 dekodieren
                    string base64Daten = fotoB64;
                    // A data URL is cut at its first comma, so "<prefix>,<data>" decodes only
                    // "<data>"; plain Base64 without a comma is decoded as it is.
                    int komma = fotoB64.IndexOf(',');
                    if (komma >= 0) base64Daten = fotoB64.Substring(komma + 1);

                    // File name from id, last name and first name, with spaces, slashes and
                    // backslashes turned into underscores: id 12, last name "Ab Cd", first name
                    // "Ef" gives "12_Ab_Cd_Ef.jpg". An existing file of that name is overwritten,
                    // and the extension is .jpg whatever the decoded bytes are.
                    string dateiname = $"{id}_{nn}_{vn}.jpg".Replace(" ", "_").Replace("/", "_").Replace("\\", "_");
                    string zielDatei = System.IO.Path.Combine(fotosOrdner, dateiname);
                    // Invalid Base64 throws a FormatException, which the catch below counts as one
                    // error for this member.
                    byte[] daten = Convert.FromBase64String(base64Daten);
                    System.IO.File.WriteAllBytes(zielDatei, daten);

                    using var upd = ziel.CreateCommand();
                    upd.CommandText = "UPDATE Mitglieder SET FotoPfad=$pfad WHERE Id=$id";
                    upd.Parameters.AddWithValue("$pfad", dateiname);
                    upd.Parameters.AddWithValue("$id", id);
                    upd.ExecuteNonQuery();
                    count++;
                    LogV2($"  {vn} {nn} -> {dateiname}");
                }
                catch (Exception ex) { fehler++; LogV2($"  FEHLER {vn} {nn}: {ex.Message}"); }
            }
            LogV2($"  Fotos: {count} importiert, {uebersprungen} uebersprungen, {fehler} Fehler");
        }

        private void BtnExcelDurchsuchen_Click(object sender, RoutedEventArgs e)
        {
            // Choosing a file immediately rebuilds the mapping grid from the new workbook, so
            // manual choices made for the previous file are discarded.
            var dlg = new OpenFileDialog { Title = "Matool Excel-Datei auswaehlen", Filter = "Excel-Dateien|*.xlsx;*.xls" };
            if (dlg.ShowDialog() != true) return;
            TxtExcelPfad.Text = dlg.FileName;
            ZuordnungAufbauen();
        }

        /// <summary>
        /// Same marshalling as LogV2; the spreadsheet handlers already run on the UI thread, where
        /// Invoke runs the action directly.
        /// </summary>
        private void LogMatool(string text)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _matoolLog.AppendLine(text);
                TxtMatoolLog.Text = _matoolLog.ToString();
                TxtMatoolLog.ScrollToEnd();
            });
        }

        /// <summary>
        /// Normalizes a date cell to yyyy-MM-dd. Text starting in ISO form is cut to ten
        /// characters, and d.m.yyyy is reordered with zero padding ("3.7.YYYY" becomes
        /// "YYYY-07-03"). A whole number between 1000 and 80000 (both exclusive) is read as a
        /// spreadsheet serial day count. Anything else is returned trimmed and unchanged, and blank
        /// input gives "".
        /// </summary>
        private string ParseDatum(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return "";
            val = val.Trim();

            // ISO-Format JJJJ-MM-TT
            if (Regex.IsMatch(val, @"^\d{4}-\d{2}-\d{2}"))
                return val.Substring(0, 10);

            // Deutsches Format TT.MM.JJJJ
            var m = Regex.Match(val, @"^(\d{1,2})\.(\d{1,2})\.(\d{4})");
            if (m.Success)
                return $"{m.Groups[3].Value}-{m.Groups[2].Value.PadLeft(2, '0')}-{m.Groups[1].Value.PadLeft(2, '0')}";

            // Excel-Seriennummer
            if (int.TryParse(val, out int serial) && serial > 1000 && serial < 80000)
            {
                // Serial days count from the 1899-12-30 base of spreadsheet serial dates, so
                // serial N is that base plus N days.
                var date = new DateTime(1899, 12, 30).AddDays(serial);
                return date.ToString("yyyy-MM-dd");
            }

            return val;
        }

        /// <summary>
        /// Derives term and member type from free contract text by substring tests: "24" anywhere
        /// gives term "24", otherwise "12"; "kids" or "kind" gives "kind", otherwise "erwachsen".
        /// "Kids 24 Monate" gives ("24", "kind"), and null or "" gives ("12", "erwachsen").
        /// </summary>
        private (string vlaufzeit, string typ) ParseVertrag(string vertrag)
        {
            string v = (vertrag ?? "").ToLower().Trim();
            string lz = v.Contains("24") ? "24" : "12";
            string tp = (v.Contains("kids") || v.Contains("kind")) ? "kind" : "erwachsen";
            return (lz, tp);
        }

        /// <summary>
        /// Reopens the workbook for a read-only preview; nothing is written to the database.
        /// </summary>
        private void BtnMatoolVorschau_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(TxtExcelPfad.Text))
            { MessageBox.Show("Bitte zuerst eine Excel-Datei auswaehlen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            _matoolLog.Clear();
            LogMatool("=== Vorschau ===");
            try
            {
                using var pkg = new ExcelPackage(new FileInfo(TxtExcelPfad.Text));
                var ws = ErstesBlattMitInhalt(pkg);
                // A sheet without a used range has a null Dimension, which gives 0 rows and
                // columns, so the loops below do nothing.
                int rows = ws.Dimension?.End.Row ?? 0;
                int cols = ws.Dimension?.End.Column ?? 0;
                LogMatool("Tabellenblatt: " + ws.Name);
                // Zuordnungsliste bevorzugt (manuell korrigierbar), sonst Auto-Erkennung
                if (Zuordnung.Count == 0)
                    MatoolSpaltenErkennen(ws, LogMatool);
                else
                {
                    // The grid's choices win over detection, but the header row stays the one
                    // detected when the grid was built.
                    ZuordnungUebernehmen();
                    ZuordnungProtokollieren();
                }
                // Counts every used row below the header, blank rows included.
                LogMatool($"Gefunden: {rows - _matoolKopfzeile} Datensaetze, {cols} Spalten");
                LogMatool("");
                LogMatool("Spalten in der Datei:");
                // Columns with an empty header cell are not listed, but they still count toward
                // the column total above.
                for (int c = 1; c <= cols; c++)
                {
                    string h = ws.Cells[_matoolKopfzeile, c].Text;
                    if (!string.IsNullOrEmpty(h))
                        LogMatool($"  [{c}] {h}");
                }
                LogMatool("");
                LogMatool("Erste 3 Datensaetze:");
                // Samples at most three data rows, fewer if the sheet ends earlier; names and
                // birth date come through the current field-to-column map, so unmapped fields
                // print empty.
                for (int row = _matoolKopfzeile + 1; row <= Math.Min(_matoolKopfzeile + 3, rows); row++)
                {
                    string v = Zelle(ws, row, "MITGLIED-VORNAME");
                    string n = Zelle(ws, row, "MITGLIED-NACHNAME");
                    string gb = Zelle(ws, row, "MITGLIED-GEBURTSTAG");
                    LogMatool($"  -> {v} {n}, geb. {ParseDatum(gb)}");
                }
            }
            catch (Exception ex) { LogMatool("FEHLER: " + ex.Message); }
        }

        // ---- Zuordnungsliste (Vorschau + korrigierbare Zuordnung) ----

        // Header normalisieren: nur A-Z/0-9 (Umlaute vorher ersetzen), lowercase-agnostisch
        private static string SpalteNormalisieren(string s)
        {
            // ß has no single-character upper case, so it survives ToUpperInvariant and is
            // replaced afterwards along with the umlauts; then only ASCII letters and digits are
            // kept, so "E-Mail Adresse" and "e_mail adresse" both become "EMAILADRESSE", and
            // "Straße/Hausnr." becomes "STRASSEHAUSNR".
            s = (s ?? "").ToUpperInvariant()
                .Replace("Ä", "AE").Replace("Ö", "OE").Replace("Ü", "UE").Replace("ß", "SS").Replace("ẞ", "SS");
            var sb = new StringBuilder();
            foreach (char ch in s)
                if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Scores each of the first five rows by how many distinct fields its cells match and keeps
        /// the best row together with its map. Because the test is strict &gt;, a tie keeps the
        /// earlier row, and a sheet with no rows leaves the header at 1 with an empty map. Alias
        /// lists must already be in normalized form, since only normalized header text is compared
        /// against them.
        /// </summary>
        private void MatoolSpaltenErkennen(ExcelWorksheet ws, Action<string> log)
        {
            _matoolSpalten = new Dictionary<string, int>();
            _matoolKopfzeile = 1;
            int cols = ws.Dimension?.End.Column ?? 0;
            int rows = ws.Dimension?.End.Row ?? 0;

            // Kopfzeile finden: die Zeile in den ersten 5 Zeilen mit den meisten bekannten Spaltennamen
            int bestRow = 1, bestScore = -1;
            for (int row = 1; row <= Math.Min(5, rows); row++)
            {
                var treffer = new Dictionary<string, int>();
                for (int col = 1; col <= cols; col++)
                {
                    string norm = SpalteNormalisieren(ws.Cells[row, col].Text);
                    if (string.IsNullOrEmpty(norm)) continue;
                    // A cell is assigned to the first field whose alias list holds it and that has
                    // no column yet, so a field keeps its first matching column and a repeated
                    // header like a second "Vorname" column stays unassigned.
                    foreach (var kv in MatoolAliase)
                    {
                        if (!treffer.ContainsKey(kv.Key) && kv.Value.Contains(norm))
                        { treffer[kv.Key] = col; break; }
                    }
                }
                if (treffer.Count > bestScore)
                {
                    bestScore = treffer.Count;
                    bestRow = row;
                    // The winning row's dictionary becomes the shared map directly, with no copy.
                    _matoolSpalten = treffer;
                }
            }
            _matoolKopfzeile = bestRow;

            log($"Kopfzeile: Zeile {_matoolKopfzeile}");
            foreach (var feld in MatoolAliase.Keys)
            {
                if (_matoolSpalten.TryGetValue(feld, out int col))
                    log($"  {feld,-22} <- Spalte {col} \"{ws.Cells[_matoolKopfzeile, col].Text.Trim()}\"");
                else
                    log($"  {feld,-22} -- nicht gefunden");
            }
            // Detection only warns; the import is the part that refuses to run without both name
            // columns.
            if (!_matoolSpalten.ContainsKey("MITGLIED-VORNAME") || !_matoolSpalten.ContainsKey("MITGLIED-NACHNAME"))
                log("WARNUNG: Vor- oder Nachname-Spalte nicht erkannt - ohne Namen kann keine Zeile importiert werden. Bitte die Ueberschriften in der Excel-Datei umbenennen (z.B. MITGLIED-VORNAME, MITGLIED-NACHNAME).");
        }

        /// <summary>
        /// Display text for one column: its letter plus the trimmed header, e.g. column 2 with
        /// header "Vorname" gives "B: Vorname", and column 3 with an empty header gives "C: (ohne
        /// Überschrift)". These strings are the keys of the display-to-column map.
        /// </summary>
        private static string SpaltenAnzeige(ExcelWorksheet ws, int kopfzeile, int col)
        {
            string h = ws.Cells[kopfzeile, col].Text.Trim();
            string buchstabe = OfficeOpenXml.ExcelCellAddress.GetColumnLetter(col);
            return h.Length > 0 ? buchstabe + ": " + h : buchstabe + ": (ohne Überschrift)";
        }

        /// <summary>
        /// Rebuilds the grid for the chosen file. It clears all lists and reruns header detection,
        /// then fills the combo choices with every column. Finally it adds one row per canonical
        /// field, preselected with the detected column and showing a sample from the first data
        /// row.
        /// </summary>
        private void ZuordnungAufbauen()
        {
            Zuordnung.Clear();
            SpaltenAuswahl.Clear();
            _excelSpaltenNachName.Clear();
            // The combo boxes bind to DataContext.SpaltenAuswahl of their ancestor DataGrid, so
            // the grid's DataContext must be this window; it is set before the file check so that
            // an empty grid still binds.
            GrdZuordnung.DataContext = this;
            GrdZuordnung.ItemsSource = Zuordnung;

            // With no file the grid stays empty, and preview and import then fall back to
            // detection.
            if (!File.Exists(TxtExcelPfad.Text)) return;
            try
            {
                using var pkg = new ExcelPackage(new FileInfo(TxtExcelPfad.Text));
                var ws = ErstesBlattMitInhalt(pkg);
                _matoolLog.Clear();
                MatoolSpaltenErkennen(ws, LogMatool);

                int cols = ws.Dimension?.End.Column ?? 0;
                int rows = ws.Dimension?.End.Row ?? 0;

                SpaltenAuswahl.Add(KeineSpalte);
                for (int col = 1; col <= cols; col++)
                {
                    string anzeige = SpaltenAnzeige(ws, _matoolKopfzeile, col);
                    SpaltenAuswahl.Add(anzeige);
                    _excelSpaltenNachName[anzeige] = col;
                }

                // Clamped so that a sheet whose header is its last row samples the header row
                // itself instead of a row past the end.
                int datenZeile = Math.Min(_matoolKopfzeile + 1, rows);
                foreach (var feld in MatoolAliase.Keys)
                {
                    var zeile = new ZuordnungZeile { Feld = feld };
                    if (_matoolSpalten.TryGetValue(feld, out int col))
                    {
                        zeile.Spalte = SpaltenAnzeige(ws, _matoolKopfzeile, col);
                        zeile.Beispiel = Zelle(ws, datenZeile, feld);
                    }
                    Zuordnung.Add(zeile);
                }
                LogMatool("");
                LogMatool("Zuordnung oben pruefen, bei Bedarf umstellen, dann Vorschau oder Import starten.");
            }
            catch (Exception ex) { LogMatool("FEHLER beim Lesen der Datei: " + ex.Message); }
        }

        // Liest die aktuelle Zuordnung ein und uebernimmt sie in _matoolSpalten.
        private void ZuordnungUebernehmen()
        {
            // An empty grid leaves the current map untouched.
            if (Zuordnung.Count == 0) return;
            _matoolSpalten = new Dictionary<string, int>();
            foreach (var zeile in Zuordnung)
            {
                // Rows set to the sentinel, or to a string not among the current choices, are left
                // out, so those fields read as "".
                if (zeile.Spalte != KeineSpalte && _excelSpaltenNachName.TryGetValue(zeile.Spalte, out int col))
                    _matoolSpalten[zeile.Feld] = col;
            }
        }

        /// <summary>
        /// Refreshes the sample cell of one row after its combo changes, reopening the workbook
        /// each time. The shared map is swapped for a one-entry map so that Zelle reads the chosen
        /// column with that field's own formatting rules, then restored. The real map is rebuilt
        /// from the grid only at preview or import.
        /// </summary>
        private void CmbZuordnung_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ComboBox combo) return;
            if (combo.DataContext is not ZuordnungZeile zeile) return;
            if (!File.Exists(TxtExcelPfad.Text)) return;
            try
            {
                // Choosing the sentinel blanks the sample without opening the file.
                if (zeile.Spalte == KeineSpalte || !_excelSpaltenNachName.TryGetValue(zeile.Spalte, out _))
                {
                    zeile.Beispiel = "";
                    return;
                }
                using var pkg = new ExcelPackage(new FileInfo(TxtExcelPfad.Text));
                var ws = ErstesBlattMitInhalt(pkg);
                int rows = ws.Dimension?.End.Row ?? 0;
                var alteSpalten = _matoolSpalten;
                _matoolSpalten = new Dictionary<string, int> { [zeile.Feld] = _excelSpaltenNachName[zeile.Spalte] };
                // Same clamp as when building the grid keeps the sample row inside the sheet.
                zeile.Beispiel = Zelle(ws, Math.Min(_matoolKopfzeile + 1, rows), zeile.Feld);
                _matoolSpalten = alteSpalten;
            }
            catch { }
        }

        /// <summary>
        /// Logs the grid rows as chosen, but the warning checks the map built by
        /// ZuordnungUebernehmen, so that call must come first.
        /// </summary>
        private void ZuordnungProtokollieren()
        {
            LogMatool("Verwendete Zuordnung:");
            foreach (var zeile in Zuordnung)
                LogMatool($"  {zeile.Feld,-22} <- {zeile.Spalte}");
            if (!_matoolSpalten.ContainsKey("MITGLIED-VORNAME") || !_matoolSpalten.ContainsKey("MITGLIED-NACHNAME"))
                LogMatool("WARNUNG: Vorname und Nachname muessen zugeordnet sein.");
        }

        /// <summary>
        /// 0 means unmapped; EPPlus column numbers start at 1, so 0 never names a real column.
        /// </summary>
        private int SpalteIndex(ExcelWorksheet ws, string name)
        {
            // Spalten per Überschriften-Erkennung bzw. Zuordnung ermittelt
            return _matoolSpalten.TryGetValue(name, out int idx) ? idx : 0;
        }

        /// <summary>
        /// Reads one field of a row through its mapped column and returns text; numeric cells are
        /// formatted per field, because spreadsheets store phone numbers, postal codes and serial
        /// dates as numbers.
        /// </summary>
        private string Zelle(ExcelWorksheet ws, int row, string feld)
        {
            int idx = SpalteIndex(ws, feld);
            if (idx <= 0) return "";
            var cell = ws.Cells[row, idx];
            // Exceldatum erkennen und richtig konvertieren
            var val = cell.Value;
            // Cells typed as dates become yyyy-MM-dd directly, whatever the field.
            if (val is DateTime dt) return dt.ToString("yyyy-MM-dd");
            if (val is double dbl)
            {
                // Exceldatum-Seriennummer
                if (feld == "MITGLIED-GEBURTSTAG" || feld == "VERTRAGSBEGINN" || feld == "BEITRAG")
                    return cell.Text.Trim();
                // Telefon/PLZ: ganze Zahl
                string s = dbl.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                if (feld == "MITGLIED-TELEFON" || feld == "MITGLIED-HANDY")
                    return s.Length >= 9 && !s.StartsWith("0") ? "0" + s : s;
                // Covers both MITGLIED-PLZ and EB PLZ: 1234 is padded to "01234", and values of
                // five or more digits are unchanged.
                if (feld.EndsWith("PLZ")) return s.PadLeft(5, '0');
                return s;
            }
            // Text and other non-numeric cells return their displayed text, trimmed.
            return cell.Text.Trim();
        }

        // Beide Telefonnummern (falls vorhanden) zusammen als "Telefon" verwenden
        private string TelefonZusammen(ExcelWorksheet ws, int row)
        {
            // With landline A and mobile B both set and different, the result is "A / B"; if they
            // are equal it is just one of them, either alone is returned as it is, and both empty
            // gives "".
            string festnetz = Zelle(ws, row, "MITGLIED-TELEFON");
            string handy = Zelle(ws, row, "MITGLIED-HANDY");
            if (festnetz.Length > 0 && handy.Length > 0 && festnetz != handy)
                return festnetz + " / " + handy;
            return festnetz.Length > 0 ? festnetz : handy;
        }

        // Manche Excel-Exporte enthalten noch weitere Tabellenblaetter (z.B. ein freigehaltenes Registerblatt)
        // die komplett oder fast leer sind. Nimmt das erste Blatt mit echtem Inhalt; faellt sonst auf das erste zurueck.
        private static ExcelWorksheet ErstesBlattMitInhalt(ExcelPackage pkg)
        {
            // A sheet counts as filled when its used range spans at least two rows, room for a
            // header and one data row.
            foreach (var ws in pkg.Workbook.Worksheets)
                if (ws.Dimension != null && ws.Dimension.Rows >= 2) return ws;
            // If no sheet qualifies, the first sheet is used anyway.
            return pkg.Workbook.Worksheets[0];
        }

        /// <summary>
        /// Inserts one new member per data row that has both first and last name; the database
        /// assigns the id, and the status is always 'aktiv'.
        /// </summary>
        private async void BtnMatoolImport_Click(object sender, RoutedEventArgs e)
        {
            // Mitgliederlimit prüfen (Mitgliederdaten)
            try { LizenzService.MitgliederLimitPruefen(); }
            catch (LizenzLimitException ex)
            { MessageBox.Show(ex.Message, "Mitgliederlimit", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (!File.Exists(TxtExcelPfad.Text))
            { MessageBox.Show("Bitte zuerst eine Excel-Datei auswaehlen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            _matoolLog.Clear();
            LogMatool("=== Matool-Import gestartet ===");
            Overlay.Zeigen("Matool-Import läuft...", "Excel wird verarbeitet");

            try
            {
                // After this await the handler resumes on the UI thread, so the workbook read and
                // the row loop below run there and block the window until done; while the delay
                // runs, the UI thread is free to draw the overlay.
                await Task.Run(() => System.Threading.Thread.Sleep(100));

                using var pkg = new ExcelPackage(new FileInfo(TxtExcelPfad.Text));
                var ws = ErstesBlattMitInhalt(pkg);
                int rows = ws.Dimension?.End.Row ?? 0;

                // Zuordnungsliste bevorzugt (manuell korrigierbar), sonst Auto-Erkennung
                if (Zuordnung.Count == 0)
                    MatoolSpaltenErkennen(ws, LogMatool);
                else
                {
                    // Same choice as in the preview: an edited grid wins, otherwise detection
                    // runs.
                    ZuordnungUebernehmen();
                    ZuordnungProtokollieren();
                }
                // Without both name columns every row would be skipped, so the import stops before
                // the database is opened; the finally block still hides the overlay.
                if (!_matoolSpalten.ContainsKey("MITGLIED-VORNAME") || !_matoolSpalten.ContainsKey("MITGLIED-NACHNAME"))
                {
                    LogMatool("=== Abgebrochen: Namensspalten nicht erkannt (siehe oben) ===");
                    return;
                }

                // One connection serves all rows; each insert is its own statement with no
                // enclosing transaction, so rows inserted before a failure remain.
                using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();

                int importiert = 0, uebersprungen = 0, fehler = 0, ohneNamen = 0;

                for (int row = _matoolKopfzeile + 1; row <= rows; row++)
                {
                    string vn = Zelle(ws, row, "MITGLIED-VORNAME");
                    string nn = Zelle(ws, row, "MITGLIED-NACHNAME");
                    // Rows missing either name are skipped and counted separately, so blank rows
                    // at the end of a sheet show up in this count.
                    if (string.IsNullOrWhiteSpace(vn) || string.IsNullOrWhiteSpace(nn))
                    { uebersprungen++; ohneNamen++; continue; }

                    // The birth date is normalized before the duplicate check, so the text form
                    // and the serial form of the same date compare as the same stored value.
                    string gb = ParseDatum(Zelle(ws, row, "MITGLIED-GEBURTSTAG"));

                    // Duplikat prüfen
                    using var check = conn.CreateCommand();
                    // Duplicates are exact matches on first name, last name and normalized birth
                    // date; a row repeating an earlier row of the same file is also skipped,
                    // because that earlier row has already been inserted.
                    check.CommandText = "SELECT Id FROM Mitglieder WHERE Vorname=$vn AND Nachname=$nn AND Geburt=$gb";
                    check.Parameters.AddWithValue("$vn", vn);
                    check.Parameters.AddWithValue("$nn", nn);
                    check.Parameters.AddWithValue("$gb", gb);
                    if (check.ExecuteScalar() != null)
                    { uebersprungen++; LogMatool($"  Bereits vorhanden: {vn} {nn}"); continue; }

                    // Term and type are derived from the contract text; the contract text itself
                    // is not stored.
                    var (vlaufzeit, typ) = ParseVertrag(Zelle(ws, row, "VERTRAG"));

                    string ebStr = Zelle(ws, row, "EB STRASSE");
                    string ebPlz = Zelle(ws, row, "EB PLZ");
                    string ebOrt = Zelle(ws, row, "EB ORT");
                    // The guardian address is built only when a street is set: street S, postal
                    // code P and town T give "S, P T", and a street alone gives "S," because the
                    // trailing blanks are trimmed.
                    string ebAdr = string.IsNullOrEmpty(ebStr) ? "" : $"{ebStr}, {ebPlz} {ebOrt}".Trim();

                    try
                    {
                        using var ins = conn.CreateCommand();
                        // No Id column is given, so the target assigns one; the fee goes in as the
                        // cell's displayed text.
                        ins.CommandText = @"INSERT INTO Mitglieder
                            (Vorname, Nachname, Geburt, Typ, Strasse, Plz, Ort,
                             Telefon, Email, Status, VBeginn, VLaufzeit, VPreis,
                             ErzVorname, ErzNachname, ErzAdresse)
                            VALUES ($vn,$nn,$gb,$tp,$st,$plz,$ot,$tel,$em,'aktiv',$vb,$vl,$vp,$evn,$enn,$ea)";
                        ins.Parameters.AddWithValue("$vn", vn);
                        ins.Parameters.AddWithValue("$nn", nn);
                        ins.Parameters.AddWithValue("$gb", gb);
                        ins.Parameters.AddWithValue("$tp", typ);
                        ins.Parameters.AddWithValue("$st", Zelle(ws, row, "MITGLIED-STRASSE"));
                        ins.Parameters.AddWithValue("$plz", Zelle(ws, row, "MITGLIED-PLZ"));
                        ins.Parameters.AddWithValue("$ot", Zelle(ws, row, "MITGLIED-ORT"));
                        ins.Parameters.AddWithValue("$tel", TelefonZusammen(ws, row));
                        ins.Parameters.AddWithValue("$em", Zelle(ws, row, "MITGLIED-E-MAIL"));
                        ins.Parameters.AddWithValue("$vb", ParseDatum(Zelle(ws, row, "VERTRAGSBEGINN")));
                        ins.Parameters.AddWithValue("$vl", vlaufzeit);
                        ins.Parameters.AddWithValue("$vp", Zelle(ws, row, "BEITRAG"));
                        ins.Parameters.AddWithValue("$evn", Zelle(ws, row, "EB VORNAME"));
                        ins.Parameters.AddWithValue("$enn", Zelle(ws, row, "EB NACHNAME"));
                        ins.Parameters.AddWithValue("$ea", ebAdr);
                        ins.ExecuteNonQuery();
                        importiert++;
                        LogMatool($"  {vn} {nn}");
                    }
                    catch (Exception ex) { fehler++; LogMatool($"  FEHLER {vn} {nn}: {ex.Message}"); }
                }
                LogMatool("");
                // The skipped count splits into rows without names and duplicates: uebersprungen
                // minus ohneNamen is the number of duplicates.
                LogMatool($"=== Fertig: {importiert} importiert, {uebersprungen} uebersprungen (davon {ohneNamen} ohne Vor-/Nachnamen, {uebersprungen - ohneNamen} bereits vorhanden), {fehler} Fehler ===");
                MessageBox.Show($"Matool-Import abgeschlossen!\n{importiert} importiert, {uebersprungen} uebersprungen, {fehler} Fehler",
                    "Erfolg", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogMatool("FEHLER: " + ex.Message);
                MessageBox.Show("Fehler beim Import: " + ex.Message, "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { Overlay.Verstecken(); }
        }

        /// <summary>
        /// Setting DialogResult closes the window, which WPF only allows when the window was opened
        /// with ShowDialog.
        /// </summary>
        private void BtnSchliessen_Click(object sender, RoutedEventArgs e)
            => DialogResult = true;

        /// <summary>
        /// One grid row: Spalte and Beispiel raise PropertyChanged so the combo selection and
        /// sample cell update when code sets them; Feld is set once when the row is created and
        /// does not notify.
        /// </summary>
        public class ZuordnungZeile : INotifyPropertyChanged
        {
            public string Feld { get; set; } = "";
            public string Beschreibung { get; set; } = "";
            /// <summary>
            /// Starts at the sentinel, so a field that detection did not find shows as not
            /// imported.
            /// </summary>
            private string _spalte = KeineSpalte;
            public string Spalte { get => _spalte; set { _spalte = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Spalte))); } }
            private string _beispiel = "";
            public string Beispiel { get => _beispiel; set { _beispiel = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Beispiel))); } }
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
