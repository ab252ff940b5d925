/*
 * Article list built in code: a category filter, a grid of the articles and buttons for new,
 * edit and delete. New and edit open ArtikelBearbeitenWindow, which stores the article itself;
 * afterwards the categories and the list are read again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SifuOrga;

public class ArtikelView : UserControl
{
    private readonly ComboBox _cmbKategorie = new() { Width = 180, Margin = new Thickness(6, 0, 16, 0) };
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };

    public ArtikelView()
    {
        var kopf = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        kopf.Children.Add(new TextBlock { Text = "Kategorie", VerticalAlignment = VerticalAlignment.Center });
        kopf.Children.Add(_cmbKategorie);
        kopf.Children.Add(Knopf("Neu", () => Bearbeiten(new Artikel())));
        kopf.Children.Add(Knopf("Bearbeiten", () => { if (_grid.SelectedItem is Artikel a) Bearbeiten(a); }));
        kopf.Children.Add(Knopf("Löschen", Loeschen));

        Spalte("Bezeichnung", "Bezeichnung", 2);
        Spalte("Kategorie", "Kategorie", 1);
        Spalte("Preis", "PreisAnzeige", 1);
        Spalte("MwSt %", "MwstProzent", 1);
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Aktiv", Binding = new Binding("Aktiv") });
        Spalte("Beschreibung", "Beschreibung", 3);
        _grid.MouseDoubleClick += (_, _) => { if (_grid.SelectedItem is Artikel a) Bearbeiten(a); };
        _cmbKategorie.SelectionChanged += (_, _) => Laden();

        var dp = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(kopf, Dock.Top);
        dp.Children.Add(kopf); dp.Children.Add(_grid);
        Content = dp;
        KategorienLaden();
    }

    private Button Knopf(string text, Action aktion)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 4, 0) };
        b.Click += (_, _) => aktion();
        return b;
    }

    private void Spalte(string kopf, string feld, double breite) =>
        _grid.Columns.Add(new DataGridTextColumn { Header = kopf, Binding = new Binding(feld), Width = new DataGridLength(breite, DataGridLengthUnitType.Star) });

    /// <summary>Index 0 is "Alle", i.e. no category filter; the chosen category is kept if it still exists.</summary>
    private void KategorienLaden()
    {
        var alt = _cmbKategorie.SelectedItem;
        _cmbKategorie.ItemsSource = new[] { "Alle" }.Concat(DatenbankService.ArtikelKategorienLaden()).ToList();
        _cmbKategorie.SelectedItem = alt;
        if (_cmbKategorie.SelectedIndex < 0) _cmbKategorie.SelectedIndex = 0;
        Laden();
    }

    private void Laden() =>
        _grid.ItemsSource = DatenbankService.ArtikelLaden("", _cmbKategorie.SelectedIndex > 0 ? (string)_cmbKategorie.SelectedItem : "");

    private void Bearbeiten(Artikel a)
    {
        if (new ArtikelBearbeitenWindow(a) { Owner = Window.GetWindow(this) }.ShowDialog() == true) KategorienLaden();
    }

    private void Loeschen()
    {
        if (_grid.SelectedItem is not Artikel a) return;
        if (MessageBox.Show($"Artikel \"{a.Bezeichnung}\" wirklich löschen?", "Löschen bestätigen",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        DatenbankService.ArtikelLoeschen(a.Id);
        KategorienLaden();
    }
}
