/*
 * Collects the data for one grade certificate, prefilled from a member and optionally from one of
 * its graduations. The school's town and address line are read from the school profile at
 * construction. Printing passes the form fields and that address to UrkundenService to build HTML,
 * opens it from a temp file through the shell, and then records the certificate for the member.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public partial class UrkundeWindow : Window
    {
        /// <summary>
        /// All recording uses this member's Id and stored names, even if the name field was edited.
        /// </summary>
        private readonly Mitglied _mitglied;
        private string _schulAdresse = "";
        private string _schulOrt = "";

        public UrkundeWindow(Mitglied m)
        {
            InitializeComponent();
            _mitglied = m;
            DpUrkundeDatum.SelectedDate = DateTime.Today;
            CmbTyp.SelectedIndex = m.Typ == "kind" ? 0 : 1;
            TxtUrkundeName.Text = m.Vorname + " " + m.Nachname;
            TxtUrkundeGrad.Text = m.Grad;
            ProfilLaden();
        }

        /// <summary>
        /// Runs the member constructor first, then overrides date, grade, examiner and type. An
        /// unparsable Datum keeps today, and an examiner of "tablet" in any case or with padding
        /// leaves the field empty.
        /// </summary>
        public UrkundeWindow(Mitglied m, Graduierung g) : this(m)
        {
            if (DateTime.TryParse(g.Datum, out DateTime d))
                DpUrkundeDatum.SelectedDate = d;
            TxtUrkundeGrad.Text = g.GradBezeichnung;
            TxtPruefer.Text = string.Equals(g.Pruefer?.Trim(), "tablet", StringComparison.OrdinalIgnoreCase)
                ? "" : g.Pruefer;
            CmbTyp.SelectedIndex = g.GradTyp == "KG" ? 0 : 1;
        }

        private void ProfilLaden()
        {
            using var c = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT Strasse, Plz, Ort FROM Schulprofil WHERE Id=1";
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                string str = r.IsDBNull(0) ? "" : r.GetString(0);
                string plz = r.IsDBNull(1) ? "" : r.GetString(1);
                string ort = r.IsDBNull(2) ? "" : r.GetString(2);
                _schulOrt = ort;
                // With street S, postcode P and town O this yields "S – P O", trimmed of spaces and
                // dashes; without a profile row with Id 1 both fields stay empty.
                _schulAdresse = $"{str} – {plz} {ort}".Trim(' ', '–');
            }
        }

        private void CmbTyp_Changed(object sender, SelectionChangedEventArgs e) { }

        private void BtnDrucken_Click(object sender, RoutedEventArgs e)
        {
            bool istKG = CmbTyp.SelectedIndex == 0;
            string name = TxtUrkundeName.Text.Trim();
            string grad = TxtUrkundeGrad.Text.Trim();
            string pruefer = TxtPruefer.Text.Trim();

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(grad))
            {
                MessageBox.Show("Bitte Name und Grad eingeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A cleared date picker falls back to today, so the HTML always gets a yyyy-MM-dd
            // date.
            string datum = DpUrkundeDatum.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd");
            string html = UrkundenService.EinzelUrkundeHtml(name, grad, datum, pruefer, istKG, _schulOrt, _schulAdresse);

            string datei = Path.Combine(Path.GetTempPath(), $"urkunde_{DateTime.Now.Ticks}.html");
            File.WriteAllText(datei, html, System.Text.Encoding.UTF8);
            Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true });

            // Recording happens after the page is already open, and any exception from it is
            // only reported to the user so it never blocks the printout.
            try
            {
                UrkundenService.UrkundeErgaenzen(_mitglied.Id, _mitglied.Vorname, _mitglied.Nachname,
                    istKG, grad, datum, pruefer);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Die Urkunde konnte nicht gespeichert werden:\n" + ex.Message, "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => Close();
    }
}
