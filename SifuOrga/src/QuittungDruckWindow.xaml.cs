/*
 * Shows one receipt's fields inside a bordered area and prints only that area through the system
 * print dialog.
 */
using System.Windows;

namespace SifuOrga;

public partial class QuittungDruckWindow : Window
{
    private readonly Quittung _quittung;

    public QuittungDruckWindow(Quittung quittung)
    {
        InitializeComponent();
        _quittung = quittung;
        DatenAnzeigen();
    }

    private void DatenAnzeigen()
    {
        var p = DatenbankService.SchulprofilLaden();
        TxtSchulname.Text = p.Schulname;
        TxtAdresse.Text = $"{p.Strasse} – {p.PLZ} {p.Ort}".Trim(' ', '–').Trim();
        TxtNummer.Text   = _quittung.Nummer;
        TxtDatum.Text    = _quittung.Datum;
        TxtMitglied.Text = string.IsNullOrEmpty(_quittung.MitgliedName) ? "—" : _quittung.MitgliedName;
        // Formats the amount with two decimals and turns dots into commas, so 12.5 shows as "12,50
        // EUR".
        TxtBetrag.Text   = $"{_quittung.Betrag:F2} EUR".Replace(".", ",");
        TxtZweck.Text    = _quittung.Zweck;
        TxtZahlungsart.Text = _quittung.Zahlungsart;
    }

    private void BtnDrucken_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Controls.PrintDialog();
        if (dlg.ShowDialog() == true)
            dlg.PrintVisual(DruckBereich, "Quittung " + _quittung.Nummer);
    }

    private void BtnSchliessen_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window and returns true to the caller.
        DialogResult = true;
    }
}
