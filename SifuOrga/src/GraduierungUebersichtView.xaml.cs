/*
 * Shows one row per active member with type, current grade, next grade and number of exams, built
 * once when the view is constructed. Searching filters that cached list in memory, and a
 * double-click replaces the main window's content with the detail view for the chosen member.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace SifuOrga;

public partial class GraduierungUebersichtView : UserControl
{
    private List<GradUebersichtItem> _alle = new();

    public GraduierungUebersichtView()
    {
        InitializeComponent();
        DatenLaden();
    }

    private void DatenLaden()
    {
        _alle = new List<GradUebersichtItem>();
        var mitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle");

        foreach (var m in mitglieder)
        {
            // Makes two database calls per member, of which only the exam count and the next-grade
            // text are used.
            var graduierungen = DatenbankService.GraduierungenLaden(m.Id);
            var (_, _, naechsterGradText) =
                DatenbankService.NaechstenGradErmitteln(m.Id);

            _alle.Add(new GradUebersichtItem
            {
                MitgliedId      = m.Id,
                Mitglied        = m,
                Name            = m.Nachname + ", " + m.Vorname,
                Typ             = m.Typ == "kind" ? "Kind" : "Erwachsen",
                AktuellerGrad   = string.IsNullOrEmpty(m.Grad) ? "Kein Grad" : m.Grad,
                NaechsterGrad   = naechsterGradText,
                AnzahlPruefungen = graduierungen.Count,
            });
        }

        DgMitglieder.ItemsSource = _alle;
    }

    private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
    {
        string suche = TxtSuche.Text.ToLower();
        if (string.IsNullOrEmpty(suche))
        {
            DgMitglieder.ItemsSource = _alle;
            return;
        }

        // Matches against the name or the grade text; because members without a grade show "Kein
        // Grad", searching "kein" finds them.
        var gefiltert = _alle.FindAll(x =>
            x.Name.ToLower().Contains(suche) ||
            x.AktuellerGrad.ToLower().Contains(suche));
        DgMitglieder.ItemsSource = gefiltert;
    }

    private void DgMitglieder_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DgMitglieder.SelectedItem is not GradUebersichtItem item) return;

        // Navigation only works when the view is hosted directly in MainWindow; anywhere else the
        // double-click does nothing.
        var main = System.Windows.Window.GetWindow(this) as MainWindow;
        if (main != null)
            main.ContentArea.Content = new GraduierungView(item.Mitglied);
    }
}

public class GradUebersichtItem
{
    public int    MitgliedId       { get; set; }
    /// <summary>
    /// Holds the whole member so the detail view can be opened without another lookup.
    /// </summary>
    public Mitglied Mitglied       { get; set; } = new();
    public string Name             { get; set; } = "";
    public string Typ              { get; set; } = "";
    public string AktuellerGrad    { get; set; } = "";
    public string NaechsterGrad    { get; set; } = "";
    public int    AnzahlPruefungen { get; set; }
}
