/*
 * Dialog that adds or edits a calendar entry, written straight into the Termine table through
 * SQLite. The given date preselects the picker. A non-null Termin switches to edit mode and fills
 * in its stored values.
 */
using Microsoft.Data.Sqlite;
using System.Windows;

namespace SifuOrga;

public partial class TerminBearbeitenWindow : Window
{
    private readonly Termin? _termin;

    public TerminBearbeitenWindow(DateTime datum, Termin? termin)
    {
        InitializeComponent();
        _termin          = termin;
        DpDatum.SelectedDate = datum;

        if (termin != null)
        {
            TxtTitel.Text  = termin.Titel;
            // The stored date replaces the given one only if it parses; otherwise the passed date
            // stays selected.
            if (DateTime.TryParse(termin.Datum, out var d))
                DpDatum.SelectedDate = d;
            TxtUhrzeit.Text = termin.Uhrzeit;
            TxtNotiz.Text   = termin.Notiz;
        }
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtTitel.Text) || DpDatum.SelectedDate == null)
        {
            MessageBox.Show("Bitte Titel und Datum eingeben.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();

        // Null means INSERT and otherwise UPDATE by Id. Both statements use the same parameter
        // names, and $id is only added for the update.
        if (_termin == null)
        {
            cmd.CommandText = @"INSERT INTO Termine (Titel, Datum, Uhrzeit, Notiz)
                                    VALUES ($t, $d, $u, $n)";
        }
        else
        {
            cmd.CommandText = @"UPDATE Termine SET Titel=$t, Datum=$d, Uhrzeit=$u, Notiz=$n
                                    WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", _termin.Id);
        }

        cmd.Parameters.AddWithValue("$t", TxtTitel.Text.Trim());
        // The date is stored as four-digit year, month and day separated by dashes. Time and note
        // are saved as trimmed free text without checks.
        cmd.Parameters.AddWithValue("$d", DpDatum.SelectedDate!.Value.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$u", TxtUhrzeit.Text.Trim());
        cmd.Parameters.AddWithValue("$n", TxtNotiz.Text.Trim());
        cmd.ExecuteNonQuery();

        // Reached only when the write did not throw; database errors propagate out of the click
        // handler.
        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
