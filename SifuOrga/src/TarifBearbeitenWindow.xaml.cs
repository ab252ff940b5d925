/*
 * Dialog for creating a tariff (parameterless constructor) or editing one (Tarif constructor). On
 * save it checks the fields and builds a new Tarif carrying the old Id, or 0 for a new one. It
 * passes that Tarif to DatenbankService.TarifSpeichern and closes with true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga;

public partial class TarifBearbeitenWindow : Window
{
    private readonly Tarif? _tarif;

    public TarifBearbeitenWindow()
    {
        InitializeComponent();
        _tarif = null;
    }

    public TarifBearbeitenWindow(Tarif tarif)
    {
        InitializeComponent();
        _tarif = tarif;
        TxtTitel.Text         = "Tarif bearbeiten";
        TxtBezeichnung.Text   = tarif.Bezeichnung;
        TxtLaufzeit.Text      = tarif.Laufzeit;
        // ToString follows the current culture; the Replace yields a comma either way, e.g. 49.5
        // becomes "49,50".
        TxtPreis.Text         = tarif.Preis.ToString("F2").Replace(".", ",");
        ChkAktiv.IsChecked    = tarif.Aktiv;
        // The type is matched by the item's shown text; if nothing matches, the selection set in
        // XAML stays.
        foreach (ComboBoxItem item in CmbTyp.Items)
            if (item.Content.ToString() == tarif.Typ) { CmbTyp.SelectedItem = item; break; }
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtBezeichnung.Text))
        { MessageBox.Show("Bezeichnung ist ein Pflichtfeld.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Commas become points and are parsed with the invariant culture, so "49,90" gives 49.9.
        if (!double.TryParse(TxtPreis.Text.Replace(",", "."),
                             NumberStyles.Any, CultureInfo.InvariantCulture, out double preis))
        { MessageBox.Show("Bitte einen gültigen Preis eingeben.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Laufzeit keeps only the digits, e.g. "12 Monate" becomes "12". Without a selected type
        // "erwachsen" is used.
        var t = new Tarif
        {
            Id          = _tarif?.Id ?? 0,
            Bezeichnung = TxtBezeichnung.Text.Trim(),
            Typ         = (CmbTyp.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "erwachsen",
            Laufzeit    = new string(TxtLaufzeit.Text.Where(char.IsDigit).ToArray()),
            Preis       = preis,
            Aktiv       = ChkAktiv.IsChecked == true
        };

        DatenbankService.TarifSpeichern(t);
        DialogResult = true;
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
