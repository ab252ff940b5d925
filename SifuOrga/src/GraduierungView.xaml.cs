/*
 * Shows one member's passed gradings: a header with name, current grade and next grade, a row of
 * tiles for every configured grade, and a grid of passed exams. DatenLaden fills the two list
 * fields from DatenbankService, and FortschrittAktualisieren and the dialogs read them. Every
 * action that can change stored data (entering an exam, deleting one, correcting the grade type)
 * re-fetches the member by Id and then calls DatenLaden, so the header, tiles and grid stay
 * consistent. Certificates open for the selected grid row, from the button or by double-click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SifuOrga;

public partial class GraduierungView : UserControl
{
    /// <summary>
    /// Replaced after every edit by a freshly loaded instance with the same Id, so the header shows
    /// the stored grade rather than the constructor argument.
    /// </summary>
    private Mitglied _mitglied;
    private List<Graduierung> _graduierungen = new();
    /// <summary>
    /// Its order decides the order of the progress tiles.
    /// </summary>
    private List<GradKonfiguration> _konfiguration = new();

    public GraduierungView(Mitglied m)
    {
        InitializeComponent();
        _mitglied = m;
        // Runs in the constructor, so the control is filled before it is first shown.
        DatenLaden();
    }

    private void DatenLaden()
    {
        // Both lists must be loaded before FortschrittAktualisieren runs, because it matches one
        // against the other.
        _graduierungen = DatenbankService.GraduierungenLaden(_mitglied.Id);
        _konfiguration = DatenbankService.GradKonfigurationLaden();

        // Header
        TxtMitgliedName.Text = _mitglied.Vorname + " " + _mitglied.Nachname;
        // Null or empty grade shows the fallback text instead of a blank.
        TxtAktuellerGrad.Text = string.IsNullOrEmpty(_mitglied.Grad) ? "Kein Grad" : _mitglied.Grad;
        
        // Only kuerzel is displayed; gradTyp and gradNummer are what BtnNaechstePruefung_Click
        // passes to the entry dialog.
        var naechster = DatenbankService.NaechstenGradErmitteln(_mitglied.Id);
        TxtNaechsterGrad.Text = naechster.kuerzel;

        // Tabelle
        DgGraduierungen.ItemsSource = _graduierungen;
        // The count equals the number of grid rows.
        TxtStatus.Text = $"{_graduierungen.Count} Prüfung(en) bestanden";

        // Fortschrittsbalken
        FortschrittAktualisieren();
    }

    private void FortschrittAktualisieren()
    {
        var fortschritt = new List<FortschrittItem>();
        foreach (var grad in _konfiguration)
        {
            // A tile counts as passed only when a grading matches both GradTyp and GradNummer; the
            // same number under another type does not light it up.
            bool bestanden = _graduierungen.Exists(g =>
                g.GradTyp == grad.GradTyp && g.GradNummer == grad.GradNummer);

            var item = new FortschrittItem
            {
                Bezeichnung = grad.Bezeichnung,
                Kuerzel = grad.GradNummer.ToString(),
                GradTyp = grad.GradTyp
            };

            // A stored Farbe string that BrushConverter cannot parse falls back to gray instead of
            // throwing.
            if (bestanden)
            {
                // Farbe des Grades als Hintergrund
                try { item.HintergrundFarbe = (SolidColorBrush)new BrushConverter().ConvertFrom(grad.Farbe); }
                catch { item.HintergrundFarbe = Brushes.Gray; }
                item.RandFarbe = Brushes.Transparent;
                item.TextFarbe = Brushes.White;
            }
            else
            {
                // Leer: weißer Hintergrund, grauer Rand
                item.HintergrundFarbe = Brushes.White;
                // Unpassed tiles use the same light grey for border and number, on a white
                // background.
                item.RandFarbe = new SolidColorBrush(Color.FromRgb(189, 189, 189));
                item.TextFarbe = new SolidColorBrush(Color.FromRgb(189, 189, 189));
            }

            fortschritt.Add(item);
        }
        // A new list is assigned each time; a plain List gives the ItemsControl no change
        // notification, so reassigning is what refreshes the tiles.
        IcFortschritt.ItemsSource = fortschritt;
    }

    private void BtnNaechstePruefung_Click(object sender, RoutedEventArgs e)
    {
        var naechster = DatenbankService.NaechstenGradErmitteln(_mitglied.Id);
        // Asks again instead of reusing the header value, so the dialog starts from the current
        // stored state.
        var dlg = new PruefungEintragenWindow(_mitglied, _konfiguration, naechster.gradTyp, naechster.gradNummer);
        if (dlg.ShowDialog() == true)
        {
            // Mitglied neu laden (Grad wurde evtl aktualisiert)
            var mitglieder = DatenbankService.MitgliederLaden("", "Alle", "Alle");
            // If no member with this Id comes back, the old object is kept and only the lists
            // reload.
            var aktualisiert = mitglieder.Find(x => x.Id == _mitglied.Id);
            if (aktualisiert != null) _mitglied = aktualisiert;
            DatenLaden();
        }
    }

    private void BtnPruefungLoeschen_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected this returns silently, unlike the certificate button.
        if (DgGraduierungen.SelectedItem is not Graduierung sel) return;

        if (MessageBox.Show(
            $"Prüfung '{sel.GradBezeichnung}' vom {sel.DatumAnzeige} wirklich löschen?",
            "Löschen bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // The member is reloaded afterwards because deleting can change the member's stored
            // grade.
            DatenbankService.GraduierungLoeschen(sel.Id, _mitglied.Id);
            // Mitglied neu laden (Grad wurde evtl. auf vorherige Stufe zurückgesetzt)
            var mitglieder = DatenbankService.MitgliederLaden("", "Alle", "Alle");
            var aktualisiert = mitglieder.Find(x => x.Id == _mitglied.Id);
            if (aktualisiert != null) _mitglied = aktualisiert;
            DatenLaden();
        }
    }

    private void BtnUrkunde_Click(object sender, RoutedEventArgs e)
    {
        if (DgGraduierungen.SelectedItem is not Graduierung grad)
        {
            MessageBox.Show("Bitte eine Prüfung auswählen, für die die Urkunde gedruckt werden soll.",
                "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var urkunde = new UrkundeWindow(_mitglied, grad);
        urkunde.ShowDialog();
    }

    /// <summary>
    /// Same as the certificate button, but without a message when nothing is selected.
    /// </summary>
    private void DgGraduierungen_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DgGraduierungen.SelectedItem is Graduierung grad)
        {
            var urkunde = new UrkundeWindow(_mitglied, grad);
            urkunde.ShowDialog();
        }
    }

    private void BtnGradTypKorrigieren_Click(object sender, RoutedEventArgs e)
    {
        var win = new GradTypKorrigierenWindow(_mitglied) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        // The dialog's flag, not ShowDialog's result, decides whether to reload.
        if (win.WurdeGeaendert)
        {
            // Mitglied mit aktualisiertem GradTyp neu laden
            var alle = DatenbankService.MitgliederLaden("", "Alle", "Alle");
            var aktualisiert = alle.Find(x => x.Id == _mitglied.Id);
            if (aktualisiert != null) _mitglied = aktualisiert;
            DatenLaden();
        }
    }
}

/// <summary>
/// One tile of the progress row; the template reads its brushes and texts once, and since there is
/// no change notification, tiles are rebuilt rather than updated.
/// </summary>
public class FortschrittItem
{
    public string Bezeichnung { get; set; } = "";
    public string Kuerzel { get; set; } = "";
    public string GradTyp { get; set; } = "";
    public System.Windows.Media.Brush HintergrundFarbe { get; set; } = System.Windows.Media.Brushes.White;
    public System.Windows.Media.Brush RandFarbe { get; set; } = System.Windows.Media.Brushes.Gray;
    public System.Windows.Media.Brush TextFarbe { get; set; } = System.Windows.Media.Brushes.Gray;
}
