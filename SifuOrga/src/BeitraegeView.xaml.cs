/*
 * Shows the monthly fee status of active members for a chosen month and year, and writes payments
 * and exports to the SQLite file at DatenbankService.DbPfad. Laden does the main work: it reads
 * the members, joins them with the Beitragszahlungen rows for a year-month key, computes the
 * totals and rebuilds _alleZeilen, which Filtern then narrows into the list. The combo boxes, the
 * refresh button and the dialogs all end by calling Laden again, so _monat, _jahr and _filter are
 * the state every step reads. Marking a fee as paid upserts a cash row, records the fee check and
 * reports the member to LernplattformSyncService. The SEPA export is shown only when the school
 * profile enables it; it builds a pain.008 XML string from open fees of members with a mandate and
 * saves it through a file dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public partial class BeitraegeView : UserControl
    {
        /// <summary>
        /// Holds every row of the loaded month, paid or not; Filtern builds the visible list from
        /// it, so changing the filter needs no new database query.
        /// </summary>
        private List<BeitragZeile> _alleZeilen = new List<BeitragZeile>();
        /// <summary>
        /// The view starts on the same month (1 to 12) and year that AktuellerBeitragsMonat
        /// reports.
        /// </summary>
        private int _monat = DatenbankService.AktuellerBeitragsMonat().monat;
        private int _jahr = DatenbankService.AktuellerBeitragsMonat().jahr;
        /// <summary>
        /// Compared against the Content text of the filter combo items, so it must keep the exact
        /// spellings "Alle", "Offen" and "Bezahlt".
        /// </summary>
        private string _filter = "Alle";

        /// <summary>
        /// Named controls exist only after InitializeComponent, and the table must exist before
        /// Laden queries it, so this order matters. Setting the combo selections in
        /// MonatJahrFuellen raises SelectionChanged, which already calls Laden, so loading runs
        /// more than once while the view is built.
        /// </summary>
        public BeitraegeView()
        {
            InitializeComponent();
            TabelleAnlegen();
            MonatJahrFuellen();
            Laden();
            // SEPA-Button sichtbarkeit setzen
            SepaButtonSichtbarkeitSetzen();
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS makes this safe to call on every start. The UNIQUE pair on
        /// MitgliedId and Monat allows at most one row per member and month, and the ON CONFLICT
        /// upsert in BtnBezahlt_Click depends on it. Monat holds the same year-month text that
        /// Laden builds.
        /// </summary>
        internal static void TabelleAnlegen()
        {
            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Beitragszahlungen (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    MitgliedId INTEGER NOT NULL,
                    MitgliedName TEXT NOT NULL,
                    Monat TEXT NOT NULL,
                    Betrag REAL NOT NULL,
                    Bezahlt INTEGER DEFAULT 0,
                    Zahlungsart TEXT DEFAULT 'überweisung',
                    Notiz TEXT DEFAULT '',
                    BezahltAm TEXT DEFAULT '',
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime')),
                    UNIQUE(MitgliedId, Monat)
                )";
            cmd.ExecuteNonQuery();
        }

        private void MonatJahrFuellen()
        {
            CmbMonat.Items.Clear();
            string[] monate = { "Januar", "Februar", "März", "April", "Mai",
                "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember" };
            foreach (var m in monate) CmbMonat.Items.Add(m);
            // Month numbers run from 1 to 12 and indexes from 0, so month 3 selects index 2,
            // "März".
            CmbMonat.SelectedIndex = _monat - 1;

            CmbJahr.Items.Clear();
            // Offers two years back and one ahead of the starting year; for a start year J the
            // list runs J-2, J-1, J, J+1.
            for (int j = _jahr - 2; j <= _jahr + 1; j++) CmbJahr.Items.Add(j);
            // Items are boxed ints, which is why CmbJahr_SelectionChanged pattern-matches on int.
            CmbJahr.SelectedItem = _jahr;
        }

        private void Laden()
        {
            // The month is padded to two digits, so month 3 gives a key ending in "-03". This text
            // must match Beitragszahlungen.Monat exactly, or no stored payment is found.
            string monatKey = $"{_jahr}-{_monat:D2}";

            // Alle aktiven Mitglieder mit Vertragspreis
            var mitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle");

            // Bestehende Beitragseinträge für diesen Monat
            var eintraege = new Dictionary<int, (bool Bezahlt, string Notiz)>();
            using (var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT MitgliedId, Bezahlt, Notiz FROM Beitragszahlungen WHERE Monat=$m";
                cmd.Parameters.AddWithValue("$m", monatKey);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    eintraege[r.GetInt32(0)] = (r.GetInt32(1) == 1, r.IsDBNull(2) ? "" : r.GetString(2));
            }

            _alleZeilen = new List<BeitragZeile>();
            double summeSoll = 0, summeEingegangen = 0;

            foreach (var m in mitglieder)
            {
                bool hatPreis = false;
                double vertragspreis = 0;

                if (!string.IsNullOrEmpty(m.VPreis))
                {
                    // A decimal comma is turned into a point before parsing with the invariant
                    // culture, so "49,90" becomes 49.9. If parsing fails, the value stays 0.
                    double.TryParse(m.VPreis.Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out vertragspreis);
                    // Zero, a negative value or a text that will not parse all count as having no
                    // price.
                    hatPreis = vertragspreis > 0;
                }

                // Members without a usable price still get a row, so the member count includes
                // them. They add nothing to the totals, and their note says whether the price is
                // missing or cannot be read.
                if (!hatPreis)
                {
                    // Mit OhneBeitrag-Flag anzeigen (nicht in Summe)
                    _alleZeilen.Add(new BeitragZeile
                    {
                        MitgliedId = m.Id,
                        Name = m.Nachname + ", " + m.Vorname,
                        Typ = m.Typ,
                        Beitrag = 0,
                        Monat = monatKey,
                        Bezahlt = false,
                        Notiz = string.IsNullOrEmpty(m.VPreis) ? "Kein Vertragspreis hinterlegt" : $"Vertragspreis \"{m.VPreis}\" ungültig",
                        OhneBeitrag = true
                    });
                    continue;
                }
// A member who has a row that is not marked paid, or who has no row at all, counts as open for
// this month.
bool bezahlt = eintraege.ContainsKey(m.Id) && eintraege[m.Id].Bezahlt;
                string notiz = eintraege.ContainsKey(m.Id) ? eintraege[m.Id].Notiz : "";

                // Only members with a valid price add to the expected total, and the received
                // total grows only for paid rows. Open is shown as the difference of the two.
                summeSoll += vertragspreis;
                if (bezahlt) summeEingegangen += vertragspreis;

                _alleZeilen.Add(new BeitragZeile
                {
                    MitgliedId = m.Id,
                    Name = m.Nachname + ", " + m.Vorname,
                    Typ = m.Typ,
                    Beitrag = vertragspreis,
                    Monat = monatKey,
                    Bezahlt = bezahlt,
                    Notiz = notiz
                });
            }

            // Sorts by the display text "Nachname, Vorname", so the list is ordered by last name
            // first.
            _alleZeilen = _alleZeilen.OrderBy(z => z.Name).ToList();

            // F2 formats with the current culture, and the Replace turns a decimal point into a
            // comma. For example 120.5 becomes "120.50 EUR" and then "120,50 EUR".
            TxtSoll.Text = $"{summeSoll:F2} EUR".Replace(".", ",");
            TxtEingegangen.Text = $"{summeEingegangen:F2} EUR".Replace(".", ",");
            TxtOffen.Text = $"{summeSoll - summeEingegangen:F2} EUR".Replace(".", ",");
            TxtAktive.Text = _alleZeilen.Count.ToString();
            LetzterAbgleichAnzeigen();

            Filtern();
        }

        private void LetzterAbgleichAnzeigen()
        {
            var abgleich = DatenbankService.LetzterBeitragsAbgleichLesen();
            TxtLetzterAbgleich.Text = string.IsNullOrEmpty(abgleich)
                ? "Noch keine Beitragsprüfung vermerkt"
                : "Letzter Abgleich: " + abgleich;
        }

        private void BtnAbgleichBestaetigt_Click(object sender, RoutedEventArgs e)
        {
            // Stores today as the date of the last check, reports it to the learning platform, and
            // then rereads it so the label shows the stored value.
            DatenbankService.LetzterBeitragsAbgleichAufHeuteSetzen();
            LernplattformSyncService.LetzterAbgleichMelden();
            LetzterAbgleichAnzeigen();
        }

        private void Filtern()
        {
            // The filter combo selects its first item while InitializeComponent runs and raises
            // this handler before BeitraegeList has been assigned, so it returns early in that
            // case.
            if (BeitraegeList == null) return;
            // Rows without a price are never paid, so they appear under "Offen" and "Alle" but not
            // under "Bezahlt".
            var anzeigen = _alleZeilen.Where(z =>
                _filter == "Alle" ||
                (_filter == "Offen" && !z.Bezahlt) ||
                (_filter == "Bezahlt" && z.Bezahlt)).ToList();

            BeitraegeList.ItemsSource = anzeigen;
        }

        private void CmbMonat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _monat = CmbMonat.SelectedIndex + 1;
            Laden();
        }

        private void CmbJahr_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match skips a null selection, for example while items are being cleared.
            if (CmbJahr.SelectedItem is int j) { _jahr = j; Laden(); }
        }

        private void CmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Falls back to "Alle" if nothing is selected or the item has no content.
            _filter = (CmbFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
            Filtern();
        }

        private void BtnAktualisieren_Click(object sender, RoutedEventArgs e)
        {
            Laden();
        }

        private void BtnBezahlt_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Each row's button carries its BeitragZeile in Tag through the {Binding} in the
            // template.
            var zeile = btn?.Tag as BeitragZeile;
            if (zeile == null) return;

            string monatKey = $"{_jahr}-{_monat:D2}";

            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // Inserts a cash payment for the member and month, or updates the existing row if that
            // pair is already there. On an update only Bezahlt, Zahlungsart and BezahltAm change,
            // so the stored Betrag, MitgliedName and Notiz keep their earlier values.
            cmd.CommandText = @"INSERT INTO Beitragszahlungen 
                (MitgliedId, MitgliedName, Monat, Betrag, Bezahlt, Zahlungsart, BezahltAm)
                VALUES ($mid, $mn, $mo, $b, 1, 'bar', $ba)
                ON CONFLICT(MitgliedId, Monat) DO UPDATE SET 
                Bezahlt=1, Zahlungsart='bar', BezahltAm=$ba";
            cmd.Parameters.AddWithValue("$mid", zeile.MitgliedId);
            cmd.Parameters.AddWithValue("$mn", zeile.Name);
            cmd.Parameters.AddWithValue("$mo", monatKey);
            cmd.Parameters.AddWithValue("$b", zeile.Beitrag);
            // BezahltAm is stored as day.month.year text, unlike the year-month key in Monat.
            cmd.Parameters.AddWithValue("$ba", DateTime.Now.ToString("dd.MM.yyyy"));
            cmd.ExecuteNonQuery();

            // Marking any fee as paid also counts as a fee check for today.
            DatenbankService.LetzterBeitragsAbgleichAufHeuteSetzen();
            LernplattformSyncService.LetzterAbgleichMelden();

            // Lernplattform-Account freischalten/aktualisieren
            var mitglied = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                .FirstOrDefault(mg => mg.Id == zeile.MitgliedId);
            // The member is looked up again through MitgliederLaden with "Alle" instead of "aktiv"
            // and matched by Id. If no member matches, nothing is sent to the platform.
            if (mitglied != null) LernplattformSyncService.ZugangUndGradMelden(mitglied);

            // Rereads everything, so the totals and the filtered list show the new payment.
            Laden(); // Refresh
        }

        private void BtnBarzahlung_Click(object sender, RoutedEventArgs e)
        {
            var win = new BarzahlungWindow(_monat, _jahr);
            // The list is reloaded only when the dialog closes with a true result.
            if (win.ShowDialog() == true) Laden();
        }

        private void BtnVerlauf_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var zeile = btn?.Tag as BeitragZeile;
            if (zeile == null) return;
            // Owner ties the history dialog to the window that holds this view. When it returns
            // true, the member's status is reported again and the month is reloaded.
            var win = new ZahlungshistorieWindow(zeile.MitgliedId, zeile.Name) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true)
            {
                var mitglied = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                    .FirstOrDefault(mg => mg.Id == zeile.MitgliedId);
                if (mitglied != null) LernplattformSyncService.ZugangUndGradMelden(mitglied);
                Laden();
            }
        }

        // ─── SEPA-XML-Export ─────────────────────────────────────────────

        private void SepaButtonSichtbarkeitSetzen()
        {
            try
            {
                using var con = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                con.Open();
                // Spalte anlegen falls nicht vorhanden
                try
                {
                    var alter = con.CreateCommand();
                    // Adds the SepaAktiv column to older databases. If the column already exists
                    // the statement throws, and the empty catch below swallows that, so this runs
                    // harmlessly on every start.
                    alter.CommandText = "ALTER TABLE Schulprofil ADD COLUMN SepaAktiv INTEGER DEFAULT 0";
                    alter.ExecuteNonQuery();
                }
                catch { } // schon vorhanden
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT SepaAktiv FROM Schulprofil WHERE Id=1";
                var val = cmd.ExecuteScalar();
                // ExecuteScalar gives null when there is no profile row with Id 1, and a NULL
                // column becomes DBNull, whose text is empty. Only "1" or "True" turns the export
                // on.
                bool aktiv = val != null && (val.ToString() == "1" || val.ToString() == "True");
                if (BtnSepaXml != null)
                    BtnSepaXml.Visibility = aktiv ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { } // falls Schulprofil nicht existiert — Button versteckt lassen
        }

        private void BtnSepaXml_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Schulprofil lesen
                string glIban = "", glName = "", glBic = "", glGlaeubigerID = "";
                using (var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
                {
                    con.Open();
                    var cmd = con.CreateCommand();
                    // The four columns go by position into glName, glIban, glBic and
                    // glGlaeubigerID.
                    cmd.CommandText = "SELECT Schulname, Iban, Bic, SepaGlaeubigerID FROM Schulprofil WHERE Id=1";
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        glName = r.IsDBNull(0) ? "" : r.GetString(0);
                        glIban = r.IsDBNull(1) ? "" : r.GetString(1);
                        glBic = r.IsDBNull(2) ? "" : r.GetString(2);
                        glGlaeubigerID = r.IsDBNull(3) ? "" : r.GetString(3);
                    }
                }

                // Only the creditor ID is checked before export. Empty name, IBAN or BIC values
                // pass through into the XML as they are.
                if (string.IsNullOrEmpty(glGlaeubigerID))
                {
                    MessageBox.Show("Bitte zuerst die Gläubiger-ID im Schulprofil hinterlegen.",
                        "SEPA", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Offene Beiträge mit SEPA-Mandat laden
                string monatKey = $"{_jahr}-{_monat:D2}";
                var positionen = new List<(int mitgliedId, string vorname, string nachname,
                    string iban, string bic, string kontoinhaber, string mandatsRef,
                    (string datum, string sequenz, double betrag) mandat)>();

                using (var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
                {
                    con.Open();
                    var cmd = con.CreateCommand();
                    // Chooses active members with an IBAN and a mandate flag whose fee for this
                    // month is not marked paid, including those with no payment row yet. A NULL
                    // SepaIban fails the != '' test in SQL, so such members are left out as well.
                    cmd.CommandText = @"SELECT m.Id, m.Vorname, m.Nachname, m.SepaIban, m.SepaBic,
                        m.SepaKontoinhaber, m.SepaMandatsRef, m.SepaMandatsDatum, m.SepaLastschriftart,
                        m.VPreis
                        FROM Mitglieder m
                        WHERE m.SepaIban != '' AND m.SepaMandatVorhanden = 1
                        AND m.Status = 'aktiv'
                        AND NOT EXISTS (
                            SELECT 1 FROM Beitragszahlungen bz
                            WHERE bz.MitgliedId = m.Id AND bz.Monat = $mo AND bz.Bezahlt = 1
                        )";
                    cmd.Parameters.AddWithValue("$mo", monatKey);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var iban = r.IsDBNull(3) ? "" : r.GetString(3);
                        // A NULL price becomes "0" and is parsed like in Laden. Members whose
                        // price does not parse or is not above zero get no debit.
                        var vpreis = r.IsDBNull(9) ? "0" : r.GetString(9);
                        var vpreisD = double.TryParse(vpreis.Replace(",", "."), System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out double bDir) ? bDir : 0;
                        if (vpreisD <= 0) continue;
                        positionen.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1),
                            r.IsDBNull(2) ? "" : r.GetString(2), iban,
                            r.IsDBNull(4) ? "" : r.GetString(4),
                            r.IsDBNull(5) ? "" : r.GetString(5),
                            r.IsDBNull(6) ? "" : r.GetString(6),
                            ((r.IsDBNull(7) ? "" : r.GetString(7)),
                             (r.IsDBNull(8) ? "RCUR" : r.GetString(8)),
                             vpreisD)));
                    }
                }

                if (!positionen.Any())
                {
                    MessageBox.Show("Keine offenen Beiträge mit gültigem SEPA-Mandat gefunden.",
                        "SEPA", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var xml = ErzeugeSepaPain008(positionen, glGlaeubigerID, glName, glIban, glBic, monatKey);
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "SEPA-XML speichern",
                    Filter = "XML-Dateien|*.xml",
                    FileName = $"SEPA_Lastschrift_{monatKey}.xml"
                };
                if (dlg.ShowDialog() == true)
                {
                    // The text is written as UTF-8 to match the encoding declared in its XML
                    // header. Exporting changes no Beitragszahlungen rows, so these fees still
                    // count as open in the list.
                    File.WriteAllText(dlg.FileName, xml, System.Text.Encoding.UTF8);
                    MessageBox.Show($"SEPA-XML erfolgreich gespeichert!\n{positionen.Count} Lastschriften, Gesamtbetrag: {positionen.Sum(p => p.mandat.betrag):F2} EUR",
                        "SEPA exportiert", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Erzeugen der SEPA-XML:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string ErzeugeSepaPain008(
            List<(int mitgliedId, string vorname, string nachname, string iban, string bic, string kontoinhaber, string mandatsRef, (string datum, string sequenz, double betrag) mandat)> positionen,
            string glaeubigerID, string glName, string glIban, string glBic, string monat)
        {
            // Pain.008.003.02 — minimal
            string msgId = $"SIFU{DateTime.Now:yyyyMMddHHmmss}";
            string erstelltAm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            // The requested collection date is five calendar days after today, written as
            // year-month-day.
            string coll = DateTime.Today.AddDays(5).ToString("yyyy-MM-dd");
            // The same count and sum go into the control fields of both the group header and the
            // payment block.
            double gesamt = positionen.Sum(p => p.mandat.betrag);
            int anzahl = positionen.Count;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.008.003.02\">");
            sb.AppendLine("  <CstmrDrctDbtInitn>");
            sb.AppendLine("    <GrpHdr>");
            sb.AppendLine($"      <MsgId>{msgId}</MsgId>");
            sb.AppendLine($"      <CreDtTm>{erstelltAm}</CreDtTm>");
            sb.AppendLine($"      <NbOfTxs>{anzahl}</NbOfTxs>");
            sb.AppendLine($"      <CtrlSum>{gesamt.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}</CtrlSum>");
            sb.AppendLine("      <InitgPty>");
            // Free text is run through SecurityElement.Escape so characters such as & and < do not
            // break the XML.
            sb.AppendLine($"        <Nm>{System.Security.SecurityElement.Escape(glName)}</Nm>");
            sb.AppendLine("      </InitgPty>");
            sb.AppendLine("    </GrpHdr>");
            sb.AppendLine("    <PmtInf>");
            sb.AppendLine($"      <PmtInfId>PMT{msgId}</PmtInfId>");
            sb.AppendLine("      <PmtMtd>DD</PmtMtd>");
            sb.AppendLine($"      <NbOfTxs>{anzahl}</NbOfTxs>");
            sb.AppendLine($"      <CtrlSum>{gesamt.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}</CtrlSum>");
            sb.AppendLine("      <PmtTpInf>");
            sb.AppendLine("        <SvcLvl><Cd>SEPA</Cd></SvcLvl>");
            sb.AppendLine("        <LclInstrm><Cd>CORE</Cd></LclInstrm>");
            // All transactions share one payment block with service level SEPA, instrument CORE
            // and sequence type RCUR.
            sb.AppendLine("        <SeqTp>RCUR</SeqTp>");
            sb.AppendLine("      </PmtTpInf>");
            sb.AppendLine($"      <ReqdColltnDt>{coll}</ReqdColltnDt>");
            sb.AppendLine("      <Cdtr>");
            sb.AppendLine($"        <Nm>{System.Security.SecurityElement.Escape(glName)}</Nm>");
            sb.AppendLine("      </Cdtr>");
            sb.AppendLine("      <CdtrAcct>");
            // Spaces are removed from the IBAN, so "AB12 3456" becomes "AB123456".
            string glIbanBereinigt = glIban.Replace(" ", "");
            sb.AppendLine($"        <Id><IBAN>{glIbanBereinigt}</IBAN></Id>");
            sb.AppendLine("      </CdtrAcct>");
            sb.AppendLine("      <CdtrAgt>");
            sb.AppendLine($"        <FinInstnId><BIC>{glBic}</BIC></FinInstnId>");
            sb.AppendLine("      </CdtrAgt>");
            // The creditor ID from the school profile goes in unescaped under the scheme name
            // SEPA.
            sb.AppendLine($"      <CdtrSchmeId><Id><PrvtId><Othr><Id>{glaeubigerID}</Id><SchmeNm><Prtry>SEPA</Prtry></SchmeNm></Othr></PrvtId></Id></CdtrSchmeId>");

            foreach (var pos in positionen)
            {
                // The member Id is padded to six digits, so member 42 gives "BEITRAG-000042-"
                // followed by the month key.
                string endToEnd = $"BEITRAG-{pos.mitgliedId:D6}-{monat}";
                // The account holder is used as the debtor name; if it is empty, first and last
                // name joined by a space are used instead.
                string dbtrName = System.Security.SecurityElement.Escape(
                    string.IsNullOrEmpty(pos.kontoinhaber) ? pos.vorname + " " + pos.nachname : pos.kontoinhaber);
                // A missing mandate signature date is replaced by today's date.
                string mandatsDatum = string.IsNullOrEmpty(pos.mandat.datum) ? DateTime.Today.ToString("yyyy-MM-dd") : pos.mandat.datum;
                // The remittance text is the word "Beitrag", the month key and the member's name,
                // escaped for XML.
                string verwendungszweck = System.Security.SecurityElement.Escape($"Beitrag {monat} {pos.vorname} {pos.nachname}");

                sb.AppendLine("      <DrctDbtTxInf>");
                sb.AppendLine($"        <PmtId><EndToEndId>{endToEnd}</EndToEndId></PmtId>");
                sb.AppendLine($"        <InstdAmt Ccy=\"EUR\">{pos.mandat.betrag.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}</InstdAmt>");
                sb.AppendLine("        <DrctDbtTx>");
                sb.AppendLine("          <MndtRltdInf>");
                sb.AppendLine($"            <MndtId>{System.Security.SecurityElement.Escape(pos.mandatsRef)}</MndtId>");
                sb.AppendLine($"            <DtOfSgntr>{mandatsDatum}</DtOfSgntr>");
                sb.AppendLine("          </MndtRltdInf>");
                sb.AppendLine("        </DrctDbtTx>");
                sb.AppendLine("        <DbtrAgt>");
                // The debtor BIC and the IBAN below are written without escaping; only spaces are
                // stripped from the IBAN.
                sb.AppendLine($"          <FinInstnId><BIC>{pos.bic}</BIC></FinInstnId>");
                sb.AppendLine("        </DbtrAgt>");
                sb.AppendLine("        <Dbtr>");
                sb.AppendLine($"          <Nm>{dbtrName}</Nm>");
                sb.AppendLine("        </Dbtr>");
                sb.AppendLine("        <DbtrAcct>");
                string dbtrIban = pos.iban.Replace(" ", "");
                sb.AppendLine($"          <Id><IBAN>{dbtrIban}</IBAN></Id>");
                sb.AppendLine("        </DbtrAcct>");
                sb.AppendLine($"        <RmtInf><Ustrd>{verwendungszweck}</Ustrd></RmtInf>");
                sb.AppendLine("      </DrctDbtTxInf>");
            }

            sb.AppendLine("    </PmtInf>");
            sb.AppendLine("  </CstmrDrctDbtInitn>");
            sb.AppendLine("</Document>");

            return sb.ToString();
        }
    }
}
