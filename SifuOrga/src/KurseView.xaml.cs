/*
 * Shows courses and tariffs in two grids. Both grids are reloaded from DatenbankService whenever
 * an edit dialog closes with DialogResult true or a delete is confirmed. The New buttons open
 * empty edit dialogs, and double-clicking a row opens the dialog for that item. Delete acts on the
 * selected course first and uses the selected tariff only when no course is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SifuOrga;

public partial class KurseView : UserControl
{
    public KurseView()
    {
        InitializeComponent();
        DatenLaden();
    }

    private void DatenLaden()
    {
        // Both grids get fresh lists on every reload, so the current selections are lost.
        DgKurse.ItemsSource = DatenbankService.KurseLaden();
        DgTarife.ItemsSource = DatenbankService.TarifeLaden();
    }

    // ── Neu-Buttons ──
    private void BtnNeuKurs_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new KursBearbeitenWindow();
        // ShowDialog returns bool?, so a cancelled or closed dialog yields false or null and skips
        // the reload.
        if (dlg.ShowDialog() == true) DatenLaden();
    }

    private void BtnNeuTarif_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new TarifBearbeitenWindow();
        if (dlg.ShowDialog() == true) DatenLaden();
    }

    // ── Doppelklick zum Bearbeiten ──
    private void DgKurse_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no selected row fails this pattern check and does nothing.
        if (DgKurse.SelectedItem is Kurs k)
        {
            var dlg = new KursBearbeitenWindow(k);
            if (dlg.ShowDialog() == true) DatenLaden();
        }
    }

    private void DgTarife_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DgTarife.SelectedItem is Tarif t)
        {
            var dlg = new TarifBearbeitenWindow(t);
            if (dlg.ShowDialog() == true) DatenLaden();
        }
    }

    // ── Löschen ──
    private void BtnLoeschen_Click(object sender, RoutedEventArgs e)
    {
        // A selected course takes priority: if rows are selected in both grids, only the course is
        // offered for deletion.
        if (DgKurse.SelectedItem is Kurs k)
        {
            if (MessageBox.Show($"Kurs '{k.Name}' wirklich löschen?", "Löschen bestätigen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                DatenbankService.KursLoeschen(k.Id);
                DatenLaden();
            }
        }
        else if (DgTarife.SelectedItem is Tarif t)
        {
            if (MessageBox.Show($"Tarif '{t.Bezeichnung}' wirklich löschen?", "Löschen bestätigen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                DatenbankService.TarifLoeschen(t.Id);
                DatenLaden();
            }
        }
        else
        {
            // Reached only when neither grid has a selection.
            MessageBox.Show("Bitte zuerst einen Kurs oder Tarif auswählen.",
                "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
