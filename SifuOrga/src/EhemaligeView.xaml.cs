/*
 * Shows members whose status is "gekündigt" in a grid with a count, filters them by a search text,
 * and sets a selected one back to active. Every load goes through
 * DatenbankService.MitgliederLaden, and a reactivation saves the changed Mitglied before
 * reloading.
 */
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    public partial class EhemaligeView : UserControl
    {
        public EhemaligeView()
        {
            InitializeComponent();
            EhemaligenLaden();
        }

        /// <summary>
        /// The empty default for suche is used at startup and after a reactivation, so those
        /// reloads drop any filter typed earlier.
        /// </summary>
        private void EhemaligenLaden(string suche = "")
        {
            var liste = DatenbankService.MitgliederLaden(suche, "gekündigt", "Alle");
            DgEhemalige.ItemsSource = liste;
            TxtAnzahl.Text = $"{liste.Count} Ehemalige";
        }

        private void BtnSuchen_Click(object sender, RoutedEventArgs e)
        {
            EhemaligenLaden(TxtSuche.Text.Trim());
        }

        private void BtnReaktivieren_Click(object sender, RoutedEventArgs e)
        {
            if (DgEhemalige.SelectedItem is Mitglied m)
            {
                if (MessageBox.Show($"'{m.Vorname} {m.Nachname}' reaktivieren?",
                    "Reaktivieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    m.Status = "aktiv";
                    // The cancellation date is cleared so the reactivated member keeps no leftover
                    // termination date.
                    m.KuendigungsDatum = "";
                    DatenbankService.MitgliedSpeichern(m);
                    EhemaligenLaden();
                }
            }
            else
            {
                MessageBox.Show("Bitte zuerst ein Mitglied auswählen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
