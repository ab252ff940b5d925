/*
 * Lets the user tick trainers from a full list, with the trainers in the active list ticked at the
 * start. Each TrainerItem is copied into a TrainerAuswahlItem whose Ausgewaehlt flag the check
 * boxes bind two-way. OK turns the ticked items back into new TrainerItem objects in
 * AusgewaehlteTrainer, while cancel leaves that list empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public class TrainerAuswahlItem
{
    public int    Id      { get; set; }
    public string Anzeigename { get; set; } = "";
    public string Quelle  { get; set; } = "";
    public bool   Ausgewaehlt { get; set; }
}

public partial class TrainerAuswahlWindow : Window
{
    public List<TrainerItem> AusgewaehlteTrainer { get; private set; } = new();
    private List<TrainerAuswahlItem> _items;

    public TrainerAuswahlWindow(
        List<TrainerItem> alleTrainer,
        List<TrainerItem> aktive)
    {
        InitializeComponent();

        // Matching is by Id only, so a trainer that is in aktive but not in alleTrainer never
        // appears.
        var aktiveIds = new HashSet<int>(aktive.Select(t => t.Id));

        _items = alleTrainer.Select(t => new TrainerAuswahlItem
        {
            Id = t.Id,
            Anzeigename = t.Anzeigename,
            Quelle      = t.Quelle,
            Ausgewaehlt = aktiveIds.Contains(t.Id)
        }).ToList();

        TrainerListe.ItemsSource = _items;
    }

    private void BtnOk_Click(
        object sender, RoutedEventArgs e)
    {
        AusgewaehlteTrainer = _items
            .Where(i => i.Ausgewaehlt)
            .Select(i => new TrainerItem
            {
                Id = i.Id,
                Anzeigename = i.Anzeigename,
                Quelle      = i.Quelle
            })
            .ToList();

        DialogResult = true;
    }

    private void BtnAbbrechen_Click(
        object sender, RoutedEventArgs e)
        => DialogResult = false;
}
