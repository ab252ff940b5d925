/*
 * Records exam results for one member in two dialogs. The first stores a Pruefung with date,
 * grade, result, examiner and notes, and then copies a passed grade into the member record. The
 * second stores a Graduierung chosen from a grade configuration list. Both check their required
 * fields in the save handler, write through DatenbankService and close by setting DialogResult.
 * GradComboItem wraps a configuration entry so the combo box can show text while the save handler
 * reads the entry's type and number.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga;

public partial class PruefungBearbeitenWindow : Window
{
    /// <summary>
    /// Stays zero unless the editing constructor copies an existing Pruefung's Id, and it is passed
    /// on unchanged as the saved record's Id.
    /// </summary>
    private int _id;
    private int _mitgliedId;
    private string _gradVorher = "";

    /// <summary>
    /// Defaults come first: today's date, the first grade and the first result. Without a grade
    /// whose text equals the member's Grad, the first entry stays selected.
    /// </summary>
    public PruefungBearbeitenWindow(Mitglied m)
    {
        InitializeComponent();
        _mitgliedId = m.Id;
        TxtMitgliedName.Text = $"Mitglied: {m.Vorname} {m.Nachname}";
        DpDatum.SelectedDate = DateTime.Today;
        CmbGrad.SelectedIndex = 0;
        CmbErgebnis.SelectedIndex = 0;

        // Vorschlag: aktueller Grad des Mitglieds vorauswählen
        for (int i = 0; i < CmbGrad.Items.Count; i++)
        {
            if ((CmbGrad.Items[i] as ComboBoxItem)?.Content?.ToString() == m.Grad)
            {
                CmbGrad.SelectedIndex = i;
                break;
            }
        }
    }

    /// <summary>
    /// Chains to the member constructor so that all defaults exist first, then overwrites them with
    /// the stored exam. Any field that cannot be matched keeps its default.
    /// </summary>
    public PruefungBearbeitenWindow(Mitglied m, Pruefung p) : this(m)
    {
        _id = p.Id;
        _gradVorher = p.Grad;
        // A text that is not in dd.MM.yyyy, such as an ISO date, fails to parse and leaves the
        // picker on today.
        if (DateTime.TryParseExact(p.Datum, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            DpDatum.SelectedDate = d;
        TxtPruefer.Text = p.Pruefer;
        TxtNotizen.Text = p.Notizen;
        for (int i = 0; i < CmbGrad.Items.Count; i++)
        {
            if ((CmbGrad.Items[i] as ComboBoxItem)?.Content?.ToString() == p.Grad)
            { CmbGrad.SelectedIndex = i; break; }
        }
        for (int i = 0; i < CmbErgebnis.Items.Count; i++)
        {
            if ((CmbErgebnis.Items[i] as ComboBoxItem)?.Content?.ToString() == p.Ergebnis)
            { CmbErgebnis.SelectedIndex = i; break; }
        }
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (DpDatum.SelectedDate == null)
        {
            MessageBox.Show("Bitte Datum auswählen.", "Pflichtfeld",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The date is written back in the same dd.MM.yyyy form the editing constructor parses, so
        // a saved exam reopens with its date. A combo box with no selection yields an empty
        // string.
        var p = new Pruefung
        {
            Id        = _id,
            MitgliedId = _mitgliedId,
            Datum     = DpDatum.SelectedDate.Value.ToString("dd.MM.yyyy"),
            Grad      = (CmbGrad.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "",
            Ergebnis  = (CmbErgebnis.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "",
            Pruefer   = TxtPruefer.Text.Trim(),
            Notizen   = TxtNotizen.Text.Trim(),
        };

        DatenbankService.PruefungSpeichern(p);

        // Grad im Stammdatensatz aktualisieren wenn neue Prüfung bestanden oder ihr Grad geändert
        if ((_id == 0 || p.Grad != _gradVorher) && (p.Ergebnis == "bestanden" || p.Ergebnis == "ausgezeichnet"))
        {
            // Runs only after the exam row is stored, so an error from here on leaves the exam
            // saved and the member's grade unchanged. If no member in the unfiltered list has this
            // Id, nothing is written.
            var alle = DatenbankService.MitgliederLaden("", "Alle", "Alle");
            var mitglied = alle.Find(x => x.Id == _mitgliedId);
            if (mitglied != null)
            {
                mitglied.Grad = p.Grad;
                DatenbankService.MitgliedSpeichern(mitglied);
            }
        }

        // Setting DialogResult closes the dialog and returns true to the caller of ShowDialog,
        // while Abbrechen returns false the same way.
        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// Grad-Eintrag für die ComboBox im Prüfungstag-Dialog.
/// </summary>
public class GradComboItem
{
    public GradKonfiguration Konfig   { get; set; } = new();
    public string            Display  { get; set; } = "";
    /// <summary>
    /// The ComboBox shows this text because the items are added as objects without a display path.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// Dialog um für ein Mitglied direkt einen neuen Grad zu vergeben.
/// </summary>
public partial class PruefungEintragenWindow : Window
{
    private readonly Mitglied _mitglied;
    private readonly List<GradKonfiguration> _konfiguration;

    /// <summary>
    /// A suggestion counts only when both the type and the number are given. For example, "KG" with
    /// 3 selects the entry whose GradTyp is KG and whose GradNummer is 3. Otherwise the first entry
    /// is selected, and an empty list leaves nothing selected, so saving asks for a grade.
    /// </summary>
    public PruefungEintragenWindow(Mitglied m, List<GradKonfiguration> konfig,
        string vorschlagTyp = "", int vorschlagNr = 0)
    {
        InitializeComponent();
        _mitglied = m;
        _konfiguration = konfig;

        TxtMitglied.Text = m.Vorname + " " + m.Nachname;
        DpDatum.SelectedDate = DateTime.Today;

        foreach (var g in konfig)
            CmbGrad.Items.Add(new GradComboItem
            {
                Konfig   = g,
                Display  = g.Kuerzel + " – " + g.Bezeichnung
            });

        // Vorschlag preselektieren
        if (!string.IsNullOrEmpty(vorschlagTyp) && vorschlagNr > 0)
        {
            for (int i = 0; i < CmbGrad.Items.Count; i++)
            {
                var item = CmbGrad.Items[i] as GradComboItem;
                if (item != null
                    && item.Konfig.GradTyp   == vorschlagTyp
                    && item.Konfig.GradNummer == vorschlagNr)
                {
                    CmbGrad.SelectedIndex = i;
                    break;
                }
            }
        }

        if (CmbGrad.SelectedIndex < 0 && CmbGrad.Items.Count > 0)
            CmbGrad.SelectedIndex = 0;
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        var ausgewaehlt = CmbGrad.SelectedItem as GradComboItem;
        if (ausgewaehlt == null)
        {
            MessageBox.Show("Bitte einen Grad auswählen.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (DpDatum.SelectedDate == null)
        {
            MessageBox.Show("Bitte ein Datum eingeben.", "Hinweis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Graduierung dates are stored as yyyy-MM-dd, unlike the dd.MM.yyyy used for Pruefung
        // records.
        DatenbankService.GraduierungSpeichern(new Graduierung
        {
            MitgliedId = _mitglied.Id,
            GradTyp    = ausgewaehlt.Konfig.GradTyp,
            GradNummer = ausgewaehlt.Konfig.GradNummer,
            Datum      = DpDatum.SelectedDate.Value.ToString("yyyy-MM-dd"),
            Pruefer    = TxtPruefer.Text.Trim(),
            Notizen    = TxtNotizen.Text.Trim()
        });

        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
