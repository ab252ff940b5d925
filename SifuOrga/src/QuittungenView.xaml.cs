/*
 * Manages payment receipts kept in the Quittungen table of the local SQLite database. The
 * constructor creates the table if it is missing, then reads every row into _alleQuittungen.
 * Searching filters that cached list without touching the database, while creating, editing and
 * deleting reload it. Creating and editing go through QuittungErstellenWindow, and printing hands
 * the selected receipt to QuittungDruckWindow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

/// <summary>
/// One receipt row; BetragAnzeige is the grid's amount text, formatted the same way as on the print
/// window.
/// </summary>
public class Quittung
{
    public int    Id           { get; set; }
    public string Nummer       { get; set; } = "";
    public string Datum        { get; set; } = "";
    public int    MitgliedId   { get; set; }
    public string MitgliedName { get; set; } = "";
    public double Betrag       { get; set; }
    public string Zweck        { get; set; } = "";
    /// <summary>
    /// The default "bar" applies only to new objects; rows read with a NULL Zahlungsart get an
    /// empty string instead.
    /// </summary>
    public string Zahlungsart  { get; set; } = "bar";
    public string Notizen      { get; set; } = "";

    public string BetragAnzeige => $"{Betrag:F2} EUR".Replace(".", ",");
}

public partial class QuittungenView : UserControl
{
    /// <summary>
    /// Holds the full result of the last load; Filtern works only from this list.
    /// </summary>
    private List<Quittung> _alleQuittungen = new();
    private string _suche = "";

    public QuittungenView()
    {
        InitializeComponent();
        TabelleAnlegen();
        Laden();
    }

    /// <summary>
    /// IF NOT EXISTS makes repeated calls harmless, and the call must come before Laden, whose
    /// SELECT fails on a missing table. ErstelltAm is filled by SQLite with local time and never
    /// read here.
    /// </summary>
    internal static void TabelleAnlegen()
    {
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Quittungen (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Nummer TEXT NOT NULL,
                    Datum TEXT NOT NULL,
                    MitgliedId INTEGER,
                    MitgliedName TEXT,
                    Betrag REAL NOT NULL,
                    Zweck TEXT DEFAULT '',
                    Zahlungsart TEXT DEFAULT 'bar',
                    Notizen TEXT DEFAULT '',
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
                )";
        cmd.ExecuteNonQuery();
    }

    private void Laden()
    {
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        // Datum is TEXT, so rows are reordered after reading by the parsed date, newest first; rows
        // with equal Datum show the higher Id first.
        cmd.CommandText = @"SELECT Id, Nummer, Datum, MitgliedId, MitgliedName, 
                                Betrag, Zweck, Zahlungsart, Notizen
                                FROM Quittungen ORDER BY Datum DESC, Id DESC";

        _alleQuittungen = new List<Quittung>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            _alleQuittungen.Add(new Quittung
            {
                Id = r.GetInt32(0),
                Nummer = r.IsDBNull(1) ? "" : r.GetString(1),
                Datum = r.IsDBNull(2) ? "" : r.GetString(2),
                MitgliedId = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                MitgliedName = r.IsDBNull(4) ? "" : r.GetString(4),
                Betrag = r.IsDBNull(5) ? 0 : r.GetDouble(5),
                Zweck = r.IsDBNull(6) ? "" : r.GetString(6),
                Zahlungsart = r.IsDBNull(7) ? "" : r.GetString(7),
                Notizen = r.IsDBNull(8) ? "" : r.GetString(8)
            });
        }
        _alleQuittungen = _alleQuittungen.OrderByDescending(q => DatumSortierwert(q.Datum))
            .ThenByDescending(q => q.Id).ToList();
        Filtern();
    }

    private static DateTime DatumSortierwert(string datum) =>
        DateTime.TryParse(datum, new CultureInfo("de-DE"), DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    private void Filtern()
    {
        // An empty search shows every receipt. Name and Zweck are compared in lower case, so
        // "beitrag" finds "Beitrag", while Nummer matches case-sensitively.
        var gefiltert = _alleQuittungen.Where(q =>
            string.IsNullOrEmpty(_suche) ||
            q.MitgliedName.ToLower().Contains(_suche.ToLower()) ||
            q.Nummer.Contains(_suche) ||
            q.Zweck.ToLower().Contains(_suche.ToLower())
        ).ToList();

        QuittungenGrid.ItemsSource = gefiltert;
    }

    private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
    {
        _suche = TxtSuche.Text;
        Filtern();
    }

    private void QuittungenGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => BearbeitenOeffnen();

    private void BtnNeu_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new QuittungErstellenWindow();
        // Reloads only when the dialog returns true, so cancelling leaves the list as it was.
        if (dlg.ShowDialog() == true) Laden();
    }

    private void BearbeitenOeffnen()
    {
        // A double click with no selected row does nothing.
        if (QuittungenGrid.SelectedItem is not Quittung q) return;
        var dlg = new QuittungErstellenWindow(q);
        if (dlg.ShowDialog() == true) Laden();
    }

    private void BtnDrucken_Click(object sender, RoutedEventArgs e)
    {
        if (QuittungenGrid.SelectedItem is not Quittung q)
        {
            MessageBox.Show("Bitte eine Quittung auswählen.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new QuittungDruckWindow(q);
        dlg.ShowDialog();
    }

    private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (QuittungenGrid.SelectedItem is not Quittung q) return;
        // Any answer other than Yes stops here, before the database is opened.
        if (MessageBox.Show($"Quittung Nr. '{q.Nummer}' wirklich löschen?", "Löschen bestätigen",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Quittungen WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", q.Id);
        cmd.ExecuteNonQuery();
        // Reloads from the database so the deleted row disappears and the current search is
        // applied again.
        Laden();
    }
}
