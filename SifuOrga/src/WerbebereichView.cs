/*
 * Shows marketing figures for inquiries. On load, on a period change or on the refresh button,
 * DatenLaden reads all inquiries once and keeps those created within the chosen number of days.
 * From that filtered list it fills the four figure boxes and rebuilds the source table. It redraws
 * the ten-week bar chart from the full list. Inquiries whose ErstelltAm text does not parse as a
 * date are left out of every count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SifuOrga
{
    public partial class WerbebereichView : UserControl
    {
        public WerbebereichView()
        {
            InitializeComponent();
            // Waiting for Loaded makes this the first fill of the view.
            Loaded += (_, _) => DatenLaden();
        }

        private void CmbZeitraum_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The XAML preselects index 2, which raises SelectionChanged while the view is still
            // being built; the IsLoaded check skips that call and leaves the first fill to the
            // Loaded handler.
            if (IsLoaded) DatenLaden();
        }

        private void BtnAktualisieren_Click(object sender, RoutedEventArgs e) => DatenLaden();

        private int AusgewaehlterZeitraumTage()
        {
            if (CmbZeitraum?.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && int.TryParse(tag, out int tage))
                return tage;
            // 90 matches the Tag of the preselected item, so a missing or unparsable Tag acts like
            // the default choice.
            return 90; // Fallback auf den Default-Zeitraum
        }

        private void DatenLaden()
        {
            try
            {
                int tage = AusgewaehlterZeitraumTage();

                var alle = DatenbankService.InteressentenLaden("", "Alle", "Alle");
                // The cutoff is midnight of the day that many days back, and the comparison is
                // inclusive; with 7, today plus the seven days before it count.
                var stichtag = DateTime.Today.AddDays(-tage);
                var imZeitraum = alle.Where(i => DateTime.TryParse(i.ErstelltAm, out var dt) && dt >= stichtag).ToList();

                int anfragen = imZeitraum.Count;
                int mitglieder = imZeitraum.Count(i => i.Status == "mitglied");
                // Share of period inquiries whose status is exactly mitglied; for example 2 of 3
                // gives 66.67, shown as 67 %. With no inquiries the box shows a dash instead.
                double quote = anfragen > 0 ? (double)mitglieder / anfragen * 100 : 0;

                if (TxtAnfragen != null) TxtAnfragen.Text = anfragen.ToString();
                if (TxtAbschlussquote != null) TxtAbschlussquote.Text = anfragen > 0 ? $"{quote:F0} %" : "–";
                if (TxtMitgliedGeworden != null) TxtMitgliedGeworden.Text = mitglieder.ToString();

                var erstellDaten = imZeitraum
                    .Where(i => DateTime.TryParse(i.ErstelltAm, out _))
                    .Select(i => DateTime.Parse(i.ErstelltAm))
                    .ToList();
                DateTime? letzte = erstellDaten.Count > 0 ? erstellDaten.Max() : null;
                if (TxtLetzteAnfrage != null) TxtLetzteAnfrage.Text = letzte?.ToString("dd.MM.yyyy") ?? "–";

                // --- Wochen-Trend: letzte 10 KWs, immer alle 10 Balken zeichnen (auch 0) ---
                WochentrendZeichnen(alle);

                // --- Herkunfts-Tabelle ---
                HerkunftLaden(imZeitraum);
            }
            catch (Exception ex)
            {
                /* Ansicht bleibt renderbar auch wenn mal ein Wert fehlt */
                MessageBox.Show($"Daten konnten nicht geladen werden: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void WochentrendZeichnen(List<Interessent> alle)
        {
            if (PnlTrend == null) return;
            PnlTrend.Children.Clear();

            var heute = DateTime.Today;
            // Montag der aktuellen KW ermitteln (ISO-Woche: Montag = 1)
            int diff = ((int)heute.DayOfWeek + 6) % 7; // Montag=0 ... Sonntag=6
            DateTime mondayThisWeek = heute.AddDays(-diff);

            var punkte = new List<WerbebereichWochenPunkt>();
            // Counting i down from 9 puts the oldest week first, so bars run left to right and the
            // last one is the current, possibly partial, week.
            for (int i = 9; i >= 0; i--)
            {
                var start = mondayThisWeek.AddDays(-7 * i);
                var ende = start.AddDays(7);
                // Counts over the whole list, not only the chosen period, using the half-open
                // range from start to ende so each inquiry falls in exactly one week.
                int n = alle.Count(x => DateTime.TryParse(x.ErstelltAm, out var d) && d >= start && d < ende);
                punkte.Add(new WerbebereichWochenPunkt { Label = start.ToString("dd.MM"), Anzahl = n });
            }

            // At least 1, so the scale below stays valid when all ten weeks are zero.
            int max = Math.Max(1, punkte.Max(p => p.Anzahl));
            var brushInk = new SolidColorBrush(Color.FromRgb(192, 57, 43));   // eb-ink rot
            var brushMuted = new SolidColorBrush(Color.FromRgb(117, 117, 117));
            var brushMuted2 = new SolidColorBrush(Color.FromRgb(158, 158, 158));

            foreach (var p in punkte)
            {
                // Bars scale to 90 px for the busiest week. With a max of 10, a week of 3 gets 27
                // px; a nonzero week never drops below 4 px, and an empty week shows a 2 px stub.
                double h = p.Anzahl == 0 ? 2 : Math.Max(4, 90.0 * p.Anzahl / max);
                var col = new StackPanel { Orientation = Orientation.Vertical, Width = 40, Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Bottom };
                col.Children.Add(new TextBlock { Text = p.Anzahl.ToString(), FontSize = 10, Foreground = brushMuted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
                col.Children.Add(new Border { Height = h, Background = brushInk, CornerRadius = new CornerRadius(3, 3, 0, 0) });
                col.Children.Add(new TextBlock { Text = p.Label, FontSize = 9, Foreground = brushMuted2, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
                PnlTrend.Children.Add(col);
            }
        }

        private void HerkunftLaden(List<Interessent> imZeitraum)
        {
            try
            {
                // The label prefers UtmQuelle, then Herkunft, then Unbekannt; grouping is by exact
                // text, and ties keep first-seen order.
                var gruppen = imZeitraum
                    .Select(i => string.IsNullOrWhiteSpace(i.UtmQuelle) ? (string.IsNullOrWhiteSpace(i.Herkunft) ? "Unbekannt" : i.Herkunft) : i.UtmQuelle)
                    .GroupBy(h => h)
                    .Select(g => new { Herkunft = g.Key, Anzahl = g.Count() })
                    .OrderByDescending(g => g.Anzahl)
                    .ToList();

                int gesamt = imZeitraum.Count;
                var zeilen = gruppen.Select(g => new WerbebereichHerkunftZeile
                {
                    Herkunft = g.Herkunft,
                    Anzahl = g.Anzahl,
                    AnteilAnzeige = gesamt > 0 ? $"{(double)g.Anzahl / gesamt * 100:F0} %" : "–"
                }).ToList();

                // An empty result clears the table and shows the placeholder text instead.
                if (HerkunftListe != null) HerkunftListe.ItemsSource = zeilen.Count > 0 ? zeilen : null;
                if (TxtKeineHerkunft != null) TxtKeineHerkunft.Visibility = zeilen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { /* ignorieren */ }
        }
    }
}
