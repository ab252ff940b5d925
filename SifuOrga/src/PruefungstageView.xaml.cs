/*
 * Lists recorded grading exams with member names, filtered by search text and an optional date
 * range, plus one row of buttons per certificate collection. The constructor loads both lists
 * once, and filter controls reload only the exam list. The row button opens a certificate dialog
 * for one exam, after which the collection list is rebuilt because the dialog can add files.
 * Collection buttons open the children's file, the adults' file or the folder held in the row's
 * SammelmappenTag.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga;

public partial class PruefungstageView : UserControl
{
    /// <summary>
    /// Stays false during InitializeComponent, so filter events raised while the XAML is built
    /// cause no reload.
    /// </summary>
    private bool _geladen;

    public PruefungstageView()
    {
        InitializeComponent();
        _geladen = true;
        Laden();
        SammelmappenLaden();
    }

    private void Laden()
    {
        var such = TxtSuche?.Text?.Trim() ?? "";
        // Dates reach the query as yyyy-MM-dd, and an unset picker sends an empty string.
        string von = DpVon?.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
        string bis = DpBis?.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

        var liste = DatenbankService.AlleGraduierungenMitNamenLaden(such, von, bis);
        DgPruefungstage.ItemsSource = liste;
        // Counts rows and distinct dates: five exams on two dates show "5 Prüfung(en) · 2
        // Prüfungstag(e)", and an empty list shows only "0 Prüfung(en)".
        TxtAnzahl.Text = $"{liste.Count} Prüfung(en)" +
            (liste.Count > 0 ? $" · {liste.Select(x => x.Datum).Distinct().Count()} Prüfungstag(e)" : "");
    }

    private void SammelmappenLaden()
    {
        IcSammelmappen.ItemsSource = UrkundenService.SammelmappenListeLaden();
    }

    private void DateiOeffnen(string pfad)
    {
        if (!File.Exists(pfad))
        {
            MessageBox.Show("Für diesen Tag liegt noch keine Datei dieser Kategorie vor.",
                "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // UseShellExecute lets the shell choose the program registered for the file type.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Konnte Datei nicht öffnen: " + ex.Message, "Fehler",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnSammelmappeKinder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is SammelmappenTag t)
            DateiOeffnen(t.KinderDateiPfad);
    }

    private void BtnSammelmappeErwachsene_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is SammelmappenTag t)
            DateiOeffnen(t.ErwachseneDateiPfad);
    }

    private void BtnSammelmappeOrdner_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not SammelmappenTag t) return;
        if (!Directory.Exists(t.OrdnerPfad))
        {
            MessageBox.Show("Ordner existiert noch nicht.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The path is quoted so a folder name with spaces reaches explorer as one argument.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + t.OrdnerPfad + "\"")
                { UseShellExecute = true });
        }
        catch { }
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (!_geladen) return;
        Laden();
    }

    private void BtnZeitraumLeeren_Click(object sender, RoutedEventArgs e)
    {
        DpVon.SelectedDate = null;
        DpBis.SelectedDate = null;
        // Reloads explicitly, because clearing pickers that were already empty raises no change
        // event.
        Laden();
    }

    private void BtnUrkundeZeile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not PruefungstagEintrag eintrag) return;

        // The member is loaded fresh rather than taken from the row, so a member deleted since the
        // list was filled is caught here.
        var alle = DatenbankService.MitgliederLaden("", "Alle", "Alle");
        var mitglied = alle.Find(m => m.Id == eintrag.MitgliedId);
        if (mitglied == null)
        {
            MessageBox.Show("Mitglied wurde nicht gefunden (evtl. zwischenzeitlich gelöscht).",
                "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Graduierungsobjekt aus der Zeile rekonstruieren
        var grad = new Graduierung
        {
            Id = eintrag.GraduierungId,
            MitgliedId = eintrag.MitgliedId,
            GradTyp = eintrag.GradTyp,
            GradNummer = eintrag.GradNummer,
            Datum = eintrag.Datum,
            Pruefer = eintrag.Pruefer,
            Notizen = eintrag.Notizen
        };

        // ShowDialog blocks until the window closes, so the reload below sees any file the dialog
        // wrote.
        var win = new UrkundeWindow(mitglied, grad);
        win.ShowDialog();

        // Sammelmappen-Liste nach dem Druck neu aufbauen
        SammelmappenLaden();
    }
}
