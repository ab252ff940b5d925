/*
 * Records a cash payment of one member's fee for a month fixed by the caller, then reports it to
 * the learning platform. The member is picked in MitgliedSucheWindow, which also prefills the
 * amount from the member's VPreis. Saving upserts one row per member and month into
 * Beitragszahlungen and sets the fee comparison to today. It then reloads the member's record and
 * sends it so access and grade are reported.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga;

public partial class BarzahlungWindow : Window
{
    private string _mitgliedName = "";
    private readonly int _monat;
    private readonly int _jahr;
    /// <summary>
    /// Stays zero until a member is chosen, and saving is refused while it is zero.
    /// </summary>
    private int _mitgliedId;
    private double _beitrag;

    public BarzahlungWindow(int monat, int jahr)
    {
        InitializeComponent();
        _monat = monat;
        _jahr = jahr;
        string[] monate = ["Januar","Februar","März","April","Mai","Juni",
                           "Juli","August","September","Oktober","November","Dezember"];
        // monat must be 1 to 12 because it indexes the names as monat - 1; monat 3 shows März
        // followed by the year.
        TxtMonat.Text = $"{monate[monat - 1]} {jahr}";
    }

    private void BtnMitgliedSuchen_Click(object sender, RoutedEventArgs e)
    {
        var sw = new MitgliedSucheWindow();
        if (sw.ShowDialog() == true && sw.GewaehltesMitglied != null)
        {
            var m = sw.GewaehltesMitglied;
            _mitgliedId = m.Id;
            _mitgliedName = m.Nachname + ", " + m.Vorname;
            TxtMitglied.Text = _mitgliedName;
            // VPreis may use a comma as decimal mark, so it becomes a point before invariant
            // parsing; 45,50 parses as 45.5 and shows back as 45,50.
            double.TryParse(m.VPreis?.Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out _beitrag);
            TxtBetrag.Text = _beitrag.ToString("F2").Replace(".", ",");
        }
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (_mitgliedId == 0)
        {
            MessageBox.Show("Bitte ein Mitglied auswählen.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The amount field stays editable, so it is parsed again the same way and must be above
        // zero.
        if (!double.TryParse(TxtBetrag.Text.Replace(",", "."),
            NumberStyles.Any, CultureInfo.InvariantCulture, out double betrag) || betrag <= 0)
        {
            MessageBox.Show("Bitte einen gültigen Betrag eingeben.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Month key is the year plus the zero-padded month, so month 3 gives the year followed by
        // -03.
        string monStr = $"{_jahr}-{_monat:D2}";
        string zahlungsart = (CmbZahlungsart.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "bar";

        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Beitragszahlungen 
                (MitgliedId, MitgliedName, Monat, Betrag, Bezahlt, Zahlungsart, Notiz, BezahltAm)
                VALUES ($mid, $mn, $mo, $b, 1, $za, $no, $ba)
                ON CONFLICT(MitgliedId, Monat) DO UPDATE SET 
                Bezahlt=1, Betrag=$b, Zahlungsart=$za, Notiz=$no, BezahltAm=$ba";
        cmd.Parameters.AddWithValue("$mid", _mitgliedId);
        cmd.Parameters.AddWithValue("$mn", _mitgliedName);
        cmd.Parameters.AddWithValue("$mo", monStr);
        cmd.Parameters.AddWithValue("$b", betrag);
        cmd.Parameters.AddWithValue("$za", zahlungsart);
        cmd.Parameters.AddWithValue("$no", TxtNotiz.Text.Trim());
        cmd.Parameters.AddWithValue("$ba", DateTime.Now.ToString("dd.MM.yyyy"));
        cmd.ExecuteNonQuery();

        DatenbankService.LetzterBeitragsAbgleichAufHeuteSetzen();
        LernplattformSyncService.LetzterAbgleichMelden();

        // The member is reloaded by Id after the write so the report carries the stored data; with
        // no match nothing is reported.
        var mitgliedNachDieserBuchung = DatenbankService.MitgliederLaden("", "Alle", "Alle")
            .FirstOrDefault(mf => mf.Id == _mitgliedId);
        if (mitgliedNachDieserBuchung != null)
            LernplattformSyncService.ZugangUndGradMelden(mitgliedNachDieserBuchung);

        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
