/*
 * Creates a new trainer when constructed with null and otherwise edits the given one, including
 * which active courses the trainer holds today. The constructor fills the fields, then KurseLaden
 * fills _alleKurse and LstKurse in the same order and ticks today's TrainerKurse rows. On save,
 * the Trainer row is inserted or updated. Today's course rows for that trainer are then deleted
 * and rewritten from the list selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public partial class TrainerBearbeitenWindow : Window
{
    /// <summary>
    /// Null means a new trainer is being created, and it decides insert versus update on save.
    /// </summary>
    private readonly Trainer? _trainer;
    /// <summary>
    /// Course ids and names in list order: entry i here belongs to LstKurse.Items[i].
    /// </summary>
    private List<(int Id, string Name)> _alleKurse = new();

    public TrainerBearbeitenWindow(Trainer? trainer)
    {
        InitializeComponent();
        _trainer = trainer;

        if (trainer != null)
        {
            TxtTitel.Text = "Trainer bearbeiten";
            TxtVorname.Text = trainer.Vorname;
            TxtNachname.Text = trainer.Nachname;
            TxtTelefon.Text = trainer.Telefon;
            TxtEmail.Text = trainer.Email;
            TxtStundensatz.Text = trainer.Stundensatz;
            ChkAktiv.IsChecked = trainer.Aktiv;
            TxtNotizen.Text = trainer.Notizen;
        }

        KurseLaden();
    }

    private void KurseLaden()
    {
        using var conn = new SqliteConnection(
                      $"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        // Stundensatz-Spalte falls nötig nachrüsten
        try
        { using var _c = conn.CreateCommand(); _c.CommandText = "ALTER TABLE Trainer ADD COLUMN Stundensatz TEXT DEFAULT ''"; _c.ExecuteNonQuery(); } catch { }

        var cmd = conn.CreateCommand();
        // Only active courses are offered, sorted by name.
        cmd.CommandText = "SELECT Id, Name FROM Kurse WHERE Aktiv=1 ORDER BY Name";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            _alleKurse.Add((r.GetInt32(0),
                            r.GetString(1)));
            LstKurse.Items.Add(new ListBoxItem { Content = r.GetString(1) });
        }

        // Aktuelle Kurse des Trainers laden
        if (_trainer != null)
        {
            var cmd2 = conn.CreateCommand();
            // date('now','localtime') yields today's local date as yyyy-MM-dd, the same form used
            // when saving, so only today's assignments are preselected.
            cmd2.CommandText =
                @"SELECT KursId FROM TrainerKurse 
                                     WHERE TrainerId=$tid 
                                     AND Datum=date('now','localtime')";
            cmd2.Parameters.AddWithValue("$tid", _trainer.Id);
            using var r2 = cmd2.ExecuteReader();
            var aktiveIds = new HashSet<int>();
            while (r2.Read()) aktiveIds.Add(r2.GetInt32(0));

            // Relies on the shared order: a course id found at position i ticks the list entry at
            // the same position.
            for (int i = 0; i < _alleKurse.Count; i++)
                if (aktiveIds.Contains(_alleKurse[i].Id))
                    LstKurse.SelectedItems.Add(
                        LstKurse.Items[i]);
        }
    }

    private void BtnSpeichern_Click(
        object sender, RoutedEventArgs e)
    {
        // Only the names are required; other fields may be blank, and the hourly rate is stored as
        // the typed text, trimmed.
        if (string.IsNullOrWhiteSpace(TxtVorname.Text) ||
            string.IsNullOrWhiteSpace(TxtNachname.Text))
        {
            MessageBox.Show("Vorname und Nachname sind Pflichtfelder.",
                "Hinweis", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        using var conn = new SqliteConnection(
            $"Data Source={DatenbankService.DbPfad}");
        conn.Open();

        int trainerId;

        if (_trainer == null)
        {
            // Neuer Trainer
            var cmd = conn.CreateCommand();
            // The insert and last_insert_rowid run as one command, so ExecuteScalar returns the
            // new row id as a long, which is cast to int for the course rows.
            cmd.CommandText =
                @"INSERT INTO Trainer (Vorname, Nachname, Telefon, Email, Aktiv, Notizen, Stundensatz)
                                    VALUES ($vn, $nn, $tel, $mail, $aktiv, $notiz, $sts);
                                    SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$vn", TxtVorname.Text.Trim());
            cmd.Parameters.AddWithValue("$nn", TxtNachname.Text.Trim());
            cmd.Parameters.AddWithValue("$tel", TxtTelefon.Text.Trim());
            cmd.Parameters.AddWithValue("$mail", TxtEmail.Text.Trim());
            cmd.Parameters.AddWithValue("$aktiv", ChkAktiv.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("$notiz", TxtNotizen.Text.Trim());
            cmd.Parameters.AddWithValue("$sts", TxtStundensatz.Text.Trim());
            trainerId = (int)(long)cmd.ExecuteScalar()!;
        }
        else
        {
            // Bestehender Trainer
            var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"UPDATE Trainer SET 
                                    Vorname=$vn, Nachname=$nn, Telefon=$tel,
                                    Email=$mail, Aktiv=$aktiv, Notizen=$notiz, Stundensatz=$sts
                                    WHERE Id=$id";
            cmd.Parameters.AddWithValue("$vn", TxtVorname.Text.Trim());
            cmd.Parameters.AddWithValue("$nn", TxtNachname.Text.Trim());
            cmd.Parameters.AddWithValue("$tel", TxtTelefon.Text.Trim());
            cmd.Parameters.AddWithValue("$mail", TxtEmail.Text.Trim());
            cmd.Parameters.AddWithValue("$aktiv", ChkAktiv.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("$notiz", TxtNotizen.Text.Trim());
            cmd.Parameters.AddWithValue("$sts", TxtStundensatz.Text.Trim());
            cmd.Parameters.AddWithValue("$id", _trainer.Id);
            cmd.ExecuteNonQuery();
            trainerId = _trainer.Id;
        }

        // Kurse aktualisieren für heute
        var delCmd = conn.CreateCommand();
        // Replacing instead of comparing means courses unticked in the dialog lose today's
        // assignment, while earlier days are left as they are.
        delCmd.CommandText =
            @"DELETE FROM TrainerKurse 
                                   WHERE TrainerId=$tid 
                                   AND Datum=date('now','localtime')";
        delCmd.Parameters.AddWithValue("$tid", trainerId);
        delCmd.ExecuteNonQuery();

        for (int i = 0; i < LstKurse.SelectedItems.Count; i++)
        {
            // Maps each selected entry back to its list position to look up the course id in
            // _alleKurse.
            int idx = LstKurse.Items.IndexOf(
                LstKurse.SelectedItems[i]);
            var kCmd = conn.CreateCommand();
            kCmd.CommandText =
                @"INSERT INTO TrainerKurse (TrainerId, KursId, Datum)
                                       VALUES ($tid, $kid, date('now','localtime'))";
            kCmd.Parameters.AddWithValue("$tid", trainerId);
            kCmd.Parameters.AddWithValue("$kid",
                _alleKurse[idx].Id);
            kCmd.ExecuteNonQuery();
        }

        // Setting DialogResult closes the window and tells the caller that the data was saved.
        DialogResult = true;
    }

    private void BtnAbbrechen_Click(
        object sender, RoutedEventArgs e)
        => DialogResult = false;
}
