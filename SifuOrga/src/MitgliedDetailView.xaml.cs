/*
 * Shows one member's data on a detail page and offers photo rotation, editing and deletion. The
 * constructor stores the member and fills every field through DatenAnzeigen. After a successful
 * edit, the member is read again from the database by Id and DatenAnzeigen runs again, so the same
 * method draws both the first and the refreshed view. Deleting the member, or opening the list
 * from it, replaces the main window's content area with a new member list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace SifuOrga
{
    public partial class MitgliedDetailView : UserControl
    {
        /// <summary>
        /// Member currently shown. It is replaced after an edit, so every handler reads this field
        /// and not the constructor argument.
        /// </summary>
        private Mitglied _mitglied;

        public MitgliedDetailView(Mitglied m)
        {
            InitializeComponent();
            _mitglied = m;
            DatenAnzeigen();
        }

        private void DatenAnzeigen()
        {
            var m = _mitglied;
            TxtName.Text =         m.Vorname + " " + m.Nachname;
            TxtGrad.Text =         m.Grad;
            TxtBarcode.Text =      m.Barcode;
            TxtGeburt.Text =       m.Geburt;
            TxtTyp.Text =          m.Typ;
            // The trim drops separators left by empty parts: with no street, ", 12345 Ort" becomes
            // "12345 Ort"; with no postcode or town, "Hauptstr. 1,  " becomes "Hauptstr. 1".
            TxtAdresse.Text =      $"{m.Strasse}, {m.Plz} {m.Ort}".Trim(',', ' ');
            TxtTelefon.Text =      m.Telefon;
            TxtEmail.Text =        m.Email;
            TxtVBeginn.Text =      m.VBeginn;
            TxtVLaufzeit.Text =    m.VLaufzeit;
            // An empty price stays empty instead of showing the unit suffix on its own.
            TxtVPreis.Text =       string.IsNullOrEmpty(m.VPreis) ? "" : m.VPreis + " €/Monat";
            TxtTshirt.Text =       m.Tshirt;
            TxtFotoEinwilligung.Text = m.FotoEinwilligung;
            TxtNotizen.Text =      m.Notizen;

            // Status Farbe
            TxtStatus.Text = m.Status.ToUpper();
            // The match is exact and case-sensitive against the lowercase status values, and any
            // other value falls back to gray; the upper-cased display text above does not take
            // part in it.
            TxtStatus.Foreground = m.Status switch
            {
                "aktiv"     => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96)),
                "pausiert"  => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 196, 15)),
                "gekündigt" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 76, 60)),
                _           => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray)
            };

            // Foto
            if (!string.IsNullOrEmpty(m.FotoPfad))
            {
                // The rotate button is shown only when a photo path exists, because rotating works
                // on that file.
                ImgFoto.Source = FotoService.FotoLaden(m.FotoPfad);
                BtnFotoDrehen.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ImgFoto.Source = null;
                BtnFotoDrehen.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Erziehungsberechtigte nur bei Kindern
            if (m.Typ == "kind" && !string.IsNullOrEmpty(m.ErzVorname))
            {
                // The guardian panel needs both the type "kind" and a guardian first name, so a
                // child without a guardian entry shows no panel.
                PnlErziehung.Visibility = System.Windows.Visibility.Visible;
                TxtErzName.Text    = m.ErzVorname + " " + m.ErzNachname;
                TxtErzTelefon.Text = m.ErzTelefon;
                TxtErzEmail.Text   = m.ErzEmail;
            }
            else
            {
                PnlErziehung.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void BtnFotoDrehen_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_mitglied.FotoPfad)) return;
            bool ok = FotoService.FotoDrehen(_mitglied.FotoPfad, 90);
            if (ok)
            {
                // Foto neu laden
                ImgFoto.Source = null;
                ImgFoto.Source = FotoService.FotoLaden(_mitglied.FotoPfad);
            }
            else
            {
                WpfMessageBox.Show("Foto konnte nicht gedreht werden.", "Fehler", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }

        private void BtnBearbeiten_Click(object sender, RoutedEventArgs e)
        {
            var w = new MitgliedBearbeitenWindow(_mitglied);
            // ShowDialog returns true only when the dialog set DialogResult to true; after a
            // cancel the view stays as it was.
            if (w.ShowDialog() == true)
            {
                // Mitglied neu laden und anzeigen
                var mitglieder = DatenbankService.MitgliederLaden("", "Alle", "Alle");
                _mitglied = mitglieder.Find(x => x.Id == _mitglied.Id) ?? _mitglied;
                DatenAnzeigen();
            }
        }

        private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
        {
            var ergebnis = WpfMessageBox.Show(
                $"Mitglied '{_mitglied.Vorname} {_mitglied.Nachname}' wirklich löschen?",
                "Löschen bestätigen", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning);

            if (ergebnis == WpfMessageBoxResult.Yes)
            {
                DatenbankService.MitgliedLoeschen(_mitglied.Id);
                // Zurück zur Mitgliederliste
                var main = Window.GetWindow(this) as MainWindow;
                if (main != null) main.ContentArea.Content = new MitgliederView();
            }
        }
    }
}
