/*
 * Fills a four-tab statistics view: member counts and expected fees, paid fees per month of one
 * year read straight from the SQLite file, active members' birthdays for a month, and trainer
 * assignments for a month or a whole year. The constructor fills every combo box first, then sets
 * _geladen and runs each loader once. After that, each combo handler reloads only its own tab. The
 * revenue and trainer filters are kept in fields, while the birthday tab reads its combo directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public partial class ListenView : UserControl
    {
        /// <summary>
        /// False while the combos are being filled, because setting SelectedIndex raises
        /// SelectionChanged. Handlers and loaders return early until the constructor sets it, so
        /// each list loads once with the final selections.
        /// </summary>
        private bool _geladen = false;
        private int _umsatzJahr = DateTime.Now.Year;
        private int _trainerJahr = DateTime.Now.Year;
        /// <summary>
        /// 1 to 12 for a month, or 0 for the whole of _trainerJahr; this matches the index of
        /// CmbTrainerMonat, whose entry 0 is Alle.
        /// </summary>
        private int _trainerMonat = DateTime.Now.Month;

        public ListenView()
        {
            InitializeComponent();
            JahresFuellen();
            MonateFuellen();
            TrainerFilterFuellen();
            _geladen = true;
            MitgliederLaden();
            UmsatzLaden();
            GeburtstageLaden();
            TrainerAuswertungLaden();
        }

        private void JahresFuellen()
        {
            CmbJahrUmsatz.Items.Clear();
            int aktJahr = DateTime.Now.Year;
            // Lists the current year and the four before it, newest first, so index 0 matches the
            // initial _umsatzJahr.
            for (int j = aktJahr; j >= aktJahr - 4; j--) CmbJahrUmsatz.Items.Add(j);
            CmbJahrUmsatz.SelectedIndex = 0;
        }

        private void MonateFuellen()
        {
            var monate = new[] { "Alle", "Januar", "Februar", "März", "April", "Mai", "Juni",
                "Juli", "August", "September", "Oktober", "November", "Dezember" };
            CmbGeburtstagMonat.Items.Clear();
            foreach (var m in monate) CmbGeburtstagMonat.Items.Add(m);
            // Entry 0 is Alle, so the month number doubles as the index: Month 5 selects Mai.
            CmbGeburtstagMonat.SelectedIndex = DateTime.Now.Month; // aktueller Monat
        }

        private void TrainerFilterFuellen()
        {
            // Monate
            var monate = new[] { "Alle", "Januar", "Februar", "März", "April", "Mai", "Juni",
                "Juli", "August", "September", "Oktober", "November", "Dezember" };
            CmbTrainerMonat.Items.Clear();
            foreach (var m in monate) CmbTrainerMonat.Items.Add(m);
            CmbTrainerMonat.SelectedIndex = DateTime.Now.Month; // aktueller Monat

            // Jahre
            CmbTrainerJahr.Items.Clear();
            for (int j = DateTime.Now.Year; j >= DateTime.Now.Year - 4; j--)
                CmbTrainerJahr.Items.Add(j);
            CmbTrainerJahr.SelectedIndex = 0; // aktuelles Jahr
        }

        private void MitgliederLaden()
        {
            var mitglieder = DatenbankService.MitgliederLaden("", "Alle", "Alle");
            var liste = new List<MitgliedStatistik>();

            // Gesamt counts every returned member whatever the status, while Kinder and Erwachsene
            // count only active ones, so together they fall short of Aktiv when Typ holds another
            // value.
            int gesamt = mitglieder.Count;
            int aktiv = 0, kinder = 0, erwachsene = 0, gekuendigt = 0;
            double sollUmsatz = 0;

            foreach (var m in mitglieder)
            {
                if (m.Status == "aktiv") aktiv++;
                if (m.Status == "aktiv" && m.Typ == "kind") kinder++;
                if (m.Status == "aktiv" && m.Typ == "erwachsen") erwachsene++;
                if (m.Status == "gekündigt") gekuendigt++;

                // The comma becomes a dot before an invariant parse, so 49,90 and 49.90 both give
                // 49.9; a null or unparseable price leaves beitrag at 0.
                double.TryParse(m.VPreis?.Replace(",", "."),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double beitrag);
                if (m.Status == "aktiv") sollUmsatz += beitrag;

                string beginn = "";
                if (DateTime.TryParse(m.VBeginn, out DateTime vb))
                    beginn = vb.ToString("dd.MM.yyyy");

                liste.Add(new MitgliedStatistik
                {
                    Name = m.Nachname + ", " + m.Vorname,
                    Typ = m.Typ,
                    Status = m.Status,
                    VBeginn = beginn,
                    VLaufzeit = string.IsNullOrEmpty(m.VLaufzeit) ? "" : m.VLaufzeit + " Monate",
                    Beitrag = beitrag,
                    Grad = m.Grad
                });
            }

            MitgliederGrid.ItemsSource = liste.OrderBy(s => s.Name).ToList();

            TxtGesamt.Text = gesamt.ToString();
            TxtAktiv.Text = aktiv.ToString();
            TxtKinder.Text = kinder.ToString();
            TxtErwachsene.Text = erwachsene.ToString();
            TxtGekuendigt.Text = gekuendigt.ToString();
            // The F2 output has its dot swapped for a comma. For example, three active members
            // paying 49.90, 39.90 and 59.90 give 149,70 EUR per month, 49,90 EUR average and
            // 1796,40 EUR per year.
            TxtSollUmsatz.Text = $"{sollUmsatz:F2} EUR".Replace(".", ",");
            TxtDurchschnittBeitrag.Text = aktiv > 0
                ? $"{(sollUmsatz / aktiv):F2} EUR".Replace(".", ",") : "0,00 EUR";
            TxtJahresSoll.Text = $"{(sollUmsatz * 12):F2} EUR".Replace(".", ",");
        }

        /// <summary>
        /// Sums the paid rows of Beitragszahlungen per Monat value of _umsatzJahr. Each month with
        /// at least one paid row becomes a grid row, and the year figures are added up from those
        /// rows.
        /// </summary>
        private void UmsatzLaden()
        {
            if (!_geladen || UmsatzGrid == null) return;
            var monatsliste = new List<UmsatzMonat>();
            double jahresumsatz = 0;
            int anzahlTx = 0;

            try
            {
                using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT Monat, SUM(Betrag), COUNT(*) FROM Beitragszahlungen
                    WHERE Bezahlt=1 AND Monat LIKE $jahr GROUP BY Monat ORDER BY Monat";
                // Monat is matched as text: year Y gives the pattern Y-%, which takes every Monat
                // value that starts with Y and a hyphen.
                cmd.Parameters.AddWithValue("$jahr", $"{_umsatzJahr}-%");
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    double einnahmen = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                    int anzahl = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                    jahresumsatz += einnahmen;
                    anzahlTx += anzahl;
                    monatsliste.Add(new UmsatzMonat
                    {
                        Monat = reader.GetString(0),
                        Einnahmen = einnahmen,
                        Anzahl = anzahl,
                        Beitraege = einnahmen // <- dieselbe Zahl wie Einnahmen!
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Umsatz konnte nicht geladen werden:\n" + ex.Message, "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            UmsatzGrid.ItemsSource = monatsliste;
            TxtJahresUmsatz.Text = $"{jahresumsatz:F2} EUR".Replace(".", ",");
            // Divides by the number of months that have paid rows, not by 12: three such months
            // totalling 900,00 EUR show 300,00 EUR.
            TxtMonatsschnitt.Text = monatsliste.Count > 0
                ? $"{(jahresumsatz / monatsliste.Count):F2} EUR".Replace(".", ",") : "0,00 EUR";
            TxtAnzahlTx.Text = anzahlTx.ToString();
        }

        private void GeburtstageLaden()
        {
            if (!_geladen || GeburtstageGrid == null) return;
            // 0 is Alle, and 1 to 12 compare directly with DateTime.Month. Members without a
            // parseable birth date never appear, even under Alle.
            int monatIndex = CmbGeburtstagMonat.SelectedIndex;
            var mitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle");
            var gefilterte = new List<GeburtstagListenEintrag>();

            foreach (var m in mitglieder)
            {
                if (string.IsNullOrEmpty(m.Geburt)) continue;
                if (!DateTime.TryParse(m.Geburt, out DateTime gb)) continue;
                if (monatIndex > 0 && gb.Month != monatIndex) continue;

                // The year difference drops by one while this year's birthday is still ahead.
                // Someone born in August and checked in May fourteen years later gets 14, but the
                // birthday moved 14 years lies after now, so 13 is shown.
                int alter = DateTime.Now.Year - gb.Year;
                if (DateTime.Now < gb.AddYears(alter)) alter--;

                gefilterte.Add(new GeburtstagListenEintrag
                {
                    Tag = gb.Day,
                    Name = m.Nachname + ", " + m.Vorname,
                    Geburt = gb.ToString("dd.MM.yyyy"),
                    Typ = m.Typ,
                    Telefon = m.Telefon,
                    Alter = alter
                });
            }

            GeburtstageGrid.ItemsSource = gefilterte.OrderBy(g => g.Geburt.Substring(3, 2)).ThenBy(g => g.Tag).ToList();
        }

        /// <summary>
        /// Reads assignments between two date strings, fills the detail grid with one row each,
        /// then groups those same rows by trainer for the summary grid.
        /// </summary>
        private void TrainerAuswertungLaden()
        {
            if (!_geladen || TrainerSummaryGrid == null || TrainerDetailGrid == null) return;
            try
            {
                using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();

                string von, bis;
                if (_trainerMonat == 0) // Alle
                {
                    von = $"{_trainerJahr}-01-01";
                    bis = $"{_trainerJahr}-12-31";
                }
                else
                {
                    // The bounds are strings that are never parsed, so day 31 is used for every
                    // month; the WHERE clause compares them with te.Datum.
                    von = $"{_trainerJahr}-{_trainerMonat:D2}-01";
                    bis = $"{_trainerJahr}-{_trainerMonat:D2}-31";
                }

                var cmd = conn.CreateCommand();
                // LEFT JOIN keeps assignments whose KursId has no course; their name and time come
                // back NULL and show as empty.
                cmd.CommandText = @"
                    SELECT te.Datum, te.TrainerName, k.Name, k.Zeit
                    FROM TrainerEinsatz te
                    LEFT JOIN Kurse k ON k.Id = te.KursId
                    WHERE te.Datum >= $von AND te.Datum <= $bis
                    ORDER BY te.Datum DESC, te.TrainerName";
                cmd.Parameters.AddWithValue("$von", von);
                cmd.Parameters.AddWithValue("$bis", bis);

                var detailListe = new List<TrainerDetailZeile>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string datum = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        // Parseable dates are rewritten as dd.MM.yyyy, and others keep their
                        // stored text; the summary parses this shape back to find the latest date.
                        if (DateTime.TryParse(datum, out DateTime d)) datum = d.ToString("dd.MM.yyyy");

                        detailListe.Add(new TrainerDetailZeile
                        {
                            Datum = datum,
                            TrainerName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            KursName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            KursZeit = reader.IsDBNull(3) ? "" : reader.GetString(3)
                        });
                    }

                    reader.Close();
                }

                TrainerDetailGrid.ItemsSource = detailListe;

                // Zusammenfassung berechnen
                var summaryListe = detailListe
                    .GroupBy(d => d.TrainerName)
                    .Select(g => new TrainerSummaryZeile
                    {
                        TrainerName = g.Key,
                        AnzahlKurse = g.Count(),
                        LetzterEinsatz = g.OrderByDescending(d => DateTime.TryParseExact(d.Datum, "dd.MM.yyyy",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) ? dt : DateTime.MinValue)
                            .First().Datum
                    })
                    .OrderByDescending(s => s.AnzahlKurse)
                    .ToList();

                // Each summary row counts one trainer's assignments and takes as latest the date
                // that parses back to the highest value, ranking unparseable text as
                // DateTime.MinValue. Rows with an empty trainer name form one group, and the list
                // runs from most to fewest assignments.
                TrainerSummaryGrid.ItemsSource = summaryListe;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Trainerauswertung konnte nicht geladen werden:\n" + ex.Message, "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbJahrUmsatz_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_geladen) return;
            // SelectedItem holds the boxed int added in JahresFuellen; if nothing is selected, the
            // previous year is kept.
            if (CmbJahrUmsatz.SelectedItem is int jahr) _umsatzJahr = jahr;
            UmsatzLaden();
        }

        private void BtnUmsatzAktualisieren_Click(object sender, RoutedEventArgs e) => UmsatzLaden();

        private void CmbGeburtstagMonat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_geladen) return;
            GeburtstageLaden();
        }

        private void CmbTrainerMonat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_geladen) return;
            _trainerMonat = CmbTrainerMonat.SelectedIndex; // 0=Alle, 1=Januar(1), 2=Februar(2), ...
            TrainerAuswertungLaden();
        }

        private void CmbTrainerJahr_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_geladen) return;
            if (CmbTrainerJahr.SelectedItem is int jahr)
                _trainerJahr = jahr;

            TrainerAuswertungLaden();
        }
    }
}
