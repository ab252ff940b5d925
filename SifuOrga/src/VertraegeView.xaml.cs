/*
 * Lists contracts derived from member records: each member with a contract start becomes one
 * Vertrag row, labelled with a matching tariff if one exists. Laden rebuilds the full list from
 * the database, and Filtern narrows it into the grid by search text and age group. The search and
 * filter handlers only store their value and call Filtern, while new, edit and delete change data
 * and then call Laden.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    /// <summary>
    /// Laden fills Id and MitgliedId both with the member's Id.
    /// </summary>
    public class Vertrag
    {
        public int Id { get; set; }
        public int MitgliedId { get; set; }
        public string MitgliedName { get; set; } = "";
        public string Typ { get; set; } = "erwachsen";
        public string TarifBezeichnung { get; set; } = "";
        public string Beginn { get; set; } = "";
        public string Laufzeit { get; set; } = "";
        public double Preis { get; set; }
        /// <summary>
        /// With a dot as decimal separator, 49.9 becomes "49.90 EUR" and then "49,90 EUR".
        /// </summary>
        public string PreisAnzeige => $"{Preis:F2} EUR".Replace(".", ",");
        public string Status { get; set; } = "aktiv";
        public string Notizen { get; set; } = "";
    }

    public partial class VertraegeView : UserControl
    {
        private System.Collections.Generic.List<Vertrag> _alleVertraege = new();
        private string _suche = "";
        private string _typFilter = "Alle";
        /// <summary>
        /// Stays false during InitializeComponent, so selection events raised while the markup is
        /// applied are ignored.
        /// </summary>
        private bool _geladen = false;

        public VertraegeView()
        {
            InitializeComponent();
            _geladen = true;
            Laden();
        }

        private void Laden()
        {
            var alleTarife = DatenbankService.TarifeLaden();
            var alleMitglieder = DatenbankService.MitgliederLaden("", "Alle", "Alle");

            // Members with a blank contract start are skipped, which is how a deleted contract
            // disappears from the list.
            _alleVertraege = alleMitglieder
                .Where(m => !string.IsNullOrWhiteSpace(m.VBeginn))
                .Select(m =>
                {
                    // "49,90" is read as 49.9; text that does not parse leaves the price at 0.
                    double.TryParse(m.VPreis?.Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double preis);

                    // Matches on equal term text and a price within one cent, and the first match
                    // wins; otherwise the label is the term plus " Monate", e.g. "12 Monate".
                    var tarif = alleTarife.FirstOrDefault(t =>
                        t.Laufzeit == m.VLaufzeit && Math.Abs(t.Preis - preis) < 0.01);

                    return new Vertrag
                    {
                        Id = m.Id,
                        MitgliedId = m.Id,
                        MitgliedName = (m.Vorname + " " + m.Nachname).Trim(),
                        Typ = m.Typ,
                        TarifBezeichnung = tarif?.Bezeichnung ?? (m.VLaufzeit + " Monate"),
                        Beginn = m.VBeginn,
                        Laufzeit = m.VLaufzeit,
                        Preis = preis,
                        Status = m.Status,
                        Notizen = m.Notizen
                    };
                })
                .OrderBy(v => v.MitgliedName)
                .ToList();

            Filtern();
        }

        private void Filtern()
        {
            var gefiltert = _alleVertraege.Where(v =>
            {
                // Search is a case-insensitive substring test on name or tariff label; an empty
                // search passes every row.
                if (!string.IsNullOrEmpty(_suche) &&
                    !v.MitgliedName.ToLower().Contains(_suche.ToLower()) &&
                    !v.TarifBezeichnung.ToLower().Contains(_suche.ToLower()))
                    return false;
                if (_typFilter == "Alle") return true;
                if (_typFilter == "Kinder" && IstKindTyp(v.Typ)) return true;
                // Rows whose Typ is not one of the child spellings, including null, count as
                // adults.
                return _typFilter == "Erwachsene" && !IstKindTyp(v.Typ);
            }).ToList();

            VertraegeGrid.ItemsSource = gefiltert;
        }

        private static bool IstKindTyp(string t)
        {
            var x = (t ?? "").ToLowerInvariant().Trim();
            return x == "kind" || x == "kids" || x == "kinder" || x == "kind/jugendlicher";
        }

        private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            _suche = TxtSuche.Text;
            Filtern();
        }

        private void CmbTypFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_geladen) return;
            // Takes the item's displayed text, which must equal the strings Filtern compares
            // against.
            _typFilter = (CmbTypFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
            Filtern();
        }

        private void VertraegeGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BearbeitenOeffnen();
        }

        private void BtnNeu_Click(object sender, RoutedEventArgs e)
        {
            var win = new VertragErstellenWindow();
            if (win.ShowDialog() == true) Laden();
        }

        private void BearbeitenOeffnen()
        {
            if (VertraegeGrid.SelectedItem is not Vertrag v) return;
            var win = new VertragErstellenWindow(v);
            if (win.ShowDialog() == true) Laden();
        }

        private void BtnDrucken_Click(object sender, RoutedEventArgs e)
        {
            if (VertraegeGrid.SelectedItem is not Vertrag v)
            {
                MessageBox.Show("Bitte einen Vertrag auswählen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var win = new VertragDruckWindow(v);
            win.ShowDialog();
        }

        private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if (VertraegeGrid.SelectedItem is not Vertrag v) return;
            var result = MessageBox.Show(
                $"Vertrag von '{v.MitgliedName}' wirklich löschen? Das Mitglied selbst bleibt erhalten, nur die Vertragsdaten werden entfernt.",
                "Löschen bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            // The member is reloaded by Id so the save writes current database values rather than
            // the grid row; if it no longer exists, nothing happens.
            var m = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                .FirstOrDefault(x => x.Id == v.MitgliedId);
            if (m == null) return;

            // Only the three contract fields are cleared; the member is saved and the reload drops
            // its row.
            m.VBeginn = "";
            m.VLaufzeit = "";
            m.VPreis = "";
            DatenbankService.MitgliedSpeichern(m);
            Laden();
        }
    }
}
