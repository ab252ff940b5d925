/*
 * Drives a four-step setup dialog that shows one of four stacked panels at a time, chosen by
 * _schritt. Next checks the current step before advancing. Leaving step 3 writes the school
 * profile and the first course to the database and fills the summary text, so step 4 only
 * confirms. Back never checks or saves anything. On step 4, Next sets DialogResult to true and
 * closes the window, so the caller can tell finishing apart from closing the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace SifuOrga;

public partial class ErstStartWizard : Window {
    /// <summary>
    /// Current step, from 1 to MaxSchritt; only the two button handlers change it, and each change
    /// is followed by SchrittAnzeigen.
    /// </summary>
    private int _schritt = 1;
    private const int MaxSchritt = 4;
    private string? _speicherFehler;
    private int _kursId;

    public ErstStartWizard() {
        InitializeComponent();
    }

    private void BtnWeiter_Click(object sender, RoutedEventArgs e) {
        if (!ValidierenSchritt()) return;
        
        if (_schritt == MaxSchritt) {
            DialogResult = true;
            Close();
        } else {
            _schritt++;
            SchrittAnzeigen();
        }
    }

    private void BtnZurueck_Click(object sender, RoutedEventArgs e) {
        if (_schritt > 1) {
            _schritt--;
            SchrittAnzeigen();
        }
    }

    /// <summary>
    /// Fails when a required field on step 1 or step 3 is empty or whitespace, or when saving on
    /// step 3 fails. Step 3 also
    /// saves, so every pass from step 3 to step 4, including after going back, saves again.
    /// </summary>
    private bool ValidierenSchritt() {
        switch (_schritt) {
            case 1:
                if (string.IsNullOrWhiteSpace(TxtSchulname.Text)) {
                    MessageBox.Show("Bitte geben Sie einen Schulnamen ein.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtSchulname.Focus();
                    return false;
                }
                break;
            case 2:
                // Optional
                break;
            case 3:
                if (string.IsNullOrWhiteSpace(TxtKursname.Text)) {
                    MessageBox.Show("Bitte geben Sie einen Kursnamen ein.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtKursname.Focus();
                    return false;
                }
                // Saving happens here rather than on finishing, so the data is already stored when
                // step 4 appears. If either save fails, the error is shown and the wizard stays on
                // step 3.
                _speicherFehler = null;
                SchulprofilSpeichern();
                KursSpeichern();
                if (_speicherFehler != null) {
                    MessageBox.Show($"Speichern fehlgeschlagen: {_speicherFehler}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                FertigSeiteVorbereiten();
                break;
            case 4:
                // Fertig
                break;
        }
        return true;
    }

    private void SchulprofilSpeichern() {
        try {
            // The five trailing empty strings fill the remaining parameters, for which the wizard
            // has no inputs.
            DatenbankService.SchulprofilSpeichern(
                TxtSchulname.Text.Trim(),
                TxtInhaber.Text.Trim(),
                TxtStrasse.Text.Trim(),
                TxtPlz.Text.Trim(),
                TxtOrt.Text.Trim(),
                TxtTelefon.Text.Trim(),
                TxtEmail.Text.Trim(),
                TxtWebsite.Text.Trim(),
                TxtSteuernummer.Text.Trim(),
                "", "", "", "", ""
            );
        } catch (Exception ex) { _speicherFehler = ex.Message; }
    }

    private void KursSpeichern() {
        try {
            var tag = (CmbKurstag.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            
            int id = _kursId;
            var kurse = DatenbankService.KurseLaden();
            // A repeated pass reuses the Id of the course saved on an earlier pass. Otherwise,
            // matching on the trimmed name (ignoring case) and the exact day hands over the existing
            // course's Id instead of 0. For example, "Kids" and then "kids" on Montag get the same Id.
            var existing = kurse.FirstOrDefault(k => string.Equals(k.Name, TxtKursname.Text.Trim(), StringComparison.OrdinalIgnoreCase) && k.Tag == tag);
            if (existing != null && id == 0) id = existing.Id;

            var kurs = new Kurs {
                Id = id,
                Name = TxtKursname.Text.Trim(),
                Tag = tag,
                Zeit = TxtKurszeit.Text.Trim(),
                Trainer = TxtKurstrainer.Text.Trim(),
                Beschreibung = "",
                Aktiv = true
            };
            DatenbankService.KursSpeichern(kurs);
            _kursId = kurs.Id != 0 ? kurs.Id : DatenbankService.KurseLaden().FirstOrDefault(k => k.Name == kurs.Name && k.Tag == kurs.Tag)?.Id ?? 0;
        } catch (Exception ex) { _speicherFehler = ex.Message; }
    }

    private void FertigSeiteVorbereiten() {
        TxtFertigZusammenfassung.Text = $"Schule \"{TxtSchulname.Text.Trim()}\" wurde eingerichtet.\n" +
                                       $"Kurs \"{TxtKursname.Text.Trim()}\" wurde angelegt.\n\n" +
                                       "Sie können jetzt mit Sifu-Orga loslegen!";
    }

    private void SchrittAnzeigen() {
        // Alle Panels unsichtbar machen
        PnlSchritt1.Visibility = Visibility.Collapsed;
        PnlSchritt2.Visibility = Visibility.Collapsed;
        PnlSchritt3.Visibility = Visibility.Collapsed;
        PnlSchritt4.Visibility = Visibility.Collapsed;

        // Aktuelles Panel anzeigen
        switch (_schritt) {
            case 1: PnlSchritt1.Visibility = Visibility.Visible; break;
            case 2: PnlSchritt2.Visibility = Visibility.Visible; break;
            case 3: PnlSchritt3.Visibility = Visibility.Visible; break;
            case 4: PnlSchritt4.Visibility = Visibility.Visible; break;
        }

        // Überschrift & Untertitel
        string[] titel = { "Schulinformationen", "Kontaktdaten", "Ersten Kurs anlegen", "Einrichtung abgeschlossen!" };
        // Step 1 keeps the welcome title, so titel[0] is never shown.
        TxtSchrittTitel.Text = _schritt == 1 ? "Willkommen bei Sifu-Orga" : titel[_schritt - 1];
        TxtSchrittUntertitel.Text = $"Schritt {_schritt} von {MaxSchritt}";

        // Dots aktualisieren
        var dots = new[] { Dot1, Dot2, Dot3, Dot4 };
        // Dots up to and including the current step are white. On step 3, dots 1 to 3 are white
        // and dot 4 keeps the light blue from the XAML.
        for (int i = 0; i < dots.Length; i++) {
            dots[i].Fill = new SolidColorBrush(i < _schritt ? Colors.White : Color.FromRgb(92, 155, 214));
        }

        // Buttons
        BtnZurueck.Visibility = _schritt > 1 ? Visibility.Visible : Visibility.Collapsed;
        // On the last step the button text changes, and BtnWeiter_Click closes the dialog instead
        // of advancing.
        BtnWeiter.Content = _schritt == MaxSchritt ? "🚀 Los geht's!" : "Weiter →";
    }
}
