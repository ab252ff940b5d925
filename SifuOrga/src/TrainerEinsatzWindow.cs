/*
 * Small dialog built in code that enters a trainer for one of the courses held on the given day.
 * It offers the same active courses that the Einsatzplan shows for that weekday and the active
 * trainers, and Speichern adds a TrainerKurse row for course, trainer and date.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public class TrainerEinsatzWindow : Window
{
    private readonly DateTime _tag;
    private readonly ComboBox _cmbKurs = new() { DisplayMemberPath = "Name", Margin = new Thickness(0, 2, 0, 8) };
    private readonly ComboBox _cmbTrainer = new() { DisplayMemberPath = "Anzeigename", Margin = new Thickness(0, 2, 0, 12) };

    public TrainerEinsatzWindow(DateTime tag)
    {
        _tag = tag;
        var de = new CultureInfo("de-DE");
        Title = "Trainer eintragen";
        Width = 340; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        // Same filter as TrainerboardView.EinsatzLaden: the weekday name is part of the course's Tag.
        string wt = tag.ToString("dddd", de).ToLower();
        _cmbKurs.ItemsSource = DatenbankService.KurseLaden()
            .Where(k => k.Aktiv && k.Tag.ToLower().Contains(wt)).OrderBy(k => k.Zeit).ToList();
        _cmbTrainer.ItemsSource = DatenbankService.TrainerLaden()
            .Select(t => new TrainerItem { Id = t.Id, Anzeigename = $"{t.Vorname} {t.Nachname}" }).ToList();

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = tag.ToString("dddd, dd.MM.yyyy", de), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock { Text = "Kurs" });
        panel.Children.Add(_cmbKurs);
        panel.Children.Add(new TextBlock { Text = "Trainer" });
        panel.Children.Add(_cmbTrainer);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var btnAb = new Button { Content = "Abbrechen", Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
        btnAb.Click += (_, _) => DialogResult = false;
        var btnOk = new Button { Content = "Speichern", Width = 90, Height = 28 };
        btnOk.Click += BtnSpeichern_Click;
        btns.Children.Add(btnAb); btns.Children.Add(btnOk);
        panel.Children.Add(btns);
        Content = panel;
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (_cmbKurs.SelectedItem is not Kurs k || _cmbTrainer.SelectedItem is not TrainerItem t)
        { MessageBox.Show("Bitte Kurs und Trainer wählen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        con.Open();
        var cmd = con.CreateCommand();
        // Datum as yyyy-MM-dd text, the form EinsatzLaden compares against.
        cmd.CommandText = "INSERT INTO TrainerKurse(TrainerId,KursId,Datum) VALUES($tid,$kid,$d)";
        cmd.Parameters.AddWithValue("$tid", t.Id);
        cmd.Parameters.AddWithValue("$kid", k.Id);
        cmd.Parameters.AddWithValue("$d", _tag.ToString("yyyy-MM-dd"));
        cmd.ExecuteNonQuery();
        DialogResult = true;
    }
}
