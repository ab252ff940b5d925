/*
 * Lets staff send one HTML newsletter to the members who have an email address. The two filter
 * combos call EmpfaengerLaden, which refills _empfaenger, the grid and the count. The send button
 * reuses that same list. It checks the SMTP settings, the subject and that there are recipients,
 * asks for confirmation, and then hands every address to SmtpService on a worker thread. Progress
 * comes back through a callback and is shown in TxtStatus, and a final count appears once the
 * background task ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SifuOrga
{
    public partial class NewsletterView : UserControl
    {
        private List<Mitglied> _empfaenger = new();

        public NewsletterView()
        {
            InitializeComponent();
            EmpfaengerLaden();
            TxtBody.Text = "Hallo {{Vorname}},\n\nwir möchten Dich über Neuigkeiten in unserer Schule informieren.\n\n[Hier Ihren Text einfügen]\n\nMit sportlichen Grüßen,\nDein Schulteam";
        }

        /// <summary>
        /// The null-conditional reads and null checks let this run before every named control has
        /// been assigned. With nothing selected, the filters fall back to "aktiv" and "Alle".
        /// Members without an email address are dropped, so the grid and the count show only people
        /// who can receive mail.
        /// </summary>
        private void EmpfaengerLaden()
        {
            string status = (CmbFilterStatus?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "aktiv";
            string typ = (CmbFilterTyp?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";

            _empfaenger = DatenbankService.MitgliederLaden("", status, typ)
                .Where(m => !string.IsNullOrEmpty(m.Email))
                .ToList();

            if (DgEmpfaenger != null) DgEmpfaenger.ItemsSource = _empfaenger;
            if (TxtEmpfaengerAnzahl != null) TxtEmpfaengerAnzahl.Text = $"{_empfaenger.Count} Empfänger (mit E-Mail)";
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            EmpfaengerLaden();
        }

        private async void BtnSenden_Click(object sender, RoutedEventArgs e)
        {
            var cfg = SmtpService.KonfigurationLaden();
            if (!cfg.IstKonfiguriert)
            {
                MessageBox.Show("Bitte zuerst SMTP-Einstellungen im Schulprofil hinterlegen.", "SMTP nicht konfiguriert", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(TxtBetreff.Text))
            {
                MessageBox.Show("Bitte einen Betreff eingeben.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!_empfaenger.Any())
            {
                MessageBox.Show("Keine Empfänger mit E-Mail-Adresse gefunden.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var bestätigung = MessageBox.Show(
                $"Newsletter an {_empfaenger.Count} Empfänger senden?\n\nBetreff: {TxtBetreff.Text}",
                "Bestätigung", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (bestätigung != MessageBoxResult.Yes) return;

            TxtStatus.Text = "Sende...";
            var btnSenden = sender as UIElement;
            if (btnSenden != null) btnSenden.IsEnabled = false;

            // Empfänger-Liste aufbereiten
            var empfaengerListe = _empfaenger.Select(m => (m.Email, m.Vorname + " " + m.Nachname)).ToList();
            // Subject and body are read into locals here on the UI thread, because the worker task
            // below must not touch WPF controls.
            string betreff = TxtBetreff.Text;
            // Newlines become <br> so the line breaks survive in HTML, for example "Hallo\nText"
            // turns into "Hallo<br>Text".
            string htmlBody = "<html><body style='font-family:Arial,sans-serif;font-size:14px;'>" +
                              TxtBody.Text.Replace("\n", "<br>") +
                              "</body></html>";

            // Holds the last count reported by the callback, and stays 0 if the callback never
            // runs.
            int gesendet = 0;

            // Task.Run keeps the window responsive during the send, and the await resumes on the
            // UI thread, so the lines after it may set controls directly.
            try
            {
                await Task.Run(() =>
                {
                    SmtpService.MailSendenMehrere(cfg, empfaengerListe, betreff, htmlBody, true,
                        (n, ges, info) =>
                        {
                            gesendet = n;
                            // The callback runs on the worker thread, so the status update is
                            // marshalled through Dispatcher.Invoke.
                            Dispatcher.Invoke(() => TxtStatus.Text = $"Gesendet: {n}/{ges} — {info}");
                        });
                });
            }
            finally
            {
                if (btnSenden != null) btnSenden.IsEnabled = true;
            }

            TxtStatus.Text = $"✓ {gesendet} von {_empfaenger.Count} E-Mails gesendet.";
            MessageBox.Show($"Newsletter abgeschlossen!\n{gesendet} E-Mails gesendet.", "Fertig",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
