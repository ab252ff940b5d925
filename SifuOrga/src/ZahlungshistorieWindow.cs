/*
 * Lists a member's payment months in editable rows, each with its own save and delete button. Each
 * button's Tag carries its row's entry, so the click handlers know which month to act on. After
 * any successful save or delete, WurdeGeaendert is set and Laden rebinds a fresh list. Because of
 * that rebinding, unsaved edits in other rows are replaced. Closing returns WurdeGeaendert as the
 * dialog result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    public partial class ZahlungshistorieWindow : Window
    {
        private readonly int _mitgliedId;
        private readonly string _mitgliedName;
        /// <summary>
        /// Public so callers can see whether anything changed even when the window is closed
        /// without the Close button.
        /// </summary>
        public bool WurdeGeaendert { get; private set; }

        public ZahlungshistorieWindow(int mitgliedId, string mitgliedName)
        {
            InitializeComponent();
            _mitgliedId = mitgliedId;
            _mitgliedName = mitgliedName ?? "";
            TxtHeaderName.Text = mitgliedName;
            Laden();
        }

        private void Laden()
        {
            var liste = DatenbankService.ZahlungsuebersichtFuerMitglied(_mitgliedId);
            ZahlungenListe.ItemsSource = liste;
            // The placeholder text overlays the empty list area.
            TxtLeer.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not DatenbankService.BeitragszahlungEintrag eintrag) return;

            // Betrag aus dem Eingabefeld lesen (akzeptiert Komma oder Punkt als Dezimaltrenner)
            string betragRoh = (eintrag.BetragText ?? "").Replace(",", ".").Trim();
            if (!double.TryParse(betragRoh, NumberStyles.Any, CultureInfo.InvariantCulture, out double neuerBetrag))
            {
                MessageBox.Show("Bitte einen gültigen Betrag eingeben.", "Ungültiger Betrag",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A null return means success; any other value is an error text shown to the user.
            string fehler = DatenbankService.BeitragszahlungSpeichern(
                _mitgliedId, _mitgliedName, eintrag.Monat, neuerBetrag,
                eintrag.Bezahlt, eintrag.Notiz ?? "");
            if (fehler != null)
            {
                MessageBox.Show("Speichern fehlgeschlagen:\n" + fehler, "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            WurdeGeaendert = true;
            Laden();
        }

        private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not DatenbankService.BeitragszahlungEintrag eintrag) return;

            // Reine aggregierte Monaten ohne konkreten Datensatz lassen sich nicht "leeren" - nur
            // tatsaechlich existierende Zeilen entfernen, ansonsten im Zweifel stillschweigend ignorieren.
            if (eintrag.Id <= 0) return;

            // Only an explicit Yes deletes; No or closing the box leaves the row unchanged.
            if (MessageBox.Show("Diesen Eintrag komplett löschen? Das lässt sich nicht rückgängig machen.",
                "Eintrag löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            DatenbankService.BeitragszahlungLoeschen(eintrag.Id);
            WurdeGeaendert = true;
            Laden();
        }

        private void BtnSchliessen_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, and the result is true only if a save or
            // delete succeeded.
            DialogResult = WurdeGeaendert;
        }
    }
}
