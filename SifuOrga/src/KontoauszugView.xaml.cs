/*
 * Imports bank statement files into SQLite, assigns incoming transfers to members and shows the
 * stored transactions in a filterable grid. The constructor creates the tables, fills the
 * statement dropdown and then loads rows. An import flows from the chosen path through the CSV or
 * PDF parser, which both return a list plus a period text, into ImportDurchfuehren.
 * ImportDurchfuehren stores the statement and every row whose hash is not yet present, then runs
 * AutoZuordnen on that statement. The fields _alleTransaktionen, _aktuellerAuszug and _filter are
 * shared by TransaktionenLaden, Filtern and KpisAktualisieren, and _geladen keeps selection events
 * from loading too early. The delete and repair buttons also rewrite rows in Beitragszahlungen, so
 * they undo or rebuild what AutoZuordnen booked.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SifuOrga;

public partial class KontoauszugView : UserControl
{
    /// <summary>
    /// Cache of the rows last read for the selected statement. Filtern and KpisAktualisieren work
    /// only on this list, so changing the filter never touches the database.
    /// </summary>
    List<Transaktion> _alleTransaktionen = new();
    /// <summary>
    /// An empty string means all statements, which matches the empty Tag of the first dropdown
    /// entry.
    /// </summary>
    string _aktuellerAuszug = "";
    /// <summary>
    /// Holds the Content text of the selected filter item, and Filtern compares it literally, so
    /// the item texts in the XAML and the strings in Filtern must stay identical.
    /// </summary>
    string _filter = "Alle";
    /// <summary>
    /// Stays false until the dropdown has been filled, so selection-changed events raised during
    /// InitializeComponent and the first AuszuegeNachladen do not start a load.
    /// </summary>
    bool _geladen = false;

    public KontoauszugView()
    {
        // The order below matters: the tables must exist before AuszuegeNachladen queries
        // KontoAuszuege, and the flag is set only after the dropdown has been filled.
        InitializeComponent();
        TabellenAnlegen();
        AuszuegeNachladen();
        _geladen = true;
        // TransaktionenLaden returns at once while _geladen is false, so the flag has to be set
        // before this call.
        TransaktionenLaden();
    }

    // ── Tabellen anlegen ──────────────────────────────────────────
    internal static void TabellenAnlegen()
    {
        // Creates all three tables if they are absent, so this can run on every start.
        // KontoTransaktionen refers to its statement only through the AuszugId text, with no
        // foreign key. MitgliedId 0 means unassigned. The UNIQUE(Suchbegriff, MitgliedId) pair is
        // the conflict target that the upsert in MappingSpeichern depends on.
        using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS KontoTransaktionen (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AuszugId TEXT NOT NULL,
                    Datum TEXT NOT NULL,
                    Typ TEXT DEFAULT '',
                    Absender TEXT DEFAULT '',
                    Verwendungszweck TEXT DEFAULT '',
                    Betrag REAL NOT NULL,
                    MitgliedId INTEGER DEFAULT 0,
                    MitgliedName TEXT DEFAULT '',
                    Monat TEXT DEFAULT '',
                    DuplikatHash TEXT DEFAULT '',
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
                );
                CREATE TABLE IF NOT EXISTS KontoAuszuege (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AuszugId TEXT UNIQUE NOT NULL,
                    Dateiname TEXT NOT NULL,
                    Zeitraum TEXT DEFAULT '',
                    ImportiertAm TEXT DEFAULT (datetime('now','localtime')),
                    AnzahlTransaktionen INTEGER DEFAULT 0
                );
                CREATE TABLE IF NOT EXISTS AbsenderMappings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Suchbegriff TEXT NOT NULL,
                    MitgliedId INTEGER NOT NULL,
                    MitgliedName TEXT NOT NULL,
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime')),
                    AnzahlVerwendet INTEGER DEFAULT 1,
                    UNIQUE(Suchbegriff, MitgliedId)
                );";
        // The command text holds several CREATE statements, and they run together in this one
        // call.
        cmd.ExecuteNonQuery();
        try
        {
            // This index serves the per-row hash lookup during import. An error here is swallowed,
            // so startup continues without it.
            var ix = con.CreateCommand();
            ix.CommandText = "CREATE INDEX IF NOT EXISTS idx_konto_hash ON KontoTransaktionen(DuplikatHash)";
            ix.ExecuteNonQuery();
        }
        catch { }
        // Spalten nachrüsten falls noch nicht vorhanden
        foreach (var alter in new[] { "ALTER TABLE KontoTransaktionen ADD COLUMN Typ TEXT DEFAULT ''",
                                              "ALTER TABLE KontoTransaktionen ADD COLUMN DuplikatHash TEXT DEFAULT ''",
                                              "ALTER TABLE KontoAuszuege ADD COLUMN Zeitraum TEXT DEFAULT ''" })
        {
            // These ALTERs add columns to databases created before the columns existed. When a
            // column is already there, SQLite raises a duplicate-column error, which is swallowed,
            // so repeated runs leave the schema unchanged.
            try
            {
                var altCmd = con.CreateCommand();
                altCmd.CommandText = alter;
                altCmd.ExecuteNonQuery();
            }
            catch { }
        }
    }

    // ── Duplikat-Hash berechnen ───────────────────────────────────
    static string BuchungsHash(string datum, double betrag, string absender, string verwendung)
    {
        // Builds the key text from the trimmed date, the amount with two decimals in the current
        // culture, the lowercased sender cut to 50 characters and the purpose cut to 80, joined by
        // "|". For example, amount 49.5 becomes "49,50" under a German culture and "49.50" under
        // the invariant culture.
        var roh = $"{datum.Trim()}|{betrag:F2}|{absender.Trim().ToLower()[..Math.Min(50, absender.Trim().Length)]}|{verwendung.Trim().ToLower()[..Math.Min(80, verwendung.Trim().Length)]}";
        uint h = 0;
        // Polynomial rolling hash with multiplier 31, where uint arithmetic wraps on overflow.
        // Unlike string.GetHashCode, which is randomized per process in .NET, this gives the same
        // value in every run, and rows stored earlier are compared against it.
        foreach (char c in roh) h = 31 * h + c;
        // Produces text such as "bh_1f3a9c_57": the hash in hex followed by the length of the key
        // text, which tells keys with equal hashes but different lengths apart.
        return $"bh_{Math.Abs((int)h):x}_{roh.Length}";
    }

    // ── Auszüge im Dropdown ───────────────────────────────────────
    void AuszuegeNachladen()
    {
        // Rebuilds the dropdown with the newest import first, behind a leading "all statements"
        // entry.
        using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        con.Open();
        var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT AuszugId, Dateiname, ImportiertAm, Zeitraum FROM KontoAuszuege ORDER BY ImportiertAm DESC";
        CmbAuszug.Items.Clear();
        CmbAuszug.Items.Add(new ComboBoxItem { Content = "— Alle Auszüge —", Tag = "" });
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            // Zeitraum can be NULL in rows created before the column was added.
            string zeitraum = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
            string label = rdr.GetString(1);
            if (!string.IsNullOrEmpty(zeitraum))
                label += $" [{zeitraum}]";
            else
                label += $" ({rdr.GetString(2)[..10]})";
            // The Tag carries the AuszugId, which deletion, the post-import selection and
            // CmbAuszug_SelectionChanged read back.
            CmbAuszug.Items.Add(new ComboBoxItem { Content = label, Tag = rdr.GetString(0) });
        }
        // This assignment raises SelectionChanged. After construction, that resets the view to all
        // statements and reloads.
        CmbAuszug.SelectedIndex = 0;
    }

    /// <summary>
    /// Resets dues paid through this statement, then deletes its transactions, then the statement
    /// row. The dues reset has to come first because it reads the transaction rows that the DELETE
    /// removes.
    /// </summary>
    void BtnAuszugLoeschen_Click(object sender, RoutedEventArgs e)
    {
        var auszugId = (CmbAuszug.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        // The "all statements" entry has an empty Tag and is refused, so a mass delete is never
        // possible here.
        if (string.IsNullOrEmpty(auszugId))
        {
            MessageBox.Show("Bitte zuerst einen Auszug auswählen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Auszug '{(CmbAuszug.SelectedItem as ComboBoxItem)?.Content}' und alle zugehörigen Transaktionen löschen?\n\nBereits gebuchte Beitragszahlungen werden ebenfalls zurückgesetzt.",
            "Auszug löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        con.Open();
        // Beitragszahlungen rückgängig machen die über diesen Auszug bezahlt wurden
        var sel = con.CreateCommand();
        // Only assigned rows can have marked a dues month as paid, so unassigned rows are not
        // read.
        sel.CommandText = "SELECT Id, MitgliedId, Monat FROM KontoTransaktionen WHERE AuszugId=$aid AND MitgliedId > 0";
        sel.Parameters.AddWithValue("$aid", auszugId);
        using var rdr = sel.ExecuteReader();
        while (rdr.Read())
        {
            int mid = rdr.GetInt32(1);
            string monat = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
            // Without a month there is no dues row to match, so the row is skipped.
            if (!string.IsNullOrEmpty(monat))
            {
                var reset = con.CreateCommand();
                // Only months marked as paid by transfer are reset, in either spelling, so cash or
                // other payment types in the same month stay untouched.
                reset.CommandText = @"UPDATE Beitragszahlungen SET Bezahlt=0, BezahltAm='', Zahlungsart=''
                        WHERE MitgliedId=$mid AND Monat=$mo AND (Zahlungsart='Überweisung' OR Zahlungsart='überweisung')";
                reset.Parameters.AddWithValue("$mid", mid);
                reset.Parameters.AddWithValue("$mo", monat);
                reset.ExecuteNonQuery();
            }
        }
        rdr.Close();

        var del = con.CreateCommand();
        del.CommandText = "DELETE FROM KontoTransaktionen WHERE AuszugId=$aid";
        del.Parameters.AddWithValue("$aid", auszugId);
        del.ExecuteNonQuery();

        var delA = con.CreateCommand();
        delA.CommandText = "DELETE FROM KontoAuszuege WHERE AuszugId=$aid";
        delA.Parameters.AddWithValue("$aid", auszugId);
        delA.ExecuteNonQuery();

        MessageBox.Show("Auszug wurde gelöscht.", "Gelöscht", MessageBoxButton.OK, MessageBoxImage.Information);
        // Rebuilding the dropdown selects the "all" entry again, and its SelectionChanged already
        // reloads; the call after it reloads once more.
        AuszuegeNachladen();
        TransaktionenLaden();
    }

    // ── PDF auswählen ─────────────────────────────────────────────
    void BtnPdfAuswaehlen_Click(object sender, RoutedEventArgs e)
    {
        // The combined first filter entry lets PDF and CSV files both show by default.
        var dlg = new OpenFileDialog
        {
            Title = "Kontoauszug auswählen (PDF oder CSV)",
            Filter = "Kontoauszug|*.pdf;*.csv|PDF-Dateien|*.pdf|CSV-Dateien (Vivid)|*.csv"
        };
        // Only the path is kept here. The import reads the file later from this text box.
        if (dlg.ShowDialog() == true)
            TxtPdfPfad.Text = dlg.FileName;
    }

    // ── PDF importieren ───────────────────────────────────────────
    async void BtnImportieren_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(TxtPdfPfad.Text) || !File.Exists(TxtPdfPfad.Text))
        {
            MessageBox.Show("Bitte zuerst eine Datei auswählen.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The extension is lowercased so that ".PDF" or ".CSV" select the same parser.
        var ext = System.IO.Path.GetExtension(TxtPdfPfad.Text).ToLower();
        var pfad = TxtPdfPfad.Text;

        Overlay.Zeigen("Kontoauszug wird importiert...", "Bitte warten");
        try
        {
            // Overlay kurz anzeigen lassen, bevor geparst wird
            await Task.Run(() => System.Threading.Thread.Sleep(50));

            (List<Transaktion> trans, string zeitraum) ergebnis;
            // The file extension alone chooses the parser, and both parsers return the same tuple
            // shape.
            if      (ext == ".csv") ergebnis = CsvParsenVivid(pfad);
            else if (ext == ".pdf") ergebnis = PdfParsen(pfad);
            else
            {
                MessageBox.Show("Nur PDF- und CSV-Dateien werden unterstützt.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // This return happens inside the try, so the finally block still hides the
                // overlay.
                return;
            }
            ImportDurchfuehren(ergebnis);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Fehler beim Importieren: {ex.Message}", "Fehler",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions from the parsers.
            Overlay.Verstecken();
        }
    }

    /// <summary>
    /// Turns parsed rows into stored rows: it writes one statement row, inserts every row whose
    /// hash is new, auto-assigns, and then reports the counts in the status line.
    /// </summary>
    void ImportDurchfuehren((List<Transaktion> trans, string zeitraum) ergebnis)
    {
        var (trans, zeitraum) = ergebnis;

        if (trans.Count == 0)
        {
            MessageBox.Show("Keine Transaktionen gefunden.\n\nBitte prüfen Sie das Dateiformat.",
                "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The id is "AZ-" followed by the local time down to the second. It becomes the UNIQUE key
        // in KontoAuszuege and the link from each transaction.
        var auszugId = $"AZ-{DateTime.Now:yyyyMMddHHmmss}";
        // The file name comes from the text box, which still holds the path that was parsed.
        var dateiname = System.IO.Path.GetFileName(TxtPdfPfad.Text);

        // Monatsreferenz aus Zeitraum-String extrahieren (erstes "MM.JJJJ")
        var buchungsMonat = "";
        if (!string.IsNullOrEmpty(zeitraum))
        {
            // Takes the first two-digit group followed by a dot and four digits. In a period of
            // the form "dd.MM.yyyy – dd.MM.yyyy", the day is skipped because only two digits
            // follow its dot, so the match is the start date's month and the result is "yyyy-MM".
            var startMonat = Regex.Match(zeitraum, @"(\d{2})\.(\d{4})");
            if (startMonat.Success)
                buchungsMonat = $"{startMonat.Groups[2].Value}-{startMonat.Groups[1].Value}";
        }
        // Fallback: Monat aus erstem Transaktionsdatum
        if (string.IsNullOrEmpty(buchungsMonat) && trans.Count > 0)
        {
            // The date is expected as dd.MM.yyyy, so characters 6–9 are the year and 3–4 the
            // month, again giving "yyyy-MM".
            var d = trans[0].Datum;
            if (d.Length >= 10)
                try { buchungsMonat = $"{d.Substring(6, 4)}-{d.Substring(3, 2)}"; } catch { }
        }

        try
        {
            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();

            // Auszug speichern
            var aCmd = con.CreateCommand();
            // AnzahlTransaktionen stores the parsed count, which includes rows that the hash check
            // below skips.
            aCmd.CommandText = "INSERT OR IGNORE INTO KontoAuszuege (AuszugId, Dateiname, Zeitraum, AnzahlTransaktionen) VALUES ($id, $dn, $zr, $anz)";
            aCmd.Parameters.AddWithValue("$id", auszugId);
            aCmd.Parameters.AddWithValue("$dn", dateiname);
            aCmd.Parameters.AddWithValue("$zr", zeitraum);
            aCmd.Parameters.AddWithValue("$anz", trans.Count);
            aCmd.ExecuteNonQuery();

            // Transaktionen speichern
            int neu = 0, ueberspringen = 0, neuEingang = 0;
            foreach (var t in trans)
            {
                // Duplikat-Check: gleiche Buchung schon vorhanden?
                var hash = BuchungsHash(t.Datum, t.Betrag, t.Absender, t.Verwendungszweck);
                var dupCmd = con.CreateCommand();
                dupCmd.CommandText = "SELECT COUNT(*) FROM KontoTransaktionen WHERE DuplikatHash=$h";
                dupCmd.Parameters.AddWithValue("$h", hash);
                var existiert = Convert.ToInt32(dupCmd.ExecuteScalar() ?? 0);
                if (existiert > 0) { ueberspringen++; continue; }

                var tCmd = con.CreateCommand();
                // MitgliedId and Monat take their defaults of 0 and '', which marks the row as
                // unassigned for AutoZuordnen.
                tCmd.CommandText = @"INSERT INTO KontoTransaktionen
                    (AuszugId, Datum, Typ, Absender, Verwendungszweck, Betrag, DuplikatHash)
                    VALUES ($aid, $d, $typ, $abs, $vwz, $b, $hash)";
                tCmd.Parameters.AddWithValue("$aid", auszugId);
                tCmd.Parameters.AddWithValue("$d", t.Datum);
                tCmd.Parameters.AddWithValue("$typ", t.Typ);
                tCmd.Parameters.AddWithValue("$abs", t.Absender);
                tCmd.Parameters.AddWithValue("$vwz", t.Verwendungszweck);
                tCmd.Parameters.AddWithValue("$b", t.Betrag);
                tCmd.Parameters.AddWithValue("$hash", hash);
                tCmd.ExecuteNonQuery();
                neu++;
                if (t.Betrag > 0) neuEingang++;
            }

            // Automatisches Matching — mit Monatsreferenz als Fallback
            var auto = AutoZuordnen(auszugId, buchungsMonat, con);
            var offen = neuEingang - auto;

            // Rebuilding resets the selection to "all". The loop below then selects the new
            // statement, and that selection change loads its rows.
            AuszuegeNachladen();

            // Neu importierten Auszug im Dropdown auswählen
            for (int i = 1; i < CmbAuszug.Items.Count; i++)
            {
                var item = CmbAuszug.Items[i] as ComboBoxItem;
                if (item?.Tag?.ToString() == auszugId) { CmbAuszug.SelectedIndex = i; break; }
            }

            // The text is built with line breaks and then joined into a single line with " | "
            // separators for the status line.
            TxtImportStatus.Text = ($"✓ {neu} Transaktionen importiert" +
                (ueberspringen > 0 ? $" ({ueberspringen} Duplikate übersprungen)" : "") + "\n" +
                $"✓ {auto} automatisch zugeordnet\n" +
                (offen > 0 ? $"⚠ {offen} offen — bitte manuell zuordnen (Doppelklick)" : "✓ Alle zugeordnet!"))
                .Replace("\n", "  |  ");
            TxtImportStatus.Visibility = Visibility.Visible;

            // Changing the index raises CmbFilter_SelectionChanged, which filters the old cache.
            // TransaktionenLaden below then reloads from the database.
            if (offen > 0) CmbFilter.SelectedIndex = 1; // Filter auf "Nicht zugeordnet"

            // Also covers the case where the selection above did not change and so raised no
            // event.
            TransaktionenLaden();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Fehler beim Importieren: {ex.Message}", "Fehler",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Vivid Bank CSV Parser ────────────────────────────────────
    (List<Transaktion> trans, string zeitraum) CsvParsenVivid(string pfad)
    {
        // Reads columns by position: date, counterparty, reference, amount. The header check only
        // confirms that these names occur, not their order.
        var trans = new List<Transaktion>();
        var zeitraum = "";

        var lines = File.ReadAllLines(pfad, System.Text.Encoding.UTF8);
        // With fewer than two lines there is no data row, and the caller reports that no
        // transactions were found.
        if (lines.Length < 2) return (trans, zeitraum);

        // Header prüfen
        var hdr = lines[0].ToLower();
        // The header is lowercased first, so the column names match in any letter case.
        if (!hdr.Contains("completed date") || !hdr.Contains("counterparty name")
            || !hdr.Contains("reference") || !hdr.Contains("payment amount"))
        {
            MessageBox.Show("Das CSV-Format wird nicht erkannt.\nErwartet wird der Vivid Bank Export.",
                "Falsches Format", MessageBoxButton.OK, MessageBoxImage.Warning);
            // After this warning the caller also shows its "no transactions" message, because the
            // list is empty.
            return (trans, zeitraum);
        }

        DateTime? minDatum = null, maxDatum = null;

        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // CSV-Zeile korrekt parsen (Felder können Kommas enthalten, daher in Anführungszeichen)
            var felder = CsvZeileSplittern(line);
            // Rows with fewer than four fields, and below them rows with an unreadable date or
            // amount, are skipped without notice.
            if (felder.Count < 4) continue;

            var datumRaw = felder[0].Trim();
            var absender = felder[1].Trim();
            var verwendung = felder[2].Trim();
            var betragRaw = felder[3].Trim();

            // Datum parsen: DD.MM.YYYY
            if (!DateTime.TryParseExact(datumRaw, "dd.MM.yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var datum))
                continue;

            // Betrag parsen: kann negativ oder positiv sein
            if (!double.TryParse(betragRaw,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var betrag))
                continue;

            // Zeitraum verfolgen
            if (minDatum == null || datum < minDatum) minDatum = datum;
            // The earliest and latest dates form the period text at the end.
            if (maxDatum == null || datum > maxDatum) maxDatum = datum;

            // The sign decides the type, and zero counts as incoming. Outgoing rows are kept here
            // and stored as well.
            var typ = betrag >= 0
                ? "Eingehende Überweisung"
                : "Ausgehende Überweisung";

            trans.Add(new Transaktion
            {
                Datum = datum.ToString("dd.MM.yyyy"),
                Typ = typ,
                Absender = absender,
                Verwendungszweck = verwendung,
                Betrag = betrag
            });
        }

        // The format "dd.MM.yyyy – dd.MM.yyyy", with an en dash, matches the PDF fallback, so
        // ImportDurchfuehren reads the month from either source the same way.
        if (minDatum != null && maxDatum != null)
            zeitraum = $"{minDatum:dd.MM.yyyy} – {maxDatum:dd.MM.yyyy}";

        return (trans, zeitraum);
    }

    // Hilfsmethode: CSV-Zeile korrekt splitten (Felder in Anführungszeichen)
    static List<string> CsvZeileSplittern(string line)
    {
        // Splits on commas outside quotes, and inside quotes a doubled quote becomes one literal
        // quote. For example, a,"b,c",d gives a | b,c | d, and "x ""y""" gives x "y". Fields are
        // not trimmed here.
        var felder = new List<string>();
        bool inAnf = false;
        var aktuell = new System.Text.StringBuilder();
        for (int k = 0; k < line.Length; k++)
        {
            char c = line[k];
            if (c == '"')
            {
                // The look-ahead consumes the second quote of a pair. A single quote only toggles
                // the quoted state and is not added to the field.
                if (inAnf && k + 1 < line.Length && line[k + 1] == '"') { aktuell.Append('"'); k++; }
                else inAnf = !inAnf;
            }
            else if (c == ',' && !inAnf)
            {
                felder.Add(aktuell.ToString());
                aktuell.Clear();
            }
            else aktuell.Append(c);
        }
        // The last field has no comma after it, so it is added after the loop. An empty line
        // therefore yields one empty field, and a trailing comma yields a trailing empty field.
        felder.Add(aktuell.ToString());
        return felder;
    }

    // ── PDF Parser (liefert Transaktionen + Zeitraum) ─────────────
    // Gibt ein Tuple zurück: (Liste der Buchungen, Zeitraum-String)
    // Bevorzugt Python-Parser, Fallback auf C# iTextSharp
    (List<Transaktion> trans, string zeitraum) PdfParsen(string pfad)
    {
        // Versuch 1: Python-Script
        var scriptPfad = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SifuOrga", "parse_kontoauszug.py");
        // The script lives under the common application data folder in SifuOrga. When it is
        // present the external parser is used, otherwise iTextSharp.
        if (File.Exists(scriptPfad))
            return PdfParsenPython(pfad, scriptPfad);

        // Fallback: C# Parser (iTextSharp)
        return PdfParsenFallback(pfad);
    }

    (List<Transaktion> trans, string zeitraum) PdfParsenPython(string pfad, string scriptPfad)
    {
        // Runs the script with both paths quoted and expects JSON on stdout: a "zeitraum" string
        // and a "transaktionen" array whose items have datum, typ, absender, verwendung and
        // betrag. Any failure here falls back to the iTextSharp parser.
        var trans = new List<Transaktion>();
        var zeitraum = "";

        try
        {
            // Python aufrufen
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "python",
                Arguments = $"\"{scriptPfad}\" \"{pfad}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            System.Diagnostics.Process? gestartet;
            try { gestartet = System.Diagnostics.Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception) { gestartet = null; }
            using var proc = gestartet ?? System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "python3",
                Arguments = $"\"{scriptPfad}\" \"{pfad}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            })!;

            // The whole of stdout is read before WaitForExit, so the child never waits on a full
            // output pipe while this side waits for the exit.
            var fehlerTask = proc.StandardError.ReadToEndAsync();
            var jsonOutput = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            if (string.IsNullOrEmpty(jsonOutput))
                return PdfParsenFallback(pfad);

            // Malformed JSON throws, and the catch below then switches to the iTextSharp parser.
            using var doc = JsonDocument.Parse(jsonOutput);
            var root = doc.RootElement;

            zeitraum = root.TryGetProperty("zeitraum", out var z) ? z.GetString() ?? "" : "";

            if (root.TryGetProperty("transaktionen", out var ts))
                foreach (var t in ts.EnumerateArray())
                {
                    // ToString returns the raw JSON text, so both 12.5 and "12.5" give 12.5. An
                    // unparseable or missing value leaves betrag at 0, because TryParse sets it to
                    // 0 on failure.
                    var betrStr = t.TryGetProperty("betrag", out var b) ? b.ToString() : "0";
                    double.TryParse(betrStr,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var betrag);

                    // Missing properties become empty strings. Rows from the script are not
                    // filtered by sign or type, unlike in PdfParsenFallback.
                    trans.Add(new Transaktion
                    {
                        Datum = t.TryGetProperty("datum", out var d) ? d.GetString() ?? "" : "",
                        Typ = t.TryGetProperty("typ", out var tp) ? tp.GetString() ?? "" : "",
                        Absender = t.TryGetProperty("absender", out var a) ? a.GetString() ?? "" : "",
                        Verwendungszweck = t.TryGetProperty("verwendung", out var v) ? v.GetString() ?? "" : "",
                        Betrag = betrag
                    });
                }

            return (trans, zeitraum);
        }
        catch
        {
            return PdfParsenFallback(pfad);
        }
    }

    // ── Fallback: C# PDF-Parser (iTextSharp) ──────────────────────
    // Buchungszeilen beginnen mit Datum, Typ, Betrag und Saldo in EUR.
    // Absender ("Von …") und Verwendungszweck folgen in den Zeilen danach.
    (List<Transaktion> trans, string zeitraum) PdfParsenFallback(string pfad)
    {
        // Extracts the text of all pages, finds the period and the booking lines, and then reads
        // sender and purpose from the lines between one booking and the next. Only incoming
        // bookings are returned.
        var trans = new List<Transaktion>();
        var zeitraum = "";

        var reader = new iTextSharp.text.pdf.PdfReader(pfad);
        var text = "";
        try
        {
            // iTextSharp numbers pages from 1, so the loop runs up to and including NumberOfPages.
            for (int seite = 1; seite <= reader.NumberOfPages; seite++)
                text += iTextSharp.text.pdf.parser.PdfTextExtractor.GetTextFromPage(reader, seite) + "\n";
        }
        finally
        {
            reader.Close();
        }

        // Lines are trimmed and blank lines dropped, so every index below refers to this compacted
        // array.
        var zeilen = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

        // Zeitraum suchen: "TT.MM.JJJJ – TT.MM.JJJJ"
        var zeitraumRx = new Regex(@"(\d{2}\.\d{2}\.\d{4})\s*[—–-]\s*(\d{2}\.\d{2}\.\d{4})");
        // The first line that holds a date range wins. The hyphen, en dash or em dash found there
        // is normalised to an en dash.
        foreach (var zeile in zeilen)
        {
            var m = zeitraumRx.Match(zeile);
            if (m.Success)
            {
                zeitraum = $"{m.Groups[1].Value} – {m.Groups[2].Value}";
                break;
            }
        }

        // A booking line needs the date, one of the listed types, an amount in German format with
        // an optional minus, "EUR", a balance and "EUR" again. The balance is matched but not
        // captured.
        var buchungRx = new Regex(@"^(\d{2}\.\d{2}\.\d{4})\s+(Eingehende Überweisung|Ausgehende Überweisung|Gutschrift|Lastschrift|Entgelt|Kartenzahlung|Dauerauftrag|SEPA)\s+(-?\d{1,3}(?:\.\d{3})*,\d{2})\s+EUR\s+\d{1,3}(?:\.\d{3})*,\d{2}\s+EUR");
        // IBAN-, BIC- und Referenzzeilen werden übersprungen
        var ignorierRx = new Regex(@"^[A-Z]{2}\d{2}|^\d+\s+[A-Z]{4,}$|^[A-Z]{6,}XXX$|^\d+\s+[A-Z]+\d+[A-Z]+$");

        var buchungen = new List<(int zeile, string datum, string typ, double betrag)>();
        for (int i = 0; i < zeilen.Length; i++)
        {
            var m = buchungRx.Match(zeilen[i]);
            // Converts German format by dropping the thousand dots and turning the comma into a
            // point, so "1.234,56" becomes "1234.56" and then 1234.56, and "-12,00" becomes -12.
            if (m.Success && double.TryParse(m.Groups[3].Value.Replace(".", "").Replace(",", "."),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var betrag))
                buchungen.Add((i, m.Groups[1].Value, m.Groups[2].Value, betrag));
        }

        for (int b = 0; b < buchungen.Count; b++)
        {
            var (zeile, datum, typ, betrag) = buchungen[b];
            // Nur Eingänge übernehmen
            if (betrag <= 0
                || typ.StartsWith("Ausgehende", StringComparison.OrdinalIgnoreCase)
                || typ.Equals("Lastschrift", StringComparison.OrdinalIgnoreCase))
                continue;

            // A booking's detail lines run up to the next booking line, or to the end of the text
            // for the last one.
            int ende = b + 1 < buchungen.Count ? buchungen[b + 1].zeile : zeilen.Length;
            var absender = "";
            var verwendung = "";
            for (int j = zeile + 1; j < ende; j++)
            {
                var l = zeilen[j];
                if (ignorierRx.IsMatch(l)) continue;
                // An "An " line names the recipient of an outgoing transfer, so the search stops
                // and the sender stays empty.
                if (l.StartsWith("An ", StringComparison.OrdinalIgnoreCase)) break;
                if (!l.StartsWith("Von ", StringComparison.OrdinalIgnoreCase)) continue;

                // The first four characters are "Von ", so the rest of the line is the sender.
                absender = l.Substring(4).Trim();
                // The purpose is the first following line that is not ignored, and only if it is
                // not itself a booking line. Only that one line is taken.
                for (int k = j + 1; k < ende; k++)
                {
                    if (ignorierRx.IsMatch(zeilen[k])) continue;
                    if (!buchungRx.IsMatch(zeilen[k])) verwendung = zeilen[k];
                    break;
                }
                break;
            }

            // Bookings without a "Von " line are still added, with an empty sender and purpose.
            trans.Add(new Transaktion
            {
                Datum = datum,
                Typ = typ,
                Absender = absender.Trim(),
                Verwendungszweck = verwendung.Trim(),
                Betrag = betrag
            });
        }

        return (trans, zeitraum);
    }

    // ── Name normalisieren ────────────────────────────────────────
    static string NormName(string s) =>
        (s ?? "").ToLower()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Replace("-", " ").Replace("_", " ")
            .Trim();

    // Trefferwert, wie gut der Name eines Mitglieds im Text vorkommt
    static int ScoreMatch(string text, Mitglied m)
    {
        // Tiers: 100 for the full name in either order, 90 for both parts anywhere, 60 for the
        // surname alone if longer than three characters, 40 for the first name alone under the
        // same length rule. The checks use Contains, so a name also matches inside a longer word.
        var t = NormName(text);
        var vn = NormName(m.Vorname);
        var nn = NormName(m.Nachname);
        // "vorname nachname" oder "nachname vorname"
        var vollName1 = $"{vn} {nn}";
        var vollName2 = $"{nn} {vn}";
        if (t.Contains(vollName1)) return 100;
        if (t.Contains(vollName2)) return 100;
        // Nachname und Vorname einzeln enthalten
        if (t.Contains(nn) && t.Contains(vn)) return 90;
        // Nachname allein (mind. 4 Zeichen)
        if (t.Contains(nn) && nn.Length > 3) return 60;
        // Vorname allein (mind. 4 Zeichen)
        if (t.Contains(vn) && vn.Length > 3) return 40;
        return 0;
    }

    // ── Automatisches Matching ────────────────────────────────────
    static string MonatAusTransaktionsdatum(string datum) =>
        DatenbankService.MonatFuerZahlungsdatum(datum);

    /// <summary>
    /// For each unassigned incoming row of the statement, it tries the learned mappings first and
    /// then name scoring. It stores the chosen member and month and marks that month's dues as paid
    /// by transfer. The return value is the number of rows assigned.
    /// </summary>
    int AutoZuordnen(string auszugId, string monatFallback, SqliteConnection con)
    {
        // Alle Mitglieder laden
        var mitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle");
        // Mappings laden
        var mappings = MappingsLaden(con);

        int zugeordnet = 0;

        // Alle nicht zugeordneten Transaktionen holen
        var cmd = con.CreateCommand();
        // Only this statement's unassigned rows with a positive amount are candidates.
        cmd.CommandText = "SELECT Id, Absender, Verwendungszweck, Datum, Betrag FROM KontoTransaktionen WHERE AuszugId=$aid AND MitgliedId=0 AND Betrag > 0";
        cmd.Parameters.AddWithValue("$aid", auszugId);
        var offen = new List<(int id, string absender, string vwz, string datum, double betrag)>();
        // The rows are copied into a list first, so no reader is open while the UPDATE and INSERT
        // statements below run on the same connection.
        using (var rdr = cmd.ExecuteReader())
            while (rdr.Read())
                offen.Add((rdr.GetInt32(0), rdr.GetString(1), rdr.GetString(2), rdr.GetString(3), rdr.GetDouble(4)));

        foreach (var tx in offen)
        {
            // Sender and purpose are joined so that a mapping term can match in either one.
            var suchText = tx.absender + " " + tx.vwz;
            Mitglied? gefunden = null;

            // 1. Gespeicherte Mappings prüfen
            foreach (var (suchb, mid, _) in mappings)
            {
                if (NormName(suchText).Contains(NormName(suchb)))
                {
                    gefunden = mitglieder.FirstOrDefault(m => m.Id == mid);
                    // Each hit raises the counter, which moves this term further forward on later
                    // imports.
                    if (gefunden != null) { MappingVerwendungErhoehen(con, suchb, mid); break; }
                }
            }

            // 2. Normalisiertes Namensmatching (Vorname + Nachname)
            if (gefunden == null)
            {
                int bestScore = 0;
                Mitglied? best = null;
                foreach (var m in mitglieder)
                {
                    // Sender and purpose are scored separately and the higher score counts.
                    // Because of the strict greater-than, a tie keeps the member that came first
                    // in the list.
                    int score = Math.Max(ScoreMatch(tx.absender, m), ScoreMatch(tx.vwz, m));
                    if (score > bestScore) { bestScore = score; best = m; }
                }
                // The threshold of 60 means a first-name-only match (40) never assigns. At least
                // the surname of more than three characters must appear.
                if (bestScore >= 60) gefunden = best;
            }

            // 3. Zuordnung speichern
            if (gefunden != null)
            {
                // Monat aus dem Transaktionsdatum ableiten; monatFallback nur,
                // wenn sich daraus kein Monat ermitteln lässt.
                var buchungsMonat = MonatAusTransaktionsdatum(tx.datum);
                // The row's own booking date decides the month. The statement-level month is used
                // only when the date gives none.
                if (string.IsNullOrEmpty(buchungsMonat))
                    buchungsMonat = monatFallback;

                var upd = con.CreateCommand();
                upd.CommandText = "UPDATE KontoTransaktionen SET MitgliedId=$mid, MitgliedName=$mn, Monat=$mo WHERE Id=$id";
                upd.Parameters.AddWithValue("$mid", gefunden.Id);
                // MitgliedName is stored as "Nachname, Vorname", and the dues row below uses the
                // same form.
                upd.Parameters.AddWithValue("$mn", $"{gefunden.Nachname}, {gefunden.Vorname}");
                upd.Parameters.AddWithValue("$mo", buchungsMonat);
                upd.Parameters.AddWithValue("$id", tx.id);
                upd.ExecuteNonQuery();

                // Beitragszahlung im Buchungsmonat anlegen bzw. als per
                // Überweisung bezahlt markieren
                if (!string.IsNullOrEmpty(buchungsMonat))
                {
                    var bzCmd = con.CreateCommand();
                    // The upsert needs a unique index on (MitgliedId, Monat) in Beitragszahlungen.
                    // On conflict the existing Betrag is kept, so a second transfer in the same
                    // month does not change the amount.
                    bzCmd.CommandText = @"INSERT INTO Beitragszahlungen (MitgliedId, MitgliedName, Monat, Betrag, Bezahlt, Zahlungsart, BezahltAm)
                        VALUES ($mid, $mn, $mo, $b, 1, 'Überweisung', $ba)
                        ON CONFLICT(MitgliedId, Monat) DO UPDATE SET Bezahlt=1, Zahlungsart='Überweisung', BezahltAm=$ba";
                    bzCmd.Parameters.AddWithValue("$mid", gefunden.Id);
                    bzCmd.Parameters.AddWithValue("$mn", $"{gefunden.Nachname}, {gefunden.Vorname}");
                    bzCmd.Parameters.AddWithValue("$mo", buchungsMonat);
                    bzCmd.Parameters.AddWithValue("$b", tx.betrag);
                    // BezahltAm is the day of the import, not the booking date of the transfer.
                    bzCmd.Parameters.AddWithValue("$ba", DateTime.Now.ToString("dd.MM.yyyy"));
                    bzCmd.ExecuteNonQuery();
                }

                zugeordnet++;
            }
        }

        return zugeordnet;
    }

    List<(string suchbegriff, int memberId, string memberName)> MappingsLaden(SqliteConnection con)
    {
        var list = new List<(string, int, string)>();
        var cmd = con.CreateCommand();
        // The descending order of AnzahlVerwendet sets the order in which AutoZuordnen tries the
        // terms.
        cmd.CommandText = "SELECT Suchbegriff, MitgliedId, MitgliedName FROM AbsenderMappings ORDER BY AnzahlVerwendet DESC";
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) list.Add((rdr.GetString(0), rdr.GetInt32(1), rdr.GetString(2)));
        return list;
    }

    // ── Mapping speichern ─────────────────────────────────────────
    public static void MappingSpeichern(string suchbegriff, int mitgliedId, string mitgliedName)
    {
        // Stores the term trimmed and lowercased. Saving the same term for the same member again
        // only raises AnzahlVerwendet, and the first stored MitgliedName is kept. Matching later
        // goes through NormName on both sides.
        using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        con.Open();
        var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO AbsenderMappings (Suchbegriff, MitgliedId, MitgliedName)
                    VALUES ($s, $mid, $mn)
                    ON CONFLICT(Suchbegriff, MitgliedId) DO UPDATE SET AnzahlVerwendet = AnzahlVerwendet + 1";
        cmd.Parameters.AddWithValue("$s", suchbegriff.Trim().ToLower());
        cmd.Parameters.AddWithValue("$mid", mitgliedId);
        cmd.Parameters.AddWithValue("$mn", mitgliedName);
        cmd.ExecuteNonQuery();
    }

    static void MappingVerwendungErhoehen(SqliteConnection con, string suchbegriff, int mitgliedId)
    {
        // The term must equal the stored text exactly, so callers pass it as it was read from the
        // table. It runs on the caller's open connection.
        var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE AbsenderMappings SET AnzahlVerwendet = AnzahlVerwendet + 1 WHERE Suchbegriff=$s AND MitgliedId=$mid";
        cmd.Parameters.AddWithValue("$s", suchbegriff);
        cmd.Parameters.AddWithValue("$mid", mitgliedId);
        cmd.ExecuteNonQuery();
    }

    // ── Anzahl offener nicht zugeordneter Transaktionen ───────────
    public static int OffeneTransaktionenPruefen()
    {
        try
        {
            // Counts unassigned incoming rows across all statements. Any error, such as a missing
            // table, yields 0.
            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM KontoTransaktionen WHERE MitgliedId=0 AND Betrag > 0";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    // ── Doppelklick → manuell zuordnen ────────────────────────────
    void TransaktionenGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Nothing happens unless a row is selected, for example after a double-click on the
        // header.
        if (TransaktionenGrid.SelectedItem is not Transaktion t) return;

        // Dialog für manuelle Zuordnung
        var dlg = new TransaktionZuordnenWindow(t);
        // The dialog does the assignment itself, and the grid is reloaded only when it closes with
        // a true result.
        if (dlg.ShowDialog() == true)
            TransaktionenLaden();
    }

    // ── Monate für bereits gebuchte Transaktionen korrigieren ─────
    void BtnMonateReparieren_Click(object sender, RoutedEventArgs e)
    {
        // Recomputes the month of every assigned incoming row from its own date, updates the rows
        // whose month differs, and then rebuilds the transfer dues of the affected members from
        // their transactions.
        using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        con.Open();

        // Alle bereits zugeordneten Transaktionen holen
        var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT Id, MitgliedId, MitgliedName, Datum, Betrag, Monat
                            FROM KontoTransaktionen WHERE MitgliedId > 0 AND Betrag > 0";
        var alle = new List<(int id, int mitgliedId, string name, string datum, double betrag, string monatAlt)>();
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                alle.Add((r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3),
                          r.GetDouble(4), r.IsDBNull(5) ? "" : r.GetString(5)));

        // Korrigierte Monate ermitteln
        var korrigiert = alle
            .Select(t => (t.id, t.mitgliedId, t.name, t.datum, t.betrag, t.monatAlt,
                          monatNeu: MonatAusTransaktionsdatum(t.datum)))
            .Where(t => !string.IsNullOrEmpty(t.monatNeu) && t.monatNeu != t.monatAlt)
            .ToList();

        if (korrigiert.Count == 0)
        {
            MessageBox.Show("Alle zugeordneten Transaktionen sind bereits im korrekten Monat gebucht.\nEs gab nichts zu reparieren.",
                "Monate prüfen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The confirmation lists at most ten rows, and the rest is given only as a count.
        var info = string.Join("\n", korrigiert.Take(10).Select(a =>
            $"• {a.name}: {a.monatAlt} → {a.monatNeu} ({a.betrag:F2} EUR, Buchung vom {a.datum})"));
        if (korrigiert.Count > 10) info += $"\n… und {korrigiert.Count - 10} weitere";

        var result = MessageBox.Show(
            $"{korrigiert.Count} Transaktion(en) wurden im falschen Monat gebucht (Batch-Monat statt eigenem Buchungsdatum) und werden korrigiert:\n\n{info}\n\nJetzt reparieren?",
            "Monate reparieren", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // Reparatur durchführen
        foreach (var t in korrigiert)
        {
            // KontoTransaktion aktualisieren
            var updCmd = con.CreateCommand();
            updCmd.CommandText = "UPDATE KontoTransaktionen SET Monat=$mo WHERE Id=$id";
            updCmd.Parameters.AddWithValue("$mo", t.monatNeu);
            updCmd.Parameters.AddWithValue("$id", t.id);
            updCmd.ExecuteNonQuery();
        }

        // Beitragszahlungen der betroffenen Mitglieder neu aufbauen:
        // alte Überweisungsbuchungen löschen, Monate neu anlegen
        var betroffeneMitglieder = korrigiert.Select(t => t.mitgliedId).Distinct().ToList();
        foreach (var mid in betroffeneMitglieder)
        {
            // Alle Überweisungs-Beitragszahlungen dieses Mitglieds löschen
            var delCmd = con.CreateCommand();
            // This removes every transfer-paid dues row of the member, not just the months that
            // changed. Afterwards only months backed by a transaction with a month are rebuilt.
            delCmd.CommandText = "DELETE FROM Beitragszahlungen WHERE MitgliedId=$mid AND Zahlungsart='Überweisung'";
            delCmd.Parameters.AddWithValue("$mid", mid);
            delCmd.ExecuteNonQuery();

            // Neu anlegen aus allen Transaktionen dieses Mitglieds
            var txCmd = con.CreateCommand();
            // One row per month: the amounts of all of the member's transfers in that month are
            // added, so 30 and 20 give a dues Betrag of 50. The name comes from one of the grouped
            // rows.
            txCmd.CommandText = @"SELECT MitgliedName, Monat, SUM(Betrag) as Summe, MAX(Datum) as LetztesDatum
                    FROM KontoTransaktionen
                    WHERE MitgliedId=$mid AND Betrag > 0 AND Monat != ''
                    GROUP BY Monat";
            txCmd.Parameters.AddWithValue("$mid", mid);
            var monate = new List<(string name, string monat, double summe, string letztesDatum)>();
            using (var r = txCmd.ExecuteReader())
                while (r.Read())
                    monate.Add((r.GetString(0), r.GetString(1), r.GetDouble(2), r.GetString(3)));

            foreach (var m in monate)
            {
                var bzCmd = con.CreateCommand();
                // Unlike AutoZuordnen, this upsert also overwrites Betrag with the summed amount.
                bzCmd.CommandText = @"INSERT INTO Beitragszahlungen (MitgliedId, MitgliedName, Monat, Betrag, Bezahlt, Zahlungsart, BezahltAm)
                        VALUES ($mid, $mn, $mo, $b, 1, 'Überweisung', $ba)
                        ON CONFLICT(MitgliedId, Monat) DO UPDATE SET Bezahlt=1, Zahlungsart='Überweisung', Betrag=$b, BezahltAm=$ba";
                bzCmd.Parameters.AddWithValue("$mid", mid);
                bzCmd.Parameters.AddWithValue("$mn", m.name);
                bzCmd.Parameters.AddWithValue("$mo", m.monat);
                bzCmd.Parameters.AddWithValue("$b", m.summe);
                bzCmd.Parameters.AddWithValue("$ba", DateTime.Now.ToString("dd.MM.yyyy"));
                bzCmd.ExecuteNonQuery();
            }
        }

        MessageBox.Show($"✓ {korrigiert.Count} Transaktion(en) korrigiert, betroffene Mitglieder: {betroffeneMitglieder.Count}.\n\nBeitragscontrolling und Offene Posten zeigen jetzt die korrekten Monate.",
            "Reparatur abgeschlossen", MessageBoxButton.OK, MessageBoxImage.Information);
        TransaktionenLaden();
    }

    // ── Transaktionen laden ───────────────────────────────────────
    void TransaktionenLaden()
    {
        // The grid can still be null while InitializeComponent raises events, and _geladen blocks
        // loads until construction is done.
        if (!_geladen || TransaktionenGrid == null) return;
        using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        con.Open();
        var cmd = con.CreateCommand();
        // "WHERE 1=1" keeps the concatenation uniform. Only fixed text is spliced in, and the
        // statement id goes in as a parameter.
        var where = string.IsNullOrEmpty(_aktuellerAuszug) ? "WHERE 1=1" : "WHERE AuszugId=$aid";
        cmd.CommandText = @"SELECT Id, AuszugId, Datum, Typ, Absender, Verwendungszweck, Betrag, MitgliedId, MitgliedName, Monat FROM KontoTransaktionen " + where + " ORDER BY substr(Datum, 7, 4) || substr(Datum, 4, 2) || substr(Datum, 1, 2) DESC";
        if (!string.IsNullOrEmpty(_aktuellerAuszug))
            cmd.Parameters.AddWithValue("$aid", _aktuellerAuszug);

        // A new list replaces the cache, so filter and KPIs never mix rows from two loads.
        _alleTransaktionen = new();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            _alleTransaktionen.Add(new Transaktion
            {
                Id = rdr.GetInt32(0),
                AuszugId = rdr.GetString(1),
                Datum = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                Typ = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                Absender = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                Verwendungszweck = rdr.IsDBNull(5) ? "" : rdr.GetString(5),
                Betrag = rdr.IsDBNull(6) ? 0 : rdr.GetDouble(6),
                MitgliedId = rdr.IsDBNull(7) ? 0 : rdr.GetInt32(7),
                MitgliedName = rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                Monat = rdr.IsDBNull(9) ? "" : rdr.GetString(9)
            });
        }
        Filtern();
        KpisAktualisieren();
    }

    void Filtern()
    {
        if (TransaktionenGrid == null) return;
        // "Nicht zugeordnet" and "Nur Eingänge" require a positive amount, "Zugeordnet" does not.
        // A filter text that matches none of these shows an empty grid.
        var gefiltert = _alleTransaktionen.Where(t =>
            _filter == "Alle" ||
            (_filter == "Nicht zugeordnet" && t.MitgliedId == 0 && t.Betrag > 0) ||
            (_filter == "Zugeordnet" && t.MitgliedId > 0) ||
            (_filter == "Nur Eingänge" && t.Betrag > 0)
        ).ToList();
        // A fresh list is assigned each time, so the grid shows the new set without any change
        // notification.
        TransaktionenGrid.ItemsSource = gefiltert;
    }

    void KpisAktualisieren()
    {
        // The KPIs count the whole cache of the selected statement, independent of the grid
        // filter.
        TxtAnzahlTx.Text = _alleTransaktionen.Count(t => t.Betrag > 0).ToString();
        // F2 under an invariant culture gives "1234.50", which the Replace turns into "1234,50".
        // Under a German culture F2 already writes a comma, and since F2 has no thousands
        // separator the Replace changes nothing.
        TxtEingegangen.Text = $"{_alleTransaktionen.Where(t => t.Betrag > 0).Sum(t => t.Betrag):F2} EUR".Replace(".", ",");
        TxtNichtZugeordnet.Text = _alleTransaktionen.Count(t => t.MitgliedId == 0 && t.Betrag > 0).ToString();
        // Assigned rows are counted whatever their sign.
        TxtZugeordnet.Text = _alleTransaktionen.Count(t => t.MitgliedId > 0).ToString();
    }

    void CmbAuszug_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_geladen) return;
        // The "all" entry yields an empty id, which TransaktionenLaden treats as no statement
        // filter.
        _aktuellerAuszug = (CmbAuszug.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        TransaktionenLaden();
    }

    void CmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_geladen) return;
        // The item's display text is stored and later compared in Filtern, with "Alle" when
        // nothing is selected.
        _filter = (CmbFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
        Filtern();
    }
}
