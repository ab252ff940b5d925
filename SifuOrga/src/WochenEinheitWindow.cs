/*
 * Dialog that records one training session for a given calendar week and year. The constructor
 * prefills the date with that week's Monday, the first course and the logged-in user as trainer.
 * Saving inserts one row directly into VtEinheiten and closes with a true result; cancelling
 * closes with false.
 */
using System;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public partial class WochenEinheitWindow : Window
    {
        private readonly int _kw;
        private readonly int _jahr;

        public WochenEinheitWindow(int kw, int jahr)
        {
            InitializeComponent();
            _kw = kw;
            _jahr = jahr;
            TxtTitel.Text = $"Neue Einheit — KW {kw} / {jahr}";

            // Montag der gewaehlten KW als Vorbelegung (Datum nachbearbeitbar)
            var montag = System.Globalization.ISOWeek.ToDateTime(jahr, kw, DayOfWeek.Monday);
            DpDatum.SelectedDate = montag;

            // Kurse in die ComboBox laden
            var kurse = DatenbankService.KurseLaden();
            CmbKurs.ItemsSource = kurse;
            if (kurse.Count > 0) CmbKurs.SelectedIndex = 0;

            // Standardmaessig den aktuell angemeldeten Benutzer als Trainer vorbelegen
            TxtTrainer.Text = App.AktuellerBenutzer;
        }

        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            if (!DpDatum.SelectedDate.HasValue)
            {
                MessageBox.Show("Bitte ein Datum auswählen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int kursId = (CmbKurs.SelectedItem as Kurs)?.Id ?? 0;
            // Stored as yyyy-MM-dd text, which sorts chronologically as plain strings.
            string datum = DpDatum.SelectedDate.Value.ToString("yyyy-MM-dd");
            string trainer = TxtTrainer.Text.Trim();
            string notizen = TxtNotizen.Text.Trim();

            using (var db = new SqliteConnection("Data Source=" + DatenbankService.DbPfad))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = @"INSERT INTO VtEinheiten (KursId, Datum, TrainerName, Notizen)
                                VALUES ($kid, $d, $t, $n)";
                cmd.Parameters.AddWithValue("$kid",     kursId > 0 ? (object)kursId : DBNull.Value);
                cmd.Parameters.AddWithValue("$d",       datum);
                cmd.Parameters.AddWithValue("$t",       trainer);
                cmd.Parameters.AddWithValue("$n",       notizen);
                cmd.ExecuteNonQuery();
            }

            // Setting DialogResult closes the dialog, and it is only reached after the insert has
            // run.
            DialogResult = true;
        }

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
