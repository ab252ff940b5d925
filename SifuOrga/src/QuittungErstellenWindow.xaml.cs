/*
 * Collects a receipt's member, date, amount, purpose, payment method and notes, checks them and
 * writes them to the Quittungen table in the SQLite file at DatenbankService.DbPfad. The
 * parameterless constructor starts a new receipt dated today, while the other fills the fields
 * from an existing Quittung; whether _quittung is set decides between INSERT and UPDATE on save.
 * New receipts are numbered by NaechsteNummer and opened in QuittungDruckWindow before the dialog
 * returns true.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga;

public partial class QuittungErstellenWindow : Window
{
    /// <summary>
    /// Null for a new receipt; when set, saving updates this row by its Id and keeps its Nummer.
    /// </summary>
    private readonly Quittung? _quittung;
    /// <summary>
    /// Stays 0 unless a member comes from the search dialog or from the receipt being edited.
    /// </summary>
    private int _mitgliedId = 0;
    private string _mitgliedName = "";

    // Neue Quittung
    public QuittungErstellenWindow()
    {
        InitializeComponent();
        DpDatum.SelectedDate = DateTime.Today;
    }

    // Quittung bearbeiten
    public QuittungErstellenWindow(Quittung quittung)
    {
        InitializeComponent();
        _quittung = quittung;
        TxtTitel.Text = "Quittung bearbeiten";

        _mitgliedId = quittung.MitgliedId;
        _mitgliedName = quittung.MitgliedName;
        TxtMitglied.Text = quittung.MitgliedName;

        // The stored date is a dd.MM.yyyy string parsed with the current culture; if it can't be
        // read, today is shown instead.
        DpDatum.SelectedDate = DateTime.TryParse(quittung.Datum, out var d) ? d : DateTime.Today;
        // Shows the amount with a decimal comma, e.g. 12.5 becomes "12,50" when F2 yields a dot;
        // saving turns the comma back into a dot before parsing.
        TxtBetrag.Text = quittung.Betrag.ToString("F2").Replace(".", ",");
        TxtZweck.Text = quittung.Zweck;
        TxtNotizen.Text = quittung.Notizen;

        // Zahlungsart auswählen
        foreach (ComboBoxItem item in CmbZahlungsart.Items)
            if (item.Content.ToString() == quittung.Zahlungsart)
            { CmbZahlungsart.SelectedItem = item; break; }
    }

    private void BtnMitgliedSuchen_Click(object sender, RoutedEventArgs e)
    {
        var win = new MitgliedSucheWindow();
        // Only a confirmed dialog with a selected member changes the stored id and name.
        if (win.ShowDialog() == true && win.GewaehltesMitglied != null)
        {
            _mitgliedId   = win.GewaehltesMitglied.Id;
            _mitgliedName = win.GewaehltesMitglied.Vorname + " " +  win.GewaehltesMitglied.Nachname;
            TxtMitglied.Text   = _mitgliedName;
        }
    }

    /// <summary>
    /// The number follows the highest number part after the dash in the whole table, or the row
    /// count if that is larger: with 41 the result is Q, the current year, a dash and 0042,
    /// because D4 pads to four digits.
    /// </summary>
    private string NaechsteNummer()
    {
        using var c = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        c.Open();
        var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT MAX(COUNT(*), IFNULL(MAX(CAST(substr(Nummer, instr(Nummer, '-') + 1) AS INTEGER)), 0)) FROM Quittungen";
        var hoechsteNummer = (long)cmd.ExecuteScalar()!;
        return $"Q{DateTime.Now.Year}-{(hoechsteNummer + 1):D4}";
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (DpDatum.SelectedDate == null ||
            string.IsNullOrWhiteSpace(TxtBetrag.Text) ||
            string.IsNullOrWhiteSpace(TxtZweck.Text))
        {
            MessageBox.Show("Datum, Betrag und Zweck sind Pflichtfelder.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With the comma swapped for a dot, invariant parsing reads "12,50" as 12.5.
        if (!double.TryParse(TxtBetrag.Text.Replace(",", "."),
            System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double betrag))
        {
            MessageBox.Show("Bitte einen gültigen Betrag eingeben.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        using var c = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        c.Open();
        var cmd = c.CreateCommand();

        // Editing keeps the existing number, so only new receipts query the next one.
        string nummer = _quittung?.Nummer ?? NaechsteNummer();

        if (_quittung == null)
        {
            cmd.CommandText = @"INSERT INTO Quittungen 
                    (Nummer, Datum, MitgliedId, MitgliedName, Betrag, Zweck, Zahlungsart, Notizen)
                    VALUES ($nr, $d, $mid, $mn, $b, $z, $za, $no)";
        }
        else
        {
            cmd.CommandText = @"UPDATE Quittungen SET
                    Datum=$d, MitgliedId=$mid, MitgliedName=$mn,
                    Betrag=$b, Zweck=$z, Zahlungsart=$za, Notizen=$no
                    WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", _quittung.Id);
        }

        cmd.Parameters.AddWithValue("$nr",  nummer);
        cmd.Parameters.AddWithValue("$d",   DpDatum.SelectedDate!.Value.ToString("dd.MM.yyyy"));
        cmd.Parameters.AddWithValue("$mid", _mitgliedId);
        // A name typed without using the search is saved trimmed, and its member id then stays 0.
        _mitgliedName = !string.IsNullOrEmpty(_mitgliedName) ? _mitgliedName : TxtMitglied.Text.Trim();
        cmd.Parameters.AddWithValue("$mn",  _mitgliedName);
        cmd.Parameters.AddWithValue("$b",   betrag);
        cmd.Parameters.AddWithValue("$z",   TxtZweck.Text.Trim());
        // Falls back to "bar" when nothing is selected.
        cmd.Parameters.AddWithValue("$za",  (CmbZahlungsart.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "bar");
        cmd.Parameters.AddWithValue("$no",  TxtNotizen.Text.Trim());
        cmd.ExecuteNonQuery();
        
        if (_quittung == null)
        {
            var neueQuittung = new Quittung
            {
                Nummer      = nummer,
                Datum       = DpDatum.SelectedDate!.Value.ToString("dd.MM.yyyy"),
                MitgliedName = _mitgliedName,
                Betrag      = betrag,
                Zweck       = TxtZweck.Text.Trim(),
                Zahlungsart = (CmbZahlungsart.SelectedItem as ComboBoxItem)
                                ?.Content?.ToString() ?? "bar",
                Notizen     = TxtNotizen.Text.Trim()
            };
            // The print view is built from the values just saved and shown modally, so this dialog
            // closes only after the print view is closed.
            new QuittungDruckWindow(neueQuittung).ShowDialog();
        }
        
        // Setting DialogResult closes the window and reports success to the caller.
        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) =>
        DialogResult = false;
}
