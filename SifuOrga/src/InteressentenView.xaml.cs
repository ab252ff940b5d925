/*
 * Shows prospects in a grid with count figures above it, filters them in memory and turns a
 * selected prospect into a member. Laden fetches every prospect with its trial sessions into
 * _alle, recomputes the figures and calls Filtern, which builds the grid rows from _alle and the
 * three filter fields. Search box and combo boxes only update those fields and refilter, while a
 * successful dialog, a deletion or a conversion reloads everything through Laden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SifuOrga.BlazorUI;

namespace SifuOrga;

public partial class InteressentenView : UserControl
{
    /// <summary>
    /// Unfiltered set from the last Laden; the figures and every filter pass read this list, never
    /// the grid rows.
    /// </summary>
    private List<Interessent> _alle = new();
    private string _suche = "";
    /// <summary>
    /// Start values equal the first entry of each combo box, so no filter applies until the user
    /// picks one.
    /// </summary>
    private string _status = "Alle";
    private string _typ = "Alle Typen";

    public InteressentenView()
    {
        InitializeComponent();
        // Loading waits for Loaded so the named controls exist, and it runs again whenever WPF
        // raises Loaded.
        Loaded += (_, _) => Laden();
    }

    private void Laden()
    {
        // Neutral arguments fetch every prospect, so filtering can happen in memory.
        _alle = DatenbankService.InteressentenLaden("", "Alle", "Alle");
        foreach (var i in _alle)
            i.Probetrainings = DatenbankService.ProbetrainingLaden(i.Id);
        KpisAktualisieren();
        Filtern();
    }

    private void KpisAktualisieren()
    {
        int gesamt = _alle.Count;
        int neu = _alle.Count(i => i.Status == "neu");
        int prob = _alle.Count(i => i.Status == "probetraining");
        int mitglied = _alle.Count(i => i.Status == "mitglied");
        // Share of all prospects with status mitglied, e.g. 3 of 12 gives 25, shown as "25%"; F0
        // rounds 1 of 3 (33.3) to "33%", and the zero guard avoids NaN for an empty list.
        double conv = gesamt > 0 ? (double)mitglied / gesamt * 100 : 0;

        KpiGesamt.Text = gesamt.ToString();
        KpiNeu.Text = neu.ToString();
        KpiProbe.Text = prob.ToString();
        KpiMitglied.Text = mitglied.ToString();
        KpiConversion.Text = $"{conv:F0}%";
        TxtAnzahl.Text = $"{gesamt} Interessenten";
    }

    private void Filtern()
    {
        // The search box and combo boxes can raise change events during InitializeComponent,
        // before the grid field is set.
        if (InteressentenGrid == null) return;

        var gefilterte = _alle.Where(i =>
        {
            // Status and type are compared exactly and case-sensitively with the combo box text.
            if (_status != "Alle" && i.Status != _status) return false;
            if (_typ != "Alle Typen" && i.Typ != _typ) return false;
            if (!string.IsNullOrEmpty(_suche))
            {
                // Name and e-mail match case-insensitively, while the phone number is checked
                // against the lowercased term.
                var s = _suche.ToLower();
                if (!i.VollerName.ToLower().Contains(s) && !i.Telefon.Contains(s) &&
                    !i.Email.ToLower().Contains(s))
                    return false;
            }
            return true;
        }).ToList();

        InteressentenGrid.ItemsSource = gefilterte;
    }

    private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
    {
        _suche = TxtSuche.Text;
        Filtern();
    }

    private void CmbFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex="0" on CmbStatus fires this handler during loading, before CmbTyp exists.
        if (CmbStatus == null || CmbTyp == null) return;
        // With no selection, the value that means no filtering is used.
        _status = (CmbStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
        _typ = (CmbTyp.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle Typen";
        Filtern();
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        BearbeitenOeffnen();
    }

    private void BtnNeu_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new InteressentBearbeitenWindow(null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
            Laden();
    }

    private void BtnBearbeiten_Click(object sender, RoutedEventArgs e)
    {
        BearbeitenOeffnen();
    }

    private void BearbeitenOeffnen()
    {
        // Without a selected prospect, for example on a double-click over empty grid space,
        // nothing opens.
        if (InteressentenGrid.SelectedItem is not Interessent ausgewählt) return;
        var dialog = new InteressentBearbeitenWindow(ausgewählt) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
            Laden();
    }

    private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (InteressentenGrid.SelectedItem is not Interessent ausgewählt) return;
        if (MessageBox.Show($"'{ausgewählt.VollerName}' wirklich löschen?", "Löschen",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        DatenbankService.InteressentLoeschen(ausgewählt.Id);
        Laden();
    }

    private void BtnZuMitglied_Click(object sender, RoutedEventArgs e)
    {
        var selected = InteressentenGrid.SelectedItem;
        if (selected is not Interessent interessent) return;

        // Existing members are turned away before the member dialog opens.
        if (interessent.Status == "mitglied")
        {
            MessageBox.Show("Dieser Interessent ist bereits Mitglied.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Kurzform: Mitglied-Dialog mit Interessenten-Daten vorausgefüllt
        var neuesMitglied = new Mitglied
        {
            Vorname = interessent.Vorname,
            Nachname = interessent.Nachname,
            Email = interessent.Email,
            Telefon = interessent.Telefon,
            Geburt = interessent.Geburt,
            Typ = interessent.Typ,
            Status = "aktiv",
            VBeginn = DateTime.Today.ToString("yyyy-MM-dd")
        };

        var dialog = new MitgliedBearbeitenWindow(neuesMitglied) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            // Mitglied erstellt → Konversion im Marketing melden
            var mitglied = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                .Where(m => m.Vorname == interessent.Vorname && m.Nachname == interessent.Nachname)
                .OrderByDescending(m => m.Id)
                .FirstOrDefault();
            // The new member is found by equal first and last name, and the highest Id wins; if
            // none matches, status and marketing stay untouched.
            if (mitglied != null)
            {
                DatenbankService.InteressentStatusSetzen(interessent.Id, "mitglied", mitglied.Id);
                MarketingSyncService.KonversionMelden(interessent, mitglied.Id);
                MessageBox.Show($"{interessent.VollerName} wurde als Mitglied (#{mitglied.Id}) übernommen.", "Erfolg",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Reloads even when no matching member was found.
            Laden();
        }
    }
}
