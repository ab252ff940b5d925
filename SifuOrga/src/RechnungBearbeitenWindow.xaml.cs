/*
 * Code-behind for a dialog that edits one invoice or quote object handed in by the caller. On load
 * it copies that object's fields into the controls and into a working list of line items. The rows
 * for those items are built in code, and each row writes its edits straight back to its item;
 * every change to a number recalculates the totals. A member search fills a suggestion popup from
 * the database, and picking a member fills the recipient fields, using the guardian's data when
 * one is stored. Save writes the form back into the passed object and stores it; print builds a
 * separate copy from the current form values without saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WpfButton         = System.Windows.Controls.Button;
using WpfTextBox        = System.Windows.Controls.TextBox;
using WpfComboBox       = System.Windows.Controls.ComboBox;
using WpfDatePicker     = System.Windows.Controls.DatePicker;
using WpfHorizontalAlign= System.Windows.HorizontalAlignment;
using WpfVerticalAlign  = System.Windows.VerticalAlignment;
using WpfTextAlignment  = System.Windows.TextAlignment;
using WpfGrid           = System.Windows.Controls.Grid;

namespace SifuOrga
{
    public partial class RechnungBearbeitenWindow : Window
    {
        /// <summary>
        /// The caller's own object. Save writes into it directly, so the caller sees the new field
        /// values through its reference, even when storing then fails.
        /// </summary>
        private Rechnung _rechnung;
        /// <summary>
        /// Working list that the rows, the totals and Save all read by index. Row i on screen
        /// always matches element i, because every change in the number of items rebuilds all rows.
        /// </summary>
        private List<RechnungsPosition> _positionen = new();
        /// <summary>
        /// Member id to store, or null when no member is linked. Loading, picking a suggestion and
        /// the ✕ button set it; typing in the search box never does.
        /// </summary>
        private int? _ausgewaehlteMitgliedId;
        /// <summary>
        /// Gate for TxtMitgliedSuche_TextChanged. Code that sets the search text itself turns it
        /// off around the assignment, so no database search runs and the popup stays shut.
        /// </summary>
        private bool _mitgliedSucheAktiv = true;

        public RechnungBearbeitenWindow(Rechnung rechnung)
        {
            InitializeComponent();
            _rechnung = rechnung;
            // Filling the controls waits for Loaded, so it runs when the window is shown, not
            // during construction.
            Loaded += (_, _) => Initialisieren();
        }

        private void Initialisieren()
        {
            TxtTitel.Text  = _rechnung.Typ;
            TxtNummer.Text = _rechnung.RechnungsNr;

            // Dropdown: Rechnung vs Angebot
            var statusOptionen = _rechnung.Typ == "Rechnung"
                ? new[] { "Entwurf", "Erwartet", "Bezahlt", "Ueberfaellig", "MahnungFaellig", "Uneinbringlich" }
                : new[] { "Offen", "Angenommen", "Abgelehnt" };
            CmbZahlungsstatus.ItemsSource = statusOptionen;
            // The stored status is selected only if it exactly matches one of the options for this
            // type. Otherwise, for example an empty status or a quote status on an invoice, the
            // first option is taken: "Entwurf" or "Offen".
            CmbZahlungsstatus.SelectedItem = _rechnung.Zahlungsstatus;
            if (CmbZahlungsstatus.SelectedItem == null) CmbZahlungsstatus.SelectedIndex = 0;

            TxtRechnungsNr.Text = _rechnung.RechnungsNr;

            // Datum parsen
            if (DateTime.TryParseExact(_rechnung.Datum, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var datum))
                DpDatum.SelectedDate = datum;
            else
                DpDatum.SelectedDate = DateTime.Today;

            // Both dates are stored as text in year-month-day form. Text that doesn't match
            // exactly falls back: the date becomes today and the due date two weeks from today.
            if (DateTime.TryParseExact(_rechnung.FaelligAm, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var faellig))
                DpFaellig.SelectedDate = faellig;
            else
                DpFaellig.SelectedDate = DateTime.Today.AddDays(14);

            // Mitglied vorausfüllen
            _mitgliedSucheAktiv = false;
            // Filling the box from the stored name is not a search, so the gate is off for this
            // one assignment.
            TxtMitgliedSuche.Text = _rechnung.MitgliedName;
            _mitgliedSucheAktiv = true;

            TxtEmpfaengerName.Text    = _rechnung.EmpfaengerName;
            TxtEmpfaengerAdresse.Text = _rechnung.EmpfaengerAdresse;
            TxtEmpfaengerEmail.Text   = _rechnung.EmpfaengerEmail;
            // The stored id is taken as is, so an existing link survives even if the shown name is
            // retyped without choosing a suggestion.
            _ausgewaehlteMitgliedId   = _rechnung.MitgliedId;
            TxtAnmerkungen.Text       = _rechnung.Anmerkungen;

            // Positionen laden
            _positionen = _rechnung.Positionen.Any()
                ? new List<RechnungsPosition>(_rechnung.Positionen)
                : new List<RechnungsPosition>();
            // The copied list holds the same item objects, so field edits in the rows change them
            // at once; only adding and removing rows stays off _rechnung.Positionen until Save. A
            // document with no items gets one default row, and PositionHinzufuegen redraws by
            // itself.
            if (!_positionen.Any())
                PositionHinzufuegen();
            else
                PositionenNeuZeichnen();

            // Runs after the rows exist, because SummenAktualisieren also writes into each row's
            // gross cell.
            SummenAktualisieren();
        }

        // ── Mitglied-Suche ────────────────────────────────────────────────
        private void TxtMitgliedSuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_mitgliedSucheAktiv) return;
            var suche = TxtMitgliedSuche.Text.Trim();
            // Fewer than two characters after trimming, e.g. "M ", closes the popup and skips the
            // query.
            if (suche.Length < 2) { PopupMitglied.IsOpen = false; return; }

            // Runs a query on every qualifying keystroke. An empty result closes the popup instead
            // of showing an empty list.
            var mitglieder = DatenbankService.MitgliederLaden(suche, "Alle", "Alle");
            if (!mitglieder.Any()) { PopupMitglied.IsOpen = false; return; }

            // Each suggestion keeps the full member record, so the selection handler fills the
            // recipient without a second query. Children get a label marker when Typ is "kind".
            LstMitgliedVorschlag.ItemsSource = mitglieder.Select(m => new MitgliedVorschlagItem
            {
                Id = m.Id,
                Anzeige = $"{m.Nachname}, {m.Vorname}" + (m.Typ == "kind" ? " (Kind)" : ""),
                Mitglied = m
            }).ToList();
            LstMitgliedVorschlag.DisplayMemberPath = "Anzeige";
            PopupMitglied.IsOpen = true;
        }

        private void LstMitgliedVorschlag_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can also fire with no selected item, for example when ItemsSource
            // is replaced; the pattern check ignores those calls.
            if (LstMitgliedVorschlag.SelectedItem is not MitgliedVorschlagItem sel) return;
            var m = sel.Mitglied;
            _ausgewaehlteMitgliedId = m.Id;
            _mitgliedSucheAktiv = false;
            // The box shows "Nachname, Vorname" without the child marker, and the gate keeps this
            // assignment from starting a new search.
            TxtMitgliedSuche.Text = $"{m.Nachname}, {m.Vorname}";
            _mitgliedSucheAktiv = true;
            PopupMitglied.IsOpen = false;

            // Wenn Kind: Empfänger = Erziehungsberechtigter
            if (!string.IsNullOrWhiteSpace(m.ErzNachname))
            {
                // A stored guardian surname, not the Typ field, makes the guardian the recipient.
                // Trim removes the gap when the guardian has no first name, so " Schulz" becomes
                // "Schulz".
                TxtEmpfaengerName.Text    = $"{m.ErzVorname} {m.ErzNachname}".Trim();
                TxtEmpfaengerAdresse.Text = m.ErzAdresse;
                TxtEmpfaengerEmail.Text   = m.ErzEmail;
                PnlKindHinweis.Visibility = Visibility.Visible;
                // The hint names both people, so the user sees that the recipient differs from the
                // member.
                TxtKindHinweis.Text = $"Kind erkannt: Rechnung geht an {m.ErzVorname} {m.ErzNachname}. Mitglied: {m.Vorname} {m.Nachname}.";
            }
            else
            {
                TxtEmpfaengerName.Text    = $"{m.Vorname} {m.Nachname}";
                // Trim strips separators left by empty parts. Street "Hauptstr. 1" with no
                // postcode or town gives "Hauptstr. 1,  ", which ends as "Hauptstr. 1"; all three
                // parts empty give "".
                TxtEmpfaengerAdresse.Text = $"{m.Strasse}, {m.Plz} {m.Ort}".Trim(',', ' ');
                TxtEmpfaengerEmail.Text   = m.Email;
                // Hides a hint left over from an earlier child selection.
                PnlKindHinweis.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnMitgliedClear_Click(object sender, RoutedEventArgs e)
        {
            // Removes the link and all recipient fields; line items and notes are left as they
            // are.
            _ausgewaehlteMitgliedId = null;
            _mitgliedSucheAktiv = false;
            TxtMitgliedSuche.Text = "";
            _mitgliedSucheAktiv = true;
            TxtEmpfaengerName.Text = "";
            TxtEmpfaengerAdresse.Text = "";
            TxtEmpfaengerEmail.Text = "";
            PnlKindHinweis.Visibility = Visibility.Collapsed;
            PopupMitglied.IsOpen = false;
        }

        // ── Positionen ────────────────────────────────────────────────────
        private void BtnPositionHinzufuegen_Click(object sender, RoutedEventArgs e)
            => PositionHinzufuegen();

        private void PositionHinzufuegen()
        {
            // Pos is the current count plus one. Quantity 1 and 19 percent VAT are the defaults
            // for a new row.
            _positionen.Add(new RechnungsPosition { Pos = _positionen.Count + 1, Menge = 1, MwstProzent = 19 });
            PositionenNeuZeichnen();
        }

        /// <summary>
        /// Throws away all row controls and builds one grid per item. Handlers hold a row index, so
        /// any change in the number or order of items must pass through here before the next edit.
        /// </summary>
        private void PositionenNeuZeichnen()
        {
            PnlPositionen.Children.Clear();
            for (int i = 0; i < _positionen.Count; i++)
            {
                var pos = _positionen[i];
                // Per-iteration copy of i for the handlers below. It stays valid only until the
                // next rebuild.
                int idx = i;

                var grid = new WpfGrid { Margin = new Thickness(0, 2, 0, 2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });   // Nr
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });   // Art.-Btn
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Bezeichnung
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });   // Menge
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });   // EP
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });   // MwSt
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });   // Gesamt
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });   // Löschen

                // The shown number is the row index plus one, not the item's Pos.
                var txtNr = new TextBlock { Text = (i + 1).ToString(), FontSize = 12, HorizontalAlignment = WpfHorizontalAlign.Center, VerticalAlignment = WpfVerticalAlign.Center };
                Grid.SetColumn(txtNr, 0);
                grid.Children.Add(txtNr);

                // Artikel wählen
                var btnArtikel = new WpfButton
                {
                    Content = string.IsNullOrEmpty(pos.Bezeichnung) ? "Art. wählen" : "◈ Art.",
                    FontSize = 10, Height = 26,
                    Margin = new Thickness(0, 0, 4, 0),
                    Background = new SolidColorBrush(Color.FromRgb(227, 242, 253)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(144, 202, 249)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Artikel aus Stammdaten auswählen"
                };
                // A chosen article overwrites this row's text, price and VAT and leaves the
                // quantity alone. A full redraw is needed because the row's boxes still show the
                // old values; then the totals follow.
                btnArtikel.Click += (_, _) =>
                {
                    var dlg = new ArtikelAuswahlDialog { Owner = this };
                    if (dlg.ShowDialog() == true && dlg.GewaehlterArtikel != null)
                    {
                        var art = dlg.GewaehlterArtikel;
                        _positionen[idx].Bezeichnung  = art.Bezeichnung;
                        _positionen[idx].Einzelpreis  = art.Preis;
                        _positionen[idx].MwstProzent  = art.MwstProzent;
                        PositionenNeuZeichnen();
                        SummenAktualisieren();
                    }
                };
                Grid.SetColumn(btnArtikel, 1);
                grid.Children.Add(btnArtikel);

                // Bezeichnung (frei eintippbar)
                var txtBez = new WpfTextBox
                {
                    Text = pos.Bezeichnung, FontSize = 12,
                    Padding = new Thickness(4, 3, 4, 3),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(189, 189, 189)),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 4, 0)
                };
                // Only the description changes here; the totals don't depend on it, so nothing is
                // recalculated.
                txtBez.TextChanged += (_, _) => _positionen[idx].Bezeichnung = txtBez.Text;
                Grid.SetColumn(txtBez, 2);
                grid.Children.Add(txtBez);

                var txtMenge = new WpfTextBox
                {
                    Text = pos.Menge.ToString("G"), FontSize = 12,
                    Padding = new Thickness(4, 3, 4, 3),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(189, 189, 189)),
                    BorderThickness = new Thickness(1),
                    TextAlignment = WpfTextAlignment.Right,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                txtMenge.TextChanged += (_, _) =>
                {
                    // Accepts a comma or a dot as the decimal mark: "2,5" becomes "2.5" and is
                    // stored as 2.5. Text that doesn't parse, such as an empty box while typing,
                    // keeps the last valid quantity.
                    if (double.TryParse(txtMenge.Text.Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double v))
                    { _positionen[idx].Menge = v; SummenAktualisieren(); }
                };
                Grid.SetColumn(txtMenge, 3);
                grid.Children.Add(txtMenge);

                var txtEp = new WpfTextBox
                {
                    Text = pos.Einzelpreis.ToString("F2").Replace(".", ","),
                    FontSize = 12,
                    Padding = new Thickness(4, 3, 4, 3),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(189, 189, 189)),
                    BorderThickness = new Thickness(1),
                    TextAlignment = WpfTextAlignment.Right,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                txtEp.TextChanged += (_, _) =>
                {
                    // Parses the same way as the quantity: "12,50" is stored as 12.5 and the
                    // totals are recalculated. Text that doesn't parse keeps the previous price.
                    if (double.TryParse(txtEp.Text.Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double v))
                    { _positionen[idx].Einzelpreis = v; SummenAktualisieren(); }
                };
                Grid.SetColumn(txtEp, 4);
                grid.Children.Add(txtEp);

                var cmbMwst = new WpfComboBox
                {
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                // Only 0, 7 and 19 percent can be chosen. The item's rate is matched as text, so
                // 7.0 formats as "7" and is found.
                cmbMwst.Items.Add("0"); cmbMwst.Items.Add("7"); cmbMwst.Items.Add("19");
                cmbMwst.SelectedItem = pos.MwstProzent.ToString("G");
                // A rate not in the list, such as one taken from an article, shows the third
                // entry, 19.
                if (cmbMwst.SelectedItem == null) cmbMwst.SelectedIndex = 2;
                // The handler is attached after the initial selection, so building the row neither
                // writes a rate back nor recalculates.
                cmbMwst.SelectionChanged += (_, _) =>
                {
                    if (cmbMwst.SelectedItem != null && double.TryParse(cmbMwst.SelectedItem.ToString(), out double m))
                    { _positionen[idx].MwstProzent = m; SummenAktualisieren(); }
                };
                Grid.SetColumn(cmbMwst, 5);
                grid.Children.Add(cmbMwst);

                // Must stay the last TextBlock added to the row, because SummenAktualisieren finds
                // each row's gross cell as the last TextBlock in its grid.
                var txtGes = new TextBlock
                {
                    Text = pos.BruttoGesamt.ToString("F2").Replace(".", ",") + " €",
                    FontSize = 12, HorizontalAlignment = WpfHorizontalAlign.Right, VerticalAlignment = WpfVerticalAlign.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(33, 33, 33))
                };
                Grid.SetColumn(txtGes, 6);
                grid.Children.Add(txtGes);

                var btnDel = new WpfButton
                {
                    Content = "✕", Width = 24, Height = 24, FontSize = 11,
                    Background = new SolidColorBrush(Color.FromRgb(255, 235, 238)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(239, 154, 154)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Removing an item shifts all later indices, so the rows are rebuilt at once to
                // give the handlers their new positions.
                btnDel.Click += (_, _) =>
                {
                    _positionen.RemoveAt(idx);
                    PositionenNeuZeichnen();
                    SummenAktualisieren();
                };
                Grid.SetColumn(btnDel, 7);
                grid.Children.Add(btnDel);

                PnlPositionen.Children.Add(grid);
            }
        }

        private void SummenAktualisieren()
        {
            // Only adds up each item's own net, VAT and gross amounts, so an empty list shows zero
            // totals.
            double netto = _positionen.Sum(p => p.Gesamtpreis);
            double mwst  = _positionen.Sum(p => p.MwstBetrag);
            double brutto= _positionen.Sum(p => p.BruttoGesamt);
            TxtNetto.Text  = netto.ToString("F2").Replace(".", ",") + " €";
            TxtMwst.Text   = mwst.ToString("F2").Replace(".", ",") + " €";
            TxtBrutto.Text = brutto.ToString("F2").Replace(".", ",") + " €";

            // Berechnete Brutto-Textblocks in den Zeilen aktualisieren
            var bruttoZellen = PnlPositionen.Children.OfType<WpfGrid>()
                .Select(g => g.Children.OfType<TextBlock>().LastOrDefault()).ToList();
            // Rows and items are paired by position. The double bound keeps the loop in range if
            // the two counts ever differ.
            for (int i = 0; i < bruttoZellen.Count && i < _positionen.Count; i++)
                if (bruttoZellen[i] != null)
                    bruttoZellen[i].Text = _positionen[i].BruttoGesamt.ToString("F2").Replace(".", ",") + " €";
        }

        // ── Events ────────────────────────────────────────────────────────
        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            // The number is the only required field; everything else has a fallback or may stay
            // empty.
            if (string.IsNullOrWhiteSpace(TxtRechnungsNr.Text))
            {
                MessageBox.Show("Bitte eine Rechnungsnummer eingeben.", "Pflichtfeld",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _rechnung.RechnungsNr = TxtRechnungsNr.Text.Trim();
            // A cleared picker saves today as the date but an empty due date.
            _rechnung.Datum       = DpDatum.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd");
            _rechnung.FaelligAm   = DpFaellig.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            _rechnung.Zahlungsstatus = CmbZahlungsstatus.SelectedItem?.ToString() ?? "Entwurf";

            // Empfänger
            _rechnung.MitgliedId       = _ausgewaehlteMitgliedId;
            // The search text is saved as the member name even with no member linked, so free text
            // typed there is kept.
            _rechnung.MitgliedName     = TxtMitgliedSuche.Text.Trim();
            _rechnung.EmpfaengerName   = TxtEmpfaengerName.Text.Trim();
            _rechnung.EmpfaengerAdresse= TxtEmpfaengerAdresse.Text.Trim();
            _rechnung.EmpfaengerEmail  = TxtEmpfaengerEmail.Text.Trim();
            _rechnung.Anmerkungen      = TxtAnmerkungen.Text.Trim();

            // Summen aus Positionen
            _rechnung.Netto     = _positionen.Sum(p => p.Gesamtpreis);
            // Totals are recomputed from the items, not read from the screen text, and the working
            // list replaces the stored items.
            _rechnung.MwstBetrag= _positionen.Sum(p => p.MwstBetrag);
            _rechnung.Brutto    = _positionen.Sum(p => p.BruttoGesamt);
            _rechnung.Positionen= _positionen;

            try
            {
                // If storing throws, the error is shown and the dialog stays open for another try,
                // but _rechnung already holds the form values.
                DatenbankService.RechnungSpeichern(_rechnung);
                // True tells the caller of ShowDialog that the document was stored.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Fehler beim Speichern:\n{ex.Message}", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
        {
            // False means this dialog stored nothing, though row edits have already changed the
            // shared item objects.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Prints what the form shows now, saved or not. It builds a new Rechnung with the same Id
        /// and type from the controls and leaves _rechnung untouched.
        /// </summary>
        private void BtnDrucken_Click(object sender, RoutedEventArgs e)
        {
            // Rechnung mit aktuellen Formular-Werten befüllen
            var r = new Rechnung
            {
                Id          = _rechnung.Id,
                RechnungsNr = TxtRechnungsNr.Text,
                Datum       = DpDatum.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                FaelligAm   = DpFaellig.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                Typ         = _rechnung.Typ,
                EmpfaengerName    = TxtEmpfaengerName.Text,
                EmpfaengerAdresse = TxtEmpfaengerAdresse.Text,
                EmpfaengerEmail   = TxtEmpfaengerEmail.Text,
                MitgliedName      = TxtMitgliedSuche.Text,
                Anmerkungen       = TxtAnmerkungen.Text,
                Zahlungsstatus    = CmbZahlungsstatus.SelectedItem?.ToString() ?? "",
                Netto             = _positionen.Sum(p => p.Gesamtpreis),
                MwstBetrag        = _positionen.Sum(p => p.MwstBetrag),
                Brutto            = _positionen.Sum(p => p.BruttoGesamt),
                Positionen        = _positionen
            };
            // Unlike Save, values are not trimmed, the number isn't required and a blank date
            // prints empty. The items list is passed on, not copied.
            RechnungDruck.DruckenImBrowser(r);
        }
    }
}
