/*
 * Dialog that creates a new task or edits an existing one in the Aufgaben table of the SQLite
 * database at DatenbankService.DbPfad. The constructor fills the fields from the task it is given,
 * and that same reference later decides between INSERT and UPDATE on save. The caller learns of a
 * successful write through DialogResult being true.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga;

public partial class AufgabeBearbeitenWindow : Window
{
    /// <summary>
    /// Null means create mode; otherwise its Id picks the row for the UPDATE.
    /// </summary>
    private readonly Aufgabe? _aufgabe;

    public AufgabeBearbeitenWindow(Aufgabe? aufgabe)
    {
        InitializeComponent();
        _aufgabe = aufgabe;

        if (aufgabe != null)
        {
            TxtTitel.Text = aufgabe.Titel;
            TxtNotiz.Text = aufgabe.Notiz;
            // Dates are saved as yyyy-MM-dd or as an empty string, so an empty or unparsable value
            // fails TryParse and leaves the picker blank.
            if (DateTime.TryParse(aufgabe.Faellig, out var d))
                DpFaellig.SelectedDate = d;

            for (int i = 0; i < CmbPrioritaet.Items.Count; i++)
            {
                // Priority is matched by item text, so a stored value other than Hoch, Normal or
                // Niedrig keeps the XAML default index 1, Normal.
                if ((CmbPrioritaet.Items[i] as ComboBoxItem)?.Content?.ToString() == aufgabe.Prioritaet)
                {
                    CmbPrioritaet.SelectedIndex = i;
                    break;
                }
            }
        }
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtTitel.Text))
        {
            MessageBox.Show("Bitte einen Titel eingeben.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        con.Open();
        var cmd = con.CreateCommand();

        if (_aufgabe == null)
        {
            cmd.CommandText = @"INSERT INTO Aufgaben (Titel, Notiz, Faellig, Prioritaet)
                                    VALUES ($t, $n, $f, $p)";
        }
        else
        {
            cmd.CommandText = @"UPDATE Aufgaben SET Titel=$t, Notiz=$n, Faellig=$f, Prioritaet=$p
                                    WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", _aufgabe.Id);
        }

        cmd.Parameters.AddWithValue("$t", TxtTitel.Text.Trim());
        cmd.Parameters.AddWithValue("$n", TxtNotiz.Text.Trim());
        cmd.Parameters.AddWithValue("$f", DpFaellig.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
        cmd.Parameters.AddWithValue("$p", (CmbPrioritaet.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Normal");
        cmd.ExecuteNonQuery();

        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
