/*
 * Code-behind for a list of invoices or quotes that is reloaded from DatenbankService whenever the
 * active type, search text, date range or status filter changes. Every filter handler ends in
 * Liste_Laden, which reads all filter controls at once, queries the database and refreshes the
 * count and the action buttons. The actions always work on the selected summary row: most of them
 * fetch the full record by Id first, then open a dialog, print, delete or export it, and reload
 * the list after a change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace SifuOrga
{
    public partial class RechnungenView : UserControl
    {
        /// <summary>
        /// Drives the tab styling, the status options, the query, the type of a new record and
        /// whether ZUGFeRD export is enabled; only "Rechnung" or "Angebot" are compared against.
        /// </summary>
        private string _aktiverTyp = "Rechnung"; // "Rechnung" | "Angebot"
        /// <summary>
        /// Holds the rows from the last query and doubles as the ListView's ItemsSource; it is
        /// replaced, not modified, on each load.
        /// </summary>
        private List<RechnungListItem> _alleItems = new();

        public RechnungenView()
        {
            InitializeComponent();
            // Styling and the first load wait for Loaded so every named control exists; the
            // XAML-defined invoice status list is used until a tab is switched.
            Loaded += (_, _) => { AktualisiereTabOptik(); Liste_Laden(); };
        }

        // ============================================================
        // Tab Rechnungen / Angebote
        // ============================================================
        private void BtnTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // A button without a Tag falls back to invoices.
                _aktiverTyp = btn.Tag?.ToString() ?? "Rechnung";
                AktualisiereTabOptik();
                // Rebuilding the combo resets the status filter to "Alle", because the old status
                // names may not exist for the other type.
                AktualisiereStatusCombo();
                Liste_Laden();
            }
        }

        /// <summary>
        /// The active tab gets a 3-pixel bottom border, semibold text and blue colour; the inactive
        /// one gets no border and grey text.
        /// </summary>
        private void AktualisiereTabOptik()
        {
            // Rechnungen-Tab
            BtnTabRechnungen.BorderThickness = _aktiverTyp == "Rechnung" ? new Thickness(0, 0, 0, 3) : new Thickness(0);
            BtnTabRechnungen.FontWeight = _aktiverTyp == "Rechnung" ? FontWeights.SemiBold : FontWeights.Normal;
            BtnTabRechnungen.Foreground = _aktiverTyp == "Rechnung" ? new SolidColorBrush(Color.FromRgb(25, 118, 210)) : new SolidColorBrush(Color.FromRgb(117, 117, 117));
            // Angebote-Tab
            BtnTabAngebote.BorderThickness = _aktiverTyp == "Angebot" ? new Thickness(0, 0, 0, 3) : new Thickness(0);
            BtnTabAngebote.FontWeight = _aktiverTyp == "Angebot" ? FontWeights.SemiBold : FontWeights.Normal;
            BtnTabAngebote.Foreground = _aktiverTyp == "Angebot" ? new SolidColorBrush(Color.FromRgb(25, 118, 210)) : new SolidColorBrush(Color.FromRgb(117, 117, 117));
        }

        private void AktualisiereStatusCombo()
        {
            // The handler is detached while rebuilding, because Clear and setting SelectedIndex
            // would each trigger a reload; the caller loads once afterwards.
            CmbStatus.SelectionChanged -= Filter_Changed;
            CmbStatus.Items.Clear();
            CmbStatus.Items.Add(new ComboBoxItem { Content = "Alle" });
            if (_aktiverTyp == "Rechnung")
            {
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Entwurf" });
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Erwartet" });
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Bezahlt" });
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Ueberfaellig" });
                CmbStatus.Items.Add(new ComboBoxItem { Content = "MahnungFaellig" });
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Uneinbringlich" });
            }
            else
            {
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Offen" });
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Angenommen" });
                CmbStatus.Items.Add(new ComboBoxItem { Content = "Abgelehnt" });
            }
            // Index 0 is always "Alle", so the list shows every status after a tab switch.
            CmbStatus.SelectedIndex = 0;
            CmbStatus.SelectionChanged += Filter_Changed;
        }

        // ============================================================
        // Liste laden
        // ============================================================
        private void Liste_Laden()
        {
            // Filter events can fire during InitializeComponent before the ListView is created,
            // for example CmbStatus's SelectedIndex="0" in XAML; such calls are ignored.
            if (LstRechnungen == null) return;
            var suche = TxtSuche.Text.Trim();
            // Dates go to the query as "yyyy-MM-dd" strings; an unset picker passes an empty
            // string.
            var von = DpVon.SelectedDate.HasValue ? DpVon.SelectedDate.Value.ToString("yyyy-MM-dd") : "";
            var bis = DpBis.SelectedDate.HasValue ? DpBis.SelectedDate.Value.ToString("yyyy-MM-dd") : "";
            // With no selected item the status falls back to "Alle".
            var status = (CmbStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
            _alleItems = DatenbankService.RechnungenLaden(_aktiverTyp, suche, von, bis, status);
            LstRechnungen.ItemsSource = _alleItems;
            TxtAnzahl.Text = $"  Anzahl = {_alleItems.Count}";
            AktionButtons_Aktualisieren();
        }

        private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e) => Liste_Laden();
        private void Filter_Changed(object sender, RoutedEventArgs e) => Liste_Laden();

        // ============================================================
        // Datumsfilter
        // ============================================================
        private void MonatBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out var monat))
            {
                // The year comes from the current start date, so after clicking "2024" and then
                // "Feb" the range becomes 2024-02-01 to 2024-02-29, with DaysInMonth handling the
                // leap year; with no start date the current year is used.
                var jahr = DpVon.SelectedDate?.Year ?? DateTime.Now.Year;
                DpVon.SelectedDate = new DateTime(jahr, monat, 1);
                DpBis.SelectedDate = new DateTime(jahr, monat, DateTime.DaysInMonth(jahr, monat));
                // Setting SelectedDate in code raises no CalendarClosed, so these buttons reload
                // explicitly.
                Liste_Laden();
            }
        }

        private void JahrBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out var jahr))
            {
                DpVon.SelectedDate = new DateTime(jahr, 1, 1);
                DpBis.SelectedDate = new DateTime(jahr, 12, 31);
                Liste_Laden();
            }
        }

        private void BtnHeute_Click(object sender, RoutedEventArgs e)
        {
            DpVon.SelectedDate = DateTime.Today;
            DpBis.SelectedDate = DateTime.Today;
            Liste_Laden();
        }

        // ============================================================
        // Aktion-Leiste
        // ============================================================
        private void LstRechnungen_SelectionChanged(object sender, SelectionChangedEventArgs e) => AktionButtons_Aktualisieren();

        private void AktionButtons_Aktualisieren()
        {
            var aktiv = LstRechnungen.SelectedItem != null;
            BtnDetails.IsEnabled = aktiv;
            BtnStatus.IsEnabled = aktiv;
            BtnDrucken.IsEnabled = aktiv;
            BtnLoeschen.IsEnabled = aktiv;
            // ZUGFeRD export is offered only for invoices, never for quotes.
            if (BtnZugferd != null)
                BtnZugferd.IsEnabled = aktiv && _aktiverTyp == "Rechnung";
        }

        private RechnungListItem? AusgewaehlterItem() => LstRechnungen.SelectedItem as RechnungListItem;

        private void LstRechnungen_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Details_Oeffnen();

        private void BtnDetails_Click(object sender, RoutedEventArgs e) => Details_Oeffnen();

        private void Details_Oeffnen()
        {
            var item = AusgewaehlterItem();
            if (item == null) return;
            // The list row is only a summary, so the full record is fetched by Id; if it no longer
            // exists nothing opens.
            var rechnung = DatenbankService.RechnungLaden(item.Id);
            if (rechnung == null) return;
            var dlg = new RechnungBearbeitenWindow(rechnung) { Owner = Window.GetWindow(this) };
            // The list is reloaded only when the dialog reports a save.
            if (dlg.ShowDialog() == true) Liste_Laden();
        }

        private void BtnNeu_Click(object sender, RoutedEventArgs e)
        {
            // The new record is not stored here; it gets the next number for the active type,
            // dates as "yyyy-MM-dd" strings with the due date 14 days after today, and a starting
            // status of "Offen" for quotes or "Entwurf" for invoices.
            var r = new Rechnung
            {
                Typ = _aktiverTyp,
                RechnungsNr = DatenbankService.NaechsteRechnungsNr(_aktiverTyp),
                Datum = DateTime.Today.ToString("yyyy-MM-dd"),
                FaelligAm = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"),
                Zahlungsstatus = _aktiverTyp == "Angebot" ? "Offen" : "Entwurf"
            };
            var dlg = new RechnungBearbeitenWindow(r) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) Liste_Laden();
        }

        private void BtnStatus_Click(object sender, RoutedEventArgs e)
        {
            var item = AusgewaehlterItem();
            if (item == null) return;
            // These options must stay in line with the filter lists in AktualisiereStatusCombo, or
            // the status filter cannot find the stored values.
            var optionen = _aktiverTyp == "Rechnung"
                ? new[] { "Entwurf", "Erwartet", "Bezahlt", "Ueberfaellig", "MahnungFaellig", "Uneinbringlich" }
                : new[] { "Offen", "Angenommen", "Abgelehnt" };
            var dlg = new StatusAuswahlDialog(optionen, item.Zahlungsstatus) { Owner = Window.GetWindow(this) };
            // The status is written only when the dialog is confirmed and a choice was made; the
            // row's current status is passed in as the preselection.
            if (dlg.ShowDialog() == true && dlg.GewaehlterStatus != null)
            {
                DatenbankService.RechnungStatusSetzen(item.Id, dlg.GewaehlterStatus);
                Liste_Laden();
            }
        }

        private void BtnDrucken_Click(object sender, RoutedEventArgs e)
        {
            var item = AusgewaehlterItem();
            if (item == null) return;
            var r = DatenbankService.RechnungLaden(item.Id);
            if (r == null) return;
            // Printing uses the full record, because the summary row has only the number and
            // status.
            RechnungDruck.DruckenImBrowser(r);
        }

        private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
        {
            var item = AusgewaehlterItem();
            if (item == null) return;
            var typ = _aktiverTyp == "Rechnung" ? "Rechnung" : "Angebot";
            var res = MessageBox.Show($"{typ} {item.RechnungsNr} wirklich löschen?", "Löschen bestätigen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res == MessageBoxResult.Yes)
            {
                // Deletion goes by Id after confirmation; the message names the type and number so
                // the user can check the right row.
                DatenbankService.RechnungLoeschen(item.Id);
                Liste_Laden();
            }
        }

        private void BtnZugferd_Click(object sender, RoutedEventArgs e)
        {
            var item = AusgewaehlterItem();
            if (item == null) return;
            var r = DatenbankService.RechnungLaden(item.Id);
            if (r == null) return;
            var dlg = new SaveFileDialog
            {
                Title = "ZUGFeRD-PDF speichern",
                Filter = "PDF-Dateien|*.pdf",
                FileName = $"Rechnung_{r.RechnungsNr}.pdf"
            };
            // Cancelling the save dialog ends the export without a message.
            if (dlg.ShowDialog() != true) return;
            try
            {
                ZugferdService.Exportieren(r, dlg.FileName);
                MessageBox.Show($"ZUGFeRD-PDF gespeichert:\n{dlg.FileName}", "ZUGFeRD Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any export failure is caught and shown with its message, so the view stays
                // usable.
                MessageBox.Show($"Fehler beim ZUGFeRD-Export:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F2 opens the same details dialog as a double-click or the Details button.
            if (e.Key == System.Windows.Input.Key.F2)
                Details_Oeffnen();
        }
    }
}
