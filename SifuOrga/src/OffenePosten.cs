/*
 * Lists active members with unpaid monthly fees over the last 1, 3, 6 or 12 months, which
 * CmbZeitraum selects. Laden builds the month keys for the period and reads every paid
 * MitgliedId-Monat pair into a set. For each member with a positive fee, it counts the months
 * whose key is missing from that set. The result is one OffenerPosten per member, sorted by total
 * owed, plus summary figures. The period combo and the refresh button both simply call Laden
 * again.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    // Offene Posten = offene Zahlungen = Mitglieder mit fehlenden Zahlungen
    public class OffenerPosten
    {
        public int MitgliedId { get; set; }
        public string Name { get; set; } = "";
        public string Typ { get; set; } = "";
        public double Beitrag { get; set; }
        public int OffeneMonate { get; set; }
        public double GesamtOffen { get; set; }
        public string AeltesterRueckstand { get; set; } = "";

        /// <summary>
        /// The amount is formatted with F2 in the current culture, and a dot becomes a comma, so
        /// 45.5 shows as "45,50 EUR" either way.
        /// </summary>
        public string BeitragAnzeige => $"{Beitrag:F2} EUR".Replace(".", ",");
        public string GesamtOffenAnzeige => $"{GesamtOffen:F2} EUR".Replace(".", ",");
    }

    public partial class OffenePostenView : UserControl
    {
        /// <summary>
        /// This stays false until InitializeComponent has finished, so a selection event fired
        /// while the XAML loads cannot run Laden early.
        /// </summary>
        private bool _geladen = false;
        private int _monate = 1; // Letzten X Monate

        public OffenePostenView()
        {
            InitializeComponent();
            _geladen = true;
            Laden();
        }

        private void Laden()
        {
            if (!_geladen || OffenePostenGrid == null) return;

            var mitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle");
            var offene = new List<OffenerPosten>();

            // Monate berechnen
            var monate = new List<string>();
            // Keys are built as "yyyy-MM", newest first. With _monate 3 in January, AddMonths
            // crosses into the previous year's 12 and 11.
            for (int i = 0; i < _monate; i++)
            {
                var d = DateTime.Now.AddMonths(-i);
                monate.Add($"{d.Year}-{d.Month:D2}");
            }

            // Bezahlte Zahlungen aus DB holen
            var zahlungen = new HashSet<string>();
            using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // The concatenated key has the same shape as $"{m.Id}-{mo}" below. A payment only
            // counts if Monat is stored as "yyyy-MM", and paid rows outside the period are loaded
            // as well.
            cmd.CommandText = "SELECT MitgliedId || '-' || Monat FROM Beitragszahlungen WHERE Bezahlt=1";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) zahlungen.Add(reader.GetString(0));

            foreach (var m in mitglieder)
            {
                if (string.IsNullOrEmpty(m.VPreis)) continue;
                // A decimal comma becomes a dot so invariant parsing reads "45,50" as 45.5. A
                // failed parse leaves 0, which the next check skips.
                double.TryParse(m.VPreis.Replace(",", "."), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double betrag);
                if (betrag <= 0) continue;

                var offeneMonate = monate.Where(mo => !zahlungen.Contains($"{m.Id}-{mo}")).ToList();
                if (offeneMonate.Count == 0) continue;

                // For "yyyy-MM" keys, sorting as strings is the same as sorting by date, so First
                // gives the oldest unpaid month, shown as a German month name with its year.
                DateTime aeltesterMonat = DateTime.ParseExact(
                    offeneMonate.OrderBy(x => x).First(), "yyyy-MM",
                    System.Globalization.CultureInfo.InvariantCulture);

                // For example, a fee of 45.5 with 3 unpaid months gives a GesamtOffen of 136.5.
                offene.Add(new OffenerPosten
                {
                    MitgliedId = m.Id,
                    Name = m.Nachname + ", " + m.Vorname,
                    Typ = m.Typ,
                    Beitrag = betrag,
                    OffeneMonate = offeneMonate.Count,
                    GesamtOffen = betrag * offeneMonate.Count,
                    AeltesterRueckstand = aeltesterMonat.ToString("MMMM yyyy",
                        new System.Globalization.CultureInfo("de-DE"))
                });
            }

            offene = offene.OrderByDescending(p => p.GesamtOffen).ToList();
            OffenePostenGrid.ItemsSource = offene;

            double gesamt = offene.Sum(p => p.GesamtOffen);
            TxtAnzahl.Text = $"{offene.Count} offen";
            TxtGesamtOffen.Text = $"{gesamt:F2} EUR".Replace(".", ",");
            TxtMitMahnbedarf.Text = offene.Count.ToString();
            // The zero check avoids dividing by zero. Totals of 136.5 and 45.5 give 182 and an
            // average of "91,00 EUR".
            TxtDurchschnitt.Text = offene.Count > 0 ? $"{gesamt / offene.Count:F2} EUR".Replace(".", ",") : "0,00 EUR";
        }

        private void CmbZeitraum_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1, meaning no selection, falls to the default of one month.
            _monate = CmbZeitraum.SelectedIndex switch
            {
                0 => 1,
                1 => 3,
                2 => 6,
                3 => 12,
                _ => 1
            };
            Laden();
        }

        private void BtnAktualisieren_Click(object sender, RoutedEventArgs e) => Laden();
    }
}
