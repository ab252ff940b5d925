/*
 * Builds an article editing dialog in code, with fields for name, description, category, price,
 * VAT rate and the active flag, all filled from the passed Artikel. Save validates the name and
 * parses price and rate. It writes the values back into that same object, stores it through
 * DatenbankService and closes with DialogResult true. Cancel closes with false and leaves the
 * object unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SifuOrga;

public class ArtikelBearbeitenWindow : Window
{
    /// <summary>
    /// Edited in place, so the caller sees the new values after a true dialog result.
    /// </summary>
    private readonly Artikel _artikel;
    private TextBox _txtBezeichnung, _txtBeschreibung, _txtPreis, _txtKategorie;
    private ComboBox _cmbMwst;
    private CheckBox _chkAktiv;

    public ArtikelBearbeitenWindow(Artikel artikel)
    {
        _artikel  = artikel;
        // Id 0 is treated as an article that has not been saved yet.
        Title               = artikel.Id == 0 ? "Neuer Artikel" : "Artikel bearbeiten";
        Width               = 460;
        SizeToContent       = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode          = ResizeMode.NoResize;
        Background          = Brushes.WhiteSmoke;

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(Header("Artikel / Leistung"));

        root.Children.Add(Label("Bezeichnung *"));
        _txtBezeichnung = Field(artikel.Bezeichnung);
        root.Children.Add(_txtBezeichnung);

        root.Children.Add(Label("Beschreibung"));
        _txtBeschreibung = new TextBox { Text = artikel.Beschreibung, Height = 60,
            Padding = new Thickness(5,4,5,4), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Margin = new Thickness(0,2,0,8) };
        root.Children.Add(_txtBeschreibung);

        root.Children.Add(Label("Kategorie"));
        _txtKategorie = Field(artikel.Kategorie);
        root.Children.Add(_txtKategorie);

        var row = new Grid { Margin = new Thickness(0,0,0,8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1,GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

        var pPanel = new StackPanel();
        pPanel.Children.Add(Label("Preis (€)"));
        // Shows two decimals with a comma, e.g. 49.5 becomes "49,50", and the save handler turns
        // the comma back into a dot; where F2 already yields a comma, the replace changes nothing.
        _txtPreis = Field(artikel.Preis.ToString("F2").Replace(".", ","));
        pPanel.Children.Add(_txtPreis);
        Grid.SetColumn(pPanel, 0); row.Children.Add(pPanel);

        var mPanel = new StackPanel();
        mPanel.Children.Add(Label("MwSt %"));
        _cmbMwst = new ComboBox { FontSize = 12, Margin = new Thickness(0,2,0,0) };
        _cmbMwst.Items.Add("0"); _cmbMwst.Items.Add("7"); _cmbMwst.Items.Add("19");
        // Matches the rate's text against the three entries, e.g. 7.0 gives "7"; a rate not in the
        // list, such as 16, leaves no selection, and the next line falls back to index 2, the "19"
        // entry.
        _cmbMwst.SelectedItem = artikel.MwstProzent.ToString("G");
        if (_cmbMwst.SelectedItem == null) _cmbMwst.SelectedIndex = 2;
        mPanel.Children.Add(_cmbMwst);
        Grid.SetColumn(mPanel, 2); row.Children.Add(mPanel);
        root.Children.Add(row);

        _chkAktiv = new CheckBox { Content = "Artikel aktiv", IsChecked = artikel.Aktiv, FontSize = 12, Margin = new Thickness(0,4,0,16) };
        root.Children.Add(_chkAktiv);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var btnAbb = new Button { Content = "Abbrechen", Width = 90, Height = 30, Margin = new Thickness(0,0,8,0), FontSize = 12, Background = Brushes.WhiteSmoke };
        btnAbb.Click += (_, _) => { DialogResult = false; Close(); };
        var btnSave = new Button { Content = "Speichern", Width = 100, Height = 30, FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold, Background = Brushes.SteelBlue,
            Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        btnSave.Click += BtnSpeichern_Click;
        btns.Children.Add(btnAbb); btns.Children.Add(btnSave);
        root.Children.Add(btns);

        Content = root;
    }

    /// <summary>
    /// Small factories that keep the fonts, margins and borders of headings, labels and single-line
    /// fields uniform.
    /// </summary>
    private TextBlock Header(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold,
        Foreground = Brushes.SteelBlue, Margin = new Thickness(0,0,0,12)
    };
    private TextBlock Label(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0,4,0,2)
    };
    private TextBox Field(string val) => new()
    {
        Text = val, FontSize = 12, Padding = new Thickness(5,4,5,4),
        BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(0,0,0,8)
    };

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        // The name is the only required field; an empty or whitespace name returns before the
        // article is touched.
        if (string.IsNullOrWhiteSpace(_txtBezeichnung.Text))
        { MessageBox.Show("Bezeichnung ist ein Pflichtfeld.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Commas become dots and the text is parsed invariantly, so "49,50" gives 49.5; text that
        // does not parse shows a warning and returns before the article is touched.
        if (!double.TryParse(_txtPreis.Text.Replace(",", "."),
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var preis))
        { MessageBox.Show("Preis ist ungültig.", "Eingabe", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // 19 applies when nothing is selected; the entries are whole numbers, e.g. "7" gives 7.
        double mwst = 19;
        if (_cmbMwst.SelectedItem != null) double.TryParse(_cmbMwst.SelectedItem.ToString(), out mwst);

        _artikel.Bezeichnung  = _txtBezeichnung.Text.Trim();
        _artikel.Beschreibung = _txtBeschreibung.Text.Trim();
        _artikel.Kategorie    = _txtKategorie.Text.Trim();
        _artikel.Preis        = preis;
        _artikel.MwstProzent  = mwst;
        // An indeterminate checkbox state is saved as inactive.
        _artikel.Aktiv        = _chkAktiv.IsChecked ?? false;

        // The article is stored before the dialog result is set, so the caller sees true only
        // after the store call has returned.
        DatenbankService.ArtikelSpeichern(_artikel);
        DialogResult = true; Close();
    }
}
