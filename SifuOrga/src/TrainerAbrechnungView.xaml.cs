/*
 * Builds a monthly trainer statement from the TrainerEinsatz table and shows the sessions behind a
 * chosen row. The month and year combo boxes set _monat and _jahr. Each change, or the refresh
 * button, runs Laden, which groups the month's sessions per trainer, resolves an hourly rate and
 * writes the totals. Selecting a row runs a second query for that trainer's individual dates and
 * courses over the same month range. Both queries compare the stored date as a string against the
 * range bounds, so dates are expected in yyyy-MM-dd form.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TabControl = System.Windows.Controls.TabControl;

namespace SifuOrga;

/// <summary>
/// One row of the detail grid: Datum keeps the raw stored date, and DatumAnzeige holds the
/// formatted German form shown in the grid.
/// </summary>
public class TrainerEinsatzDetailZeile
{
    public string Datum { get; set; } = "";
    public string DatumAnzeige { get; set; } = "";
    public string KursName { get; set; } = "";
}

public partial class TrainerAbrechnungView : UserControl
{
    /// <summary>
    /// The selected month (1 to 12) and year start at today's date, and every query derives its
    /// date range from these two.
    /// </summary>
    private int _monat = DateTime.Now.Month;
    private int _jahr  = DateTime.Now.Year;
    /// <summary>
    /// Rows of the current statement, replaced on each load and used for the two totals.
    /// </summary>
    private List<TrainerAbrechnungZeile> _zeilen = new();

    public TrainerAbrechnungView()
    {
        InitializeComponent();
        MonatJahrFuellen();
        Laden();
    }

    private void MonatJahrFuellen()
    {
        CmbMonat.Items.Clear();
        string[] monate = { "Januar","Februar","März","April","Mai","Juni",
                            "Juli","August","September","Oktober","November","Dezember" };
        foreach (var m in monate) CmbMonat.Items.Add(m);
        // The month list is zero-based, so month 5 selects index 4 ("Mai").
        CmbMonat.SelectedIndex = _monat - 1;

        CmbJahr.Items.Clear();
        // Offers two past years, the current year and the next one, so in 2025 that is 2023 to
        // 2026. The items are boxed ints, so setting SelectedItem to _jahr matches by value.
        for (int j = _jahr - 2; j <= _jahr + 1; j++) CmbJahr.Items.Add(j);
        CmbJahr.SelectedItem = _jahr;
    }

    private void Laden()
    {
        // Range bounds as strings: for February 2024, von is "2024-02-01" and bis is "2024-02-29",
        // with leap years taken from DaysInMonth.
        string von = $"{_jahr}-{_monat:D2}-01";
        string bis = $"{_jahr}-{_monat:D2}-{DateTime.DaysInMonth(_jahr, _monat):D2}";

        _zeilen = new List<TrainerAbrechnungZeile>();
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();

        var cmd = conn.CreateCommand();
        // Counts sessions per trainer id and name and picks a rate. A non-empty rate of a member
        // with function Instruktor or Sifu (stored as -Id) wins, then a non-empty Trainer rate,
        // else '0'. Rows with TrainerId 0 are left out, and one id stored under two different
        // names yields two rows.
        cmd.CommandText = @"
                SELECT te.TrainerId, te.TrainerName, COUNT(*) as Anzahl,
                       COALESCE(NULLIF(m.Stundensatz,''), NULLIF(t.Stundensatz,''), '0') as Satz
                FROM TrainerEinsatz te
                LEFT JOIN Mitglieder m ON m.Id = -te.TrainerId AND m.Funktion IN ('Instruktor','Sifu')
                LEFT JOIN Trainer t ON t.Id = te.TrainerId
                WHERE te.Datum >= $von AND te.Datum <= $bis AND te.TrainerId <> 0
                GROUP BY te.TrainerId, te.TrainerName
                ORDER BY te.TrainerName";
        cmd.Parameters.AddWithValue("$von", von);
        cmd.Parameters.AddWithValue("$bis", bis);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Turns a comma into a dot before invariant parsing, so "12,50" becomes 12.50; text
            // that still fails to parse leaves satz at 0.
            decimal.TryParse(
                (reader.IsDBNull(3) ? "0" : reader.GetString(3)).Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal satz);
            _zeilen.Add(new TrainerAbrechnungZeile
            {
                TrainerId       = reader.GetInt32(0),
                Name            = reader.IsDBNull(1) ? "" : reader.GetString(1),
                AnzahlEinsaetze = reader.GetInt32(2),
                Stundensatz     = satz
            });
        }

        // Assigning a new list clears the grid selection, which is why the detail panel is hidden
        // at the end.
        DgTrainer.ItemsSource = _zeilen;

        // Summen
        TxtGesamtEinsaetze.Text = _zeilen.Sum(z => z.AnzahlEinsaetze).ToString();
        // Formats the sum with two decimals and swaps dots for commas to show a German-style
        // amount.
        TxtGesamtbetrag.Text    = (_zeilen.Sum(z => z.Gesamtbetrag).ToString("F2") + " €").Replace(".", ",");

        PnlDetail.Visibility = Visibility.Collapsed;
    }

    private void DgTrainer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as after a reload, hides the panel instead of querying.
        if (DgTrainer.SelectedItem is not TrainerAbrechnungZeile ausgewaehlt)
        {
            PnlDetail.Visibility = Visibility.Collapsed;
            return;
        }

        string von = $"{_jahr}-{_monat:D2}-01";
        string bis = $"{_jahr}-{_monat:D2}-{DateTime.DaysInMonth(_jahr, _monat):D2}";

        var details = new List<TrainerEinsatzDetailZeile>();
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();

        var cmd = conn.CreateCommand();
        // Lists every session of the selected trainer id in the month, oldest first. A session
        // whose course row no longer exists shows "(Kurs gelöscht)".
        cmd.CommandText = @"
                SELECT te.Datum, COALESCE(k.Name, '(Kurs gelöscht)')
                FROM TrainerEinsatz te
                LEFT JOIN Kurse k ON k.Id = te.KursId
                WHERE te.TrainerId = $tid AND te.Datum >= $von AND te.Datum <= $bis
                ORDER BY te.Datum";
        cmd.Parameters.AddWithValue("$tid", ausgewaehlt.TrainerId);
        cmd.Parameters.AddWithValue("$von", von);
        cmd.Parameters.AddWithValue("$bis", bis);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string roh = reader.GetString(0);
            // "2024-05-03" becomes "03.05.2024 (Freitag)" with German day names; a date in any
            // other format is shown as stored.
            string anzeige = DateTime.TryParseExact(roh, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
                ? d.ToString("dd.MM.yyyy (dddd)", new System.Globalization.CultureInfo("de-DE"))
                : roh;

            details.Add(new TrainerEinsatzDetailZeile
            {
                Datum      = roh,
                DatumAnzeige = anzeige,
                KursName   = reader.GetString(1)
            });
        }

        // Reuses the row's count and its formatted rate and total, so the title matches the grid
        // line.
        TxtDetailTitel.Text = $"Einsätze von {ausgewaehlt.Name} im {CmbMonat.Text} {_jahr} ({ausgewaehlt.AnzahlEinsaetze}× à {ausgewaehlt.StundensatzAnzeige} = {ausgewaehlt.GesamtbetragAnzeige})";
        DgDetail.ItemsSource = details;
        PnlDetail.Visibility = Visibility.Visible;
    }

    private void CmbMonat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex 0 gives January, and the new month is loaded at once with the current
        // year.
        _monat = CmbMonat.SelectedIndex + 1;
        Laden();
    }

    private void CmbJahr_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The type test skips selection changes that leave no int item selected.
        if (CmbJahr.SelectedItem is int j)
        {
            _jahr = j;
            Laden();
        }
    }

    private void BtnAktualisieren_Click(object sender, RoutedEventArgs e) => Laden();

}
