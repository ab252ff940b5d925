/*
 * Dialog for rating one attendance on three scales: form, techniques and application. The
 * constructor preloads any existing scores, and each slider change refreshes the "x / 10" labels.
 * Save writes the three truncated slider values through
 * DatenbankService.AnwesenheitBewertungSpeichern and closes with DialogResult true. If saving
 * throws, an error message is shown and the dialog stays open.
 */
using System;
using System.Windows;

namespace SifuOrga;

/// <summary>
/// Nachträgliche Bewertung eines eingecheckten Mitglieds (Form, Techniken, Anwendung).
/// </summary>
public partial class LeistungsbeurteilungWindow : Window
{
    private readonly int _anwesenheitId;

    public LeistungsbeurteilungWindow(int anwesenheitId, string name, int? aktuelleForm, int? aktuelleTechniken, int? aktuelleAnwendung)
    {
        InitializeComponent();
        _anwesenheitId = anwesenheitId;
        TxtHeaderName.Text        = name;
        // A missing score (null) starts the slider at 5.
        SlForm.Value              = aktuelleForm        ?? 5;
        SlTechniken.Value         = aktuelleTechniken   ?? 5;
        SlAnwendung.Value         = aktuelleAnwendung   ?? 5;
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still building the window, before
        // these text blocks exist, so such early calls are skipped.
        if (TxtForm == null || TxtTechniken == null || TxtAnwendung == null) return;
        // The cast truncates, so 7.8 shows as "7 / 10"; saving uses the same cast, so the label
        // matches what is stored.
        TxtForm.Text       = $"{(int)SlForm.Value} / 10";
        TxtTechniken.Text  = $"{(int)SlTechniken.Value} / 10";
        TxtAnwendung.Text  = $"{(int)SlAnwendung.Value} / 10";
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DatenbankService.AnwesenheitBewertungSpeichern(
                _anwesenheitId,
                (int)SlForm.Value,
                (int)SlTechniken.Value,
                (int)SlAnwendung.Value);
            // Reached only when the save did not throw.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The window stays open after the message, so the user can retry or cancel.
            MessageBox.Show("Beurteilung konnte nicht gespeichert werden: " + ex.Message, "Fehler",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
