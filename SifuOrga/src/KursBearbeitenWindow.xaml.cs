/*
 * Dialog for creating or editing one course. The parameterless constructor starts a new course
 * with id 0, and the other constructor fills the fields from an existing Kurs. Saving checks that
 * a name was entered, builds a fresh Kurs from the trimmed inputs and passes it to
 * DatenbankService.KursSpeichern. It then sets DialogResult to true so the caller reloads its
 * lists.
 */
using System.Windows;

namespace SifuOrga;

public partial class KursBearbeitenWindow : Window
{
    /// <summary>
    /// Stays 0 for a new course; the edit constructor copies the existing id so the save carries
    /// it.
    /// </summary>
    private int _id = 0;

    public KursBearbeitenWindow()
    {
        InitializeComponent();
        CmbTag.SelectedIndex = 0;
    }

    public KursBearbeitenWindow(Kurs k) : this()
    {
        _id = k.Id;
        TxtName.Text = k.Name;
        TxtZeit.Text = k.Zeit;
        TxtTrainer.Text = k.Trainer;
        TxtBeschreibung.Text = k.Beschreibung;
        ChkAktiv.IsChecked = k.Aktiv;

        // Tag-ComboBox vorselektieren
        for (int i = 0; i < CmbTag.Items.Count; i++)
        {
            // Matches on the ComboBoxItem's text content; if no item equals k.Tag, index 0 from
            // the parameterless constructor stays selected.
            if ((CmbTag.Items[i] as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() == k.Tag)
            {
                CmbTag.SelectedIndex = i;
                break;
            }
        }
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            MessageBox.Show("Bitte Name eingeben.", "Pflichtfeld",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Kurs k = new Kurs();
        k.Id = _id;
        k.Name = TxtName.Text.Trim();
        // Falls back to an empty string when no day item is selected.
        k.Tag = (CmbTag.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "";
        k.Zeit = TxtZeit.Text.Trim();
		k.Trainer = TxtTrainer.Text.Trim();
		k.Beschreibung = TxtBeschreibung.Text.Trim();
        k.Aktiv = ChkAktiv.IsChecked ?? false;

        DatenbankService.KursSpeichern(k);
        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
