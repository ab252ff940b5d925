/*
 * Member list page: the search text and both filter boxes go into the database query, and the
 * result fills the grid and the count. Search, filter changes, creating and deleting a member all
 * end in MitgliederLaden, so the grid shows the database state after each action. A double click
 * opens the detail view in the main window's content area. One button, after a licence check and a
 * confirmation, reports all active members with e-mail to the learning platform.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace SifuOrga
{
    public partial class MitgliederView : UserControl
    {
        public MitgliederView()
        {
            InitializeComponent();
            MitgliederLaden();
        }

        private void MitgliederLaden()
        {
            // SelectionChanged fires while InitializeComponent applies SelectedIndex="0", before
            // later named elements exist; this guard skips those early calls, and the constructor
            // loads the list afterwards.
            if (CmbFilterStatus == null || CmbFilterTyp == null || TxtSuche == null || DgMitglieder == null) return;
            string suche     = TxtSuche.Text.Trim();
            // The text of the chosen item becomes the filter value, and it falls back to "Alle"
            // when nothing is selected.
            string status    = (CmbFilterStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
            string typ       = (CmbFilterTyp.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";

            var mitglieder = DatenbankService.MitgliederLaden(suche, status, typ);
            DgMitglieder.ItemsSource = mitglieder;
            TxtAnzahl.Text = $"{mitglieder.Count} Mitglieder";
        }

        private void BtnSuchen_Click(object sender, RoutedEventArgs e) => MitgliederLaden();
        private void Filter_Changed(object sender, SelectionChangedEventArgs e) => MitgliederLaden();

        private void BtnNeu_Click(object sender, RoutedEventArgs e)
        {
            var w = new MitgliedBearbeitenWindow();
            if (w.ShowDialog() == true)
                MitgliederLaden();
        }

        private void TxtSuche_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter starts a search; typing alone does not reload the list.
            if (e.Key == System.Windows.Input.Key.Enter)
                MitgliederLaden();
        }

        private void DgMitglieder_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only when a member row is selected.
            if (DgMitglieder.SelectedItem is Mitglied m)
            {
                var main = Window.GetWindow(this) as MainWindow;
                if (main != null) main.ContentArea.Content = new MitgliedDetailView(m);
            }
        }

        private void BtnLernplattformSync_Click(object sender, RoutedEventArgs e)
        {
            // The licence is checked first, so without the module the user gets the lock notice
            // and no query runs.
            if (!LizenzModule.IstFreigeschaltet("Schnittstellen"))
            {
                WpfMessageBox.Show(LizenzModule.SperrHinweis("Schnittstellen"), "Schnittstelle nicht im Paket",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                return;
            }

            // Here only the database status filter is used; members with a blank e-mail are
            // removed.
            var aktiv = DatenbankService.MitgliederLaden("", "aktiv", "Alle")
                .FindAll(m => !string.IsNullOrWhiteSpace(m.Email));

            if (aktiv.Count == 0)
            {
                WpfMessageBox.Show("Keine aktiven Mitglieder mit hinterlegter E-Mail-Adresse gefunden.", "Lernplattform-Abgleich", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                return;
            }

            var frage = WpfMessageBox.Show(
                $"{aktiv.Count} aktive(s) Mitglied(er) mit E-Mail-Adresse werden jetzt an die Lernplattform gemeldet.\n\n" +
                "Mitglieder, die dort noch KEIN Konto haben, bekommen automatisch eines angelegt und erhalten per Mail ein vorläufiges " +
                "Passwort (Passwortänderung beim ersten Login ist Pflicht). Bereits vorhandene Konten werden nur in Status und Grad " +
                "aktualisiert - es werden dabei KEINE weiteren Mails verschickt.\n\nFortfahren?",
                "Lernplattform-Abgleich für alle aktiven Mitglieder",
                WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Question);
            if (frage != WpfMessageBoxResult.Yes) return;

            // Each member is reported directly on the UI thread, without the pause used by the
            // timed run.
            foreach (var m in aktiv)
                LernplattformSyncService.ZugangUndGradMelden(m);

            WpfMessageBox.Show(
                $"Abgleich für {aktiv.Count} Mitglied(er) angestoßen. Der Versand läuft im Hintergrund; " +
                "Fehler (z.B. keine Internetverbindung) werden in der Datei 'lernplattform_sync.log' neben der Datenbank protokolliert.",
                "Lernplattform-Abgleich", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
        }

        private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if (DgMitglieder.SelectedItem is Mitglied m)
            {
                var ergebnis = WpfMessageBox.Show(
                    $"Mitglied '{m.Vorname} {m.Nachname}' wirklich löschen?",
                    "Löschen bestätigen", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning);
                if (ergebnis == WpfMessageBoxResult.Yes)
                {
                    // The reload removes the deleted row and updates the count.
                    DatenbankService.MitgliedLoeschen(m.Id);
                    MitgliederLaden();
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Bitte zuerst ein Mitglied auswählen.", "Hinweis",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
    }
}
