/*
 * Shows one contract in a fixed layout and prints exactly that bordered area through the system
 * print dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    public partial class VertragDruckWindow : Window
    {
        private readonly Vertrag _vertrag;

        public VertragDruckWindow(Vertrag vertrag)
        {
            InitializeComponent();
            _vertrag = vertrag;
            DatenAnzeigen();
        }

        private void DatenAnzeigen()
        {
            var p = DatenbankService.SchulprofilLaden();
            TxtSchulname.Text = p.Schulname;
            TxtAdresse.Text = $"{p.Strasse} – {p.PLZ} {p.Ort}".Trim(' ', '–').Trim();
            TxtMitglied.Text = _vertrag.MitgliedName;
            // An empty tariff or term shows a dash so the printed row is not blank.
            TxtTarif.Text = string.IsNullOrEmpty(_vertrag.TarifBezeichnung)
                ? "—" : _vertrag.TarifBezeichnung;
            TxtBeginn.Text = _vertrag.Beginn;
            TxtLaufzeit.Text = string.IsNullOrEmpty(_vertrag.Laufzeit)
                ? "—" : _vertrag.Laufzeit;

            // Same formatting as Vertrag.PreisAnzeige, e.g. 49.9 gives "49,90 EUR".
            TxtPreis.Text = $"{_vertrag.Preis:F2} EUR".Replace(".", ",");
            TxtNotizen.Text = _vertrag.Notizen;
        }

        private void BtnDrucken_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() == true)
                dlg.PrintVisual(DruckBereich, "Vertrag " + _vertrag.MitgliedName);
        }

        private void BtnSchliessen_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, which works because VertraegeView opens it
            // with ShowDialog.
            DialogResult = true;
        }
    }
}
