/*
 * Shows one grid that merges active members whose Funktion is Instruktor or Sifu with the rows of
 * the Trainer table, each with the course names assigned for today's local date. When the view
 * loads it first makes sure the schema exists, then rewrites old Grad values, then reads both
 * sources into _alle. The search text and filter choice are kept in fields, and Filtern applies
 * them to _alle in memory, so typing never queries the database. Edits and deletes write to the
 * database and end with a full Laden. Two small display classes for amounts and tariffs sit
 * alongside.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SifuOrga;

public partial class TrainerView : UserControl
{
    /// <summary>
    /// All rows from the last Laden, internal first, then external; it starts empty so Filtern
    /// works before the first load.
    /// </summary>
    private List<TrainerZeile> _alle = new List<TrainerZeile>();
    private string _suche  = "";
    /// <summary>
    /// Must match a ComboBoxItem's text exactly, because Filtern compares against those strings.
    /// </summary>
    private string _filter = "Alle";

    public TrainerView()
    {
        InitializeComponent();
        // Runs on every Loaded event, not once, so each step must tolerate being repeated. The
        // order matters because the migration and the internal query both use the Funktion column
        // that TabelleAnlegen adds.
        Loaded += (_, _) =>
        {
            TabelleAnlegen();
            FunktionMigrieren();
            Laden();
        };
    }

    internal static void TabelleAnlegen()
    {
        using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Trainer (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Vorname TEXT NOT NULL,
                    Nachname TEXT NOT NULL,
                    Telefon TEXT DEFAULT '',
                    Email TEXT DEFAULT '',
                    Aktiv INTEGER DEFAULT 1,
                    Notizen TEXT DEFAULT '',
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
                );
                CREATE TABLE IF NOT EXISTS TrainerKurse (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TrainerId INTEGER NOT NULL,
                    KursId INTEGER NOT NULL,
                    Datum TEXT NOT NULL,
                    FOREIGN KEY (TrainerId) REFERENCES Trainer(Id) ON DELETE CASCADE,
                    FOREIGN KEY (KursId) REFERENCES Kurse(Id) ON DELETE CASCADE
                );";
        // Both statements use IF NOT EXISTS, so later runs change nothing.
        cmd.ExecuteNonQuery();

        // SQLite has no ADD COLUMN IF NOT EXISTS, so after the first run this ALTER throws because
        // Funktion already exists; the empty catch lets the method finish anyway.
        try
        {
            var alter = conn.CreateCommand();
            alter.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Funktion TEXT DEFAULT ''";
            alter.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Moves old role values out of Grad into Funktion, then renames grades. For example, Grad '2.
    /// Schülerstufe' becomes '2. SG', and 'Schüler' or 'Techniker' become empty. Once the old
    /// values are gone a rerun matches no rows, so repeated loads are harmless.
    /// </summary>
    private void FunktionMigrieren()
    {
        // Any database error in the migration is swallowed, so the Loaded handler still goes on to
        // Laden.
        try
        {
            using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Touches only rows with an empty Funktion, so a role already set is never
            // overwritten. Grad is cleared because the role now lives in Funktion.
            cmd.CommandText = @"UPDATE Mitglieder SET Funktion='Instruktor', Grad=''
                    WHERE Grad='Instruktor' AND (Funktion IS NULL OR Funktion='')";
            cmd.ExecuteNonQuery();
            cmd.CommandText = @"UPDATE Mitglieder SET Funktion='Sifu', Grad=''
                    WHERE Grad='Sifu' AND (Funktion IS NULL OR Funktion='')";
            cmd.ExecuteNonQuery();

            var umbenennungen = new Dictionary<string, string>
            {
                { "Schüler", "" },
                { "1. Schülerstufe", "1. SG" },
                { "2. Schülerstufe", "2. SG" },
                { "3. Schülerstufe", "3. SG" },
                { "Techniker", "" }
            };
            foreach (var kv in umbenennungen)
            {
                var upd = conn.CreateCommand();
                upd.CommandText = "UPDATE Mitglieder SET Grad=$neu WHERE Grad=$alt";
                upd.Parameters.AddWithValue("$neu", kv.Value);
                upd.Parameters.AddWithValue("$alt", kv.Key);
                upd.ExecuteNonQuery();
            }
        }
        catch { }
    }

    /// <summary>
    /// Maps SQL NULL to an empty string, so the fields read through it are never null when Filtern
    /// searches them.
    /// </summary>
    private static string Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    private void Laden()
    {
        _alle = new List<TrainerZeile>();
        using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();

        var cmdIntern = conn.CreateCommand();
        // The LEFT JOINs keep members who have no course today; for them GROUP_CONCAT yields NULL,
        // which Text turns into an empty KurseAnzeige. Grouping by m.Id folds several courses into
        // one string, so courses A and B give 'A, B'.
        cmdIntern.CommandText = @"
                SELECT m.Id, m.Vorname, m.Nachname, m.Telefon, m.Email, m.Grad,
                       COALESCE(m.Funktion,''), m.Notizen,
                       GROUP_CONCAT(k.Name, ', ') as Kurse
                FROM Mitglieder m
                LEFT JOIN TrainerEinsatz te ON te.TrainerId = -m.Id AND te.Datum = date('now','localtime')
                LEFT JOIN Kurse k ON k.Id = te.KursId
                WHERE m.Status = 'aktiv'
                  AND m.Funktion IN ('Instruktor','Sifu')
                GROUP BY m.Id
                ORDER BY m.Nachname, m.Vorname";
        using var rIntern = cmdIntern.ExecuteReader();
        while (rIntern.Read())
        {
            // Internal rows carry the member key in MitgliedId and leave Id unset. Aktiv is fixed
            // to true because the query keeps only rows with Status 'aktiv'.
            _alle.Add(new TrainerZeile
            {
                MitgliedId   = rIntern.GetInt32(0),
                Vorname      = Text(rIntern, 1),
                Nachname     = Text(rIntern, 2),
                Telefon      = Text(rIntern, 3),
                Email        = Text(rIntern, 4),
                Grad         = Text(rIntern, 5),
                Funktion     = Text(rIntern, 6),
                Notizen      = Text(rIntern, 7),
                KurseAnzeige = Text(rIntern, 8),
                Aktiv        = true,
                Quelle       = "intern"
            });
        }
        // Closes the first reader before the second command runs on the same connection.
        rIntern.Close();

        var cmdExtern = conn.CreateCommand();
        // Unlike the member query, this one also lists inactive external trainers.
        cmdExtern.CommandText = @"
                SELECT t.Id, t.Vorname, t.Nachname, t.Telefon, t.Email, t.Aktiv, t.Notizen, t.Stundensatz,
                       GROUP_CONCAT(k.Name, ', ') as Kurse
                FROM Trainer t
                LEFT JOIN TrainerKurse tk ON tk.TrainerId = t.Id
                    AND tk.Datum = date('now','localtime')
                LEFT JOIN Kurse k ON k.Id = tk.KursId
                GROUP BY t.Id
                ORDER BY t.Nachname, t.Vorname";
        using var rExtern = cmdExtern.ExecuteReader();
        while (rExtern.Read())
        {
            // External rows use Id, the Trainer key. Aktiv is true only for a stored 1, so NULL or
            // any other number counts as inactive.
            _alle.Add(new TrainerZeile
            {
                Id           = rExtern.GetInt32(0),
                Vorname      = Text(rExtern, 1),
                Nachname     = Text(rExtern, 2),
                Telefon      = Text(rExtern, 3),
                Email        = Text(rExtern, 4),
                Aktiv        = !rExtern.IsDBNull(5) && rExtern.GetInt32(5) == 1,
                Notizen      = Text(rExtern, 6),
                Stundensatz  = Text(rExtern, 7),
                KurseAnzeige = Text(rExtern, 8),
                Quelle       = "extern"
            });
        }

        // The counts cover all loaded rows, not the filtered ones, so the header stays the same
        // while the user searches.
        int intern = _alle.Count(x => x.Quelle == "intern");
        int @extern = _alle.Count(x => x.Quelle == "extern");
        TxtInterneAnzahl.Text = $"🏫 {intern} Interne";
        TxtExterneAnzahl.Text = $"🌐 {@extern} Externe";
        Filtern();
    }

    private void Filtern()
    {
        // Returns early if the grid does not exist yet, as can happen for events raised during
        // InitializeComponent.
        if (TrainerGrid == null) return;
        var liste = _alle.Where(t =>
        {
            // The role filter is checked first; an empty search keeps every row that passes it.
            if (_filter == "Interne Trainer" && t.Quelle != "intern") return false;
            if (_filter == "Externe Trainer" && t.Quelle != "extern") return false;
            if (string.IsNullOrEmpty(_suche)) return true;
            // Name, e-mail and Funktion match case-insensitively, while the phone number must
            // match as typed.
            string s = _suche.ToLower();
            return t.VollerName.ToLower().Contains(s)
                || t.Email.ToLower().Contains(s)
                || t.Telefon.Contains(s)
                || t.Funktion.ToLower().Contains(s);
        }).ToList();
        TrainerGrid.ItemsSource = liste;
    }

    private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
    {
        _suche = TxtSuche.Text;
        Filtern();
    }

    private void CmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Falls back to 'Alle' when nothing is selected, which turns off the role filter.
        _filter = (CmbFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
        Filtern();
    }

    private void TrainerGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => BearbeitenOeffnen();

    private void BtnNeu_Click(object sender, RoutedEventArgs e)
    {
        // Reloads only when the dialog returns true, so a cancelled dialog leaves the grid as it
        // was.
        var dlg = new TrainerBearbeitenWindow(null);
        if (dlg.ShowDialog() == true) Laden();
    }

    private void BtnBearbeiten_Click(object sender, RoutedEventArgs e) => BearbeitenOeffnen();

    /// <summary>
    /// Internal rows open the member dialog and external rows open the trainer dialog; in both
    /// cases the list is reloaded only if the dialog returns true.
    /// </summary>
    private void BearbeitenOeffnen()
    {
        if (TrainerGrid.SelectedItem is not TrainerZeile z) return;

        if (z.Quelle == "intern")
        {
            // Loads the member list with these arguments and picks the entry whose Id equals the
            // row's MitgliedId; if none matches, no dialog opens.
            var mitglied = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                .Find(x => x.Id == z.MitgliedId);
            if (mitglied != null)
            {
                var dlg = new MitgliedBearbeitenWindow(mitglied);
                if (dlg.ShowDialog() == true) Laden();
            }
        }
        else
        {
            // The dialog gets a new Trainer built from the row's fields, not the row itself.
            var dlg = new TrainerBearbeitenWindow(new Trainer
            {
                Id          = z.Id,
                Vorname     = z.Vorname,
                Nachname    = z.Nachname,
                Telefon     = z.Telefon,
                Email       = z.Email,
                Aktiv       = z.Aktiv,
                Notizen     = z.Notizen,
                Stundensatz = z.Stundensatz
            });
            if (dlg.ShowDialog() == true) Laden();
        }
    }

    private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (TrainerGrid.SelectedItem is not TrainerZeile z) return;

        // Internal trainers are members, so nothing is deleted here; the message sends the user to
        // the member profile.
        if (z.Quelle == "intern")
        {
            MessageBox.Show(z.VollerName + " ist ein internes Mitglied.\n\nBitte die Funktion im Mitgliederprofil entfernen um ihn aus der Trainer-Liste zu entfernen.",
                "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show("Externen Trainer '" + z.VollerName + "' wirklich löschen?",
                "Löschen bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();
        var cmd = conn.CreateCommand();
        // Deletes by the external Id, then Laden rebuilds the grid and the counts.
        cmd.CommandText = "DELETE FROM Trainer WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", z.Id);
        cmd.ExecuteNonQuery();
        Laden();
    }
}

/// <summary>
/// One payment assignment row for a grid; MitgliedId is nullable, so an entry can exist without a
/// member.
/// </summary>
public class ZuordnungsEintrag
{
    public int? MitgliedId      { get; set; }
    public string Typ           { get; set; } = "Beitrag";
    public string Anzeigename   { get; set; } = "";
    public string MitgliedName  { get; set; } = "";
    public string Kategorie     { get; set; } = "";
    public string Monat         { get; set; } = "";
    public double Betrag        { get; set; }
    /// <summary>
    /// Formats with the current culture, then swaps points for commas. For example, 12.5 under a
    /// culture with a decimal point gives '12.50 EUR' and then '12,50 EUR'.
    /// </summary>
    public string BetragAnzeige => $"{Betrag:F2} EUR".Replace(".", ",");
}

// Mitglied-Erweiterung für Grid-Anzeige
public class MitgliedMitTarif : Mitglied
{
    /// <summary>
    /// Accepts a comma or a point as the decimal mark by turning commas into points and parsing
    /// with the invariant culture. For example, '12,5' parses to 12.5. An empty VPreis shows a
    /// dash, and text that does not parse is shown unchanged.
    /// </summary>
    public string TarifAnzeige => string.IsNullOrEmpty(VPreis) ? "—"
        : double.TryParse(VPreis.Replace(",","."), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double d)
          ? $"{d:F2} €".Replace(".", ",") : VPreis;
    /// <summary>
    /// Numeric form of the same value, 0 when VPreis is empty or does not parse.
    /// </summary>
    public double TarifDouble => string.IsNullOrEmpty(VPreis) ? 0 :
        double.TryParse(VPreis.Replace(",","."), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double d2) ? d2 : 0;
}
