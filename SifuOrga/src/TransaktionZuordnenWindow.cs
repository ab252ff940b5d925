/*
 * Lets the user split one bank transfer into monthly fee entries and special payments, then writes
 * the split to the SQLite database. When the window loads, it reads active members, payment
 * categories and any split saved for the sender, or it proposes members whose surname appears in
 * the sender text. Every add and remove changes the in-memory list _zuordnungen and then redraws
 * the list and the remainder. Confirming updates the transaction row, upserts fee rows, saves
 * special payments and can store the split for the sender, all on one connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public partial class TransaktionZuordnenWindow : Window
{
    /// <summary>
    /// The transfer being split; its Betrag is the total that every remainder is computed against.
    /// </summary>
    private readonly Transaktion _tx;
    /// <summary>
    /// Unfiltered active members, kept so the search box can always return to the full list.
    /// </summary>
    private List<MitgliedMitTarif> _alle = new();
    /// <summary>
    /// The pending split; the remainder shown, the enabled state of the confirm button and
    /// everything saved are all derived from this list.
    /// </summary>
    private List<ZuordnungsEintrag> _zuordnungen = new();
    /// <summary>
    /// The member selected in the grid; special payments also use it, so a selection left over from
    /// a fee entry is attached to the next special payment.
    /// </summary>
    private MitgliedMitTarif? _ausgewaehlt;

    public TransaktionZuordnenWindow(Transaktion tx)
    {
        InitializeComponent();
        _tx = tx;
        // Setup waits for Loaded, so the constructor only stores the transfer.
        Loaded += (_, _) => Initialisieren();
    }

    // ==========================================
    // INITIALISIERUNG
    // ==========================================
    private void Initialisieren()
    {
        TxtDatum.Text = _tx.Datum;
        TxtBetrag.Text = _tx.BetragAnzeige;
        TxtAbsender.Text = _tx.Absender;

        var mitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle");
        // Copies each loaded member into MitgliedMitTarif, whose TarifDouble drives both the
        // suggestion and the amount prefill.
        _alle = mitglieder.Select(m => new MitgliedMitTarif
        {
            Id = m.Id,
            Vorname = m.Vorname,
            Nachname = m.Nachname,
            VPreis = m.VPreis,
            Typ = m.Typ,
            Status = m.Status,
            Email = m.Email,
            Telefon = m.Telefon
        }).ToList();
        MitgliederGrid.ItemsSource = _alle;

        // Kategorien
        var kategorien = DatenbankService.ZahlungskategorienLaden();
        foreach (var k in kategorien)
            CmbKategorie.Items.Add($"{k.Icon} {k.Name}");
        if (CmbKategorie.Items.Count > 0) CmbKategorie.SelectedIndex = 0;

        // Gespeicherte Kombination laden
        var kombination = DatenbankService.KombinationLaden(_tx.Absender);
        // A split saved for this sender takes priority over the name-based suggestion, and
        // AutoVorschlag does not run.
        if (kombination.Count > 0)
        {
            foreach (var k in kombination)
            {
                // The stored amounts are reused unchanged, but the month is recomputed from this
                // transfer's date, so a remembered split always books into the current period.
                _zuordnungen.Add(new ZuordnungsEintrag
                {
                    Typ = k.Typ,
                    MitgliedId = k.MitgliedId,
                    Anzeigename = k.MitgliedName,
                    MitgliedName = k.MitgliedName,
                    Kategorie = k.Kategorie,
                    Monat = MonatAusDatum(_tx.Datum),
                    Betrag = k.Betrag
                });
            }
            HinweisZeigen($"Gespeicherte Zuordnung ({kombination.Count} Einträge) — bitte prüfen.");
        }
        else
        {
            AutoVorschlag();
        }

        ListeAktualisieren();
        RestAktualisieren();
        // Confirm stays disabled until at least one entry exists.
        BtnZuordnen.IsEnabled = _zuordnungen.Count > 0;
    }

    private void AutoVorschlag()
    {
        if (string.IsNullOrEmpty(_tx.Absender)) return;
        double rest = _tx.Betrag;
        string monat = MonatAusDatum(_tx.Datum);
        // Matches a member when their lowercased surname occurs anywhere in the lowercased sender
        // text; members with no positive tariff are ignored. Sorting by surname, then first name,
        // fixes the order in which the greedy pass fills the amount.
        var gefunden = _alle.Where(m => m.TarifDouble > 0 && _tx.Absender.ToLower().Contains(m.Nachname.ToLower())).OrderBy(m => m.Nachname).ThenBy(m => m.Vorname).ToList();
        foreach (var m in gefunden)
        {
            if (rest <= 0) break;
            // Greedy fill with a 0.01 tolerance: for 90.00 and matches with tariffs 50.00 then
            // 45.00, the first fits and leaves 40.00, and the second is skipped because 45.00 >
            // 40.01.
            if (m.TarifDouble <= rest + 0.01)
            {
                _zuordnungen.Add(new ZuordnungsEintrag
                {
                    Typ = "Beitrag",
                    MitgliedId = m.Id,
                    Anzeigename = $"{m.Nachname}, {m.Vorname}",
                    MitgliedName = $"{m.Nachname}, {m.Vorname}",
                    Kategorie = "Grundgebühr",
                    Monat = monat,
                    Betrag = m.TarifDouble
                });
                // Rounding after each step keeps floating-point drift from failing the next fit
                // test.
                rest = Math.Round(rest - m.TarifDouble, 2);
            }
        }
        if (_zuordnungen.Count > 0)
        {
            string namen = string.Join(", ", _zuordnungen.Select(z => z.Anzeigename));
            // Uses the same 0.01 tolerance as the fit test; Replace turns the dot in the formatted
            // amount into a decimal comma.
            HinweisZeigen(rest > 0.01
                ? $"Vorschlag: {namen} | Noch {rest:F2} EUR offen".Replace(".", ",")
                : $"Vorschlag: {namen} | Betrag vollständig verteilt ✓");
        }
    }

    // ==========================================
    // MITGLIED AUSWÄHLEN
    // ==========================================
    private void MitgliederGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _ausgewaehlt = MitgliederGrid.SelectedItem as MitgliedMitTarif;
        if (_ausgewaehlt != null)
        {
            double rest = Math.Round(_tx.Betrag - _zuordnungen.Sum(z => z.Betrag), 2);
            // Prefills the member's tariff, or the unassigned remainder when the tariff is zero:
            // for a 100.00 transfer with 60.00 already assigned, a member without a tariff gets
            // 40,00.
            double betrag = _ausgewaehlt.TarifDouble > 0 ? _ausgewaehlt.TarifDouble : rest;
            TxtMitgliedInfo.Text = $"{_ausgewaehlt.Vorname} {_ausgewaehlt.Nachname} | Tarif: {betrag:F2} €".Replace(".", ",");
            TxtBeitragBetrag.Text = betrag.ToString("F2").Replace(".", ",");
        }
    }

    private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
    {
        string f = TxtSuche.Text.ToLower();
        // Case-insensitive substring search on first or last name; an empty box restores _alle
        // itself rather than a copy.
        MitgliederGrid.ItemsSource = string.IsNullOrEmpty(f) ? _alle : _alle.Where(m => m.Nachname.ToLower().Contains(f) || m.Vorname.ToLower().Contains(f)).ToList();
    }

    // ==========================================
    // ZUORDNUNG HINZUFÜGEN
    // ==========================================
    private void BtnBeitragHinzufuegen_Click(object sender, RoutedEventArgs e)
    {
        if (_ausgewaehlt == null)
        {
            MessageBox.Show("Bitte Mitglied auswählen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A member can hold only one fee entry per transfer; special payments for the same member
        // are not limited.
        if (_zuordnungen.Any(z => z.MitgliedId == _ausgewaehlt.Id && z.Typ == "Beitrag"))
        {
            MessageBox.Show("Bereits zugeordnet.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        double betrag = _ausgewaehlt.TarifDouble;
        // Eingegebenen Betrag übernehmen
        if (!string.IsNullOrEmpty(TxtBeitragBetrag.Text))
            double.TryParse(TxtBeitragBetrag.Text.Replace(",", ".").Replace(" EUR", "").Trim(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out betrag);
        if (betrag <= 0)
        {
            // The amount is added even when this remainder is zero or negative; only the
            // special-payment path refuses a non-positive amount.
            double rest = Math.Round(_tx.Betrag - _zuordnungen.Sum(z => z.Betrag), 2);
            betrag = rest;
        }

        _zuordnungen.Add(new ZuordnungsEintrag
        {
            Typ = "Beitrag",
            MitgliedId = _ausgewaehlt.Id,
            Anzeigename = $"{_ausgewaehlt.Nachname}, {_ausgewaehlt.Vorname}",
            MitgliedName = $"{_ausgewaehlt.Nachname}, {_ausgewaehlt.Vorname}",
            Kategorie = "Grundgebühr",
            Monat = MonatAusDatum(_tx.Datum),
            Betrag = betrag
        });

        TxtBeitragBetrag.Clear();
        ListeAktualisieren();
        RestAktualisieren();
        BtnZuordnen.IsEnabled = true;
    }

    private void BtnSonderHinzufuegen_Click(object sender, RoutedEventArgs e)
    {
        string kategorieText = CmbKategorie.SelectedItem?.ToString() ?? "";
        // Drops the first two characters and trims, so the icon and its space fall away for icons
        // of one or two UTF-16 units; a text of two characters or fewer is used as it stands.
        string kategorieName = kategorieText.Length > 2 ? kategorieText.Substring(2).Trim() : kategorieText;
        double betrag = 0;
        if (!string.IsNullOrEmpty(TxtSonderBetrag.Text))
            double.TryParse(TxtSonderBetrag.Text.Replace(",", ".").Replace(" EUR", "").Trim(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out betrag);
        // An empty or unparsable amount takes the whole remainder, so the last special payment can
        // absorb whatever is still open.
        if (betrag <= 0)
        { // Rest automatisch
            double rest = Math.Round(_tx.Betrag - _zuordnungen.Sum(z => z.Betrag), 2);
            betrag = rest;
        }

        // Reached when the remainder is also zero or negative, meaning the transfer is already
        // fully or over-assigned.
        if (betrag <= 0)
        {
            MessageBox.Show("Bitte Betrag eingeben.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Without a grid selection, the payment is stored with no member ID under the name
        // "Allgemein".
        string mgName = _ausgewaehlt != null ? $"{_ausgewaehlt.Nachname}, {_ausgewaehlt.Vorname}" : "Allgemein";
        _zuordnungen.Add(new ZuordnungsEintrag
        {
            Typ = "Sonder",
            MitgliedId = _ausgewaehlt?.Id,
            Anzeigename = $"{kategorieName}: {mgName}",
            MitgliedName = mgName,
            Kategorie = kategorieName,
            Monat = MonatAusDatum(_tx.Datum),
            Betrag = betrag
        });

        TxtSonderBetrag.Clear();
        ListeAktualisieren();
        RestAktualisieren();
        BtnZuordnen.IsEnabled = true;
    }

    private void BtnEntfernen_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the entry that ListeAktualisieren built this button for, so the right
        // entry is removed even after other entries have been removed.
        if (sender is Button btn && btn.Tag is ZuordnungsEintrag eintrag)
        {
            _zuordnungen.Remove(eintrag);
            ListeAktualisieren();
            RestAktualisieren();
            BtnZuordnen.IsEnabled = _zuordnungen.Count > 0;
        }
    }

    // ==========================================
    // LISTE
    // ==========================================
    private void ListeAktualisieren()
    {
        // Rebuilds every row from _zuordnungen on each change instead of updating rows one by one,
        // so the list always matches the data.
        ZuordnungsStack.Children.Clear();
        foreach (var eintrag in _zuordnungen)
        {
            // Green dot for fee entries, orange for every other type.
            var farbe = eintrag.Typ == "Beitrag"
                ? new SolidColorBrush(Color.FromRgb(46, 125, 50))
                : new SolidColorBrush(Color.FromRgb(230, 81, 0));

            var badge = new System.Windows.Controls.Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = farbe,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };

            var infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoStack.Children.Add(new TextBlock
            {
                Text = eintrag.Anzeigename,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(33, 33, 33))
            });
            infoStack.Children.Add(new TextBlock
            {
                Text = eintrag.Kategorie,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(158, 158, 158))
            });

            var betrag = new TextBlock
            {
                Text = eintrag.BetragAnzeige,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0)
            };

            var btnX = new Button
            {
                Content = "✕",
                Width = 24,
                Height = 24,
                Tag = eintrag,
                Background = new SolidColorBrush(Color.FromRgb(255, 235, 238)),
                Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(239, 154, 154)),
                BorderThickness = new Thickness(1),
                FontSize = 10,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Each redraw makes new buttons, so the handler is attached once for each new button.
            btnX.Click += BtnEntfernen_Click;

            // Fixed columns for dot, amount and remove button; the name and category take the
            // remaining width.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            Grid.SetColumn(badge, 0); row.Children.Add(badge);
            Grid.SetColumn(infoStack, 1); row.Children.Add(infoStack);
            Grid.SetColumn(betrag, 2); row.Children.Add(betrag);
            Grid.SetColumn(btnX, 3); row.Children.Add(btnX);

            ZuordnungsStack.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 8, 10, 8),
                Child = row
            });
        }
    }


    // ==========================================
    // REST & HINWEIS
    // ==========================================
    private void RestAktualisieren()
    {
        double zugeordnet = _zuordnungen.Sum(z => z.Betrag);
        // Rounded to cents, so sums such as 0.1 + 0.2 do not show a stray fraction.
        double rest = Math.Round(_tx.Betrag - zugeordnet, 2);
        TxtRest.Text = $"{rest:F2} EUR".Replace(".", ",");
        // Green only within one cent of zero; both open amounts and overpayment (negative rest)
        // show orange.
        TxtRest.Foreground = Math.Abs(rest) < 0.01
            ? new SolidColorBrush(Color.FromRgb(46, 125, 50))
            : new SolidColorBrush(Color.FromRgb(239, 108, 0));
    }

    private void HinweisZeigen(string text)
    {
        TxtHinweis.Text = text;
        PnlHinweis.Visibility = Visibility.Visible;
    }

    // ==========================================
    // SPEICHERN
    // ==========================================
    private void BtnZuordnen_Click(object sender, RoutedEventArgs e)
    {
        if (_zuordnungen.Count == 0) return;

        double rest = Math.Round(_tx.Betrag - _zuordnungen.Sum(z => z.Betrag), 2);
        // A difference of more than one cent in either direction asks for confirmation before
        // saving; choosing No keeps the window open with the split unchanged.
        if (Math.Abs(rest) > 0.01)
        {
            var r = MessageBox.Show(
                $"Noch {rest:F2} EUR nicht verteilt.\nTrotzdem speichern?".Replace(".", ","),
                "Offen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) return;
        }

        string monat = MonatAusDatum(_tx.Datum);

        using (var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
        {
            conn.Open();

            // Primäre Zuordnung in Transaktion speichern
            var primaer = _zuordnungen.FirstOrDefault(z => z.Typ == "Beitrag") ?? _zuordnungen[0];
            // With several entries, the stored name joins up to three parts with "+": the text
            // before the comma for fee entries and the category for special payments, so an entry
            // "X, Y" and a category "Z" give "X+Z".
            string mitgliedName = _zuordnungen.Count == 1 ? primaer.MitgliedName :
                string.Join("+", _zuordnungen.Take(3).Select(z => z.Typ == "Beitrag" ? z.MitgliedName.Split(',')[0] : z.Kategorie));

            var cmdTx = conn.CreateCommand();
            cmdTx.CommandText = "UPDATE KontoTransaktionen SET MitgliedId=$mid, MitgliedName=$mn, Monat=$mo WHERE Id=$id";
            // A special payment with no member writes 0 as the member ID.
            cmdTx.Parameters.AddWithValue("$mid", primaer.MitgliedId ?? 0);
            cmdTx.Parameters.AddWithValue("$mn", mitgliedName);
            cmdTx.Parameters.AddWithValue("$mo", monat);
            cmdTx.Parameters.AddWithValue("$id", _tx.Id);
            cmdTx.ExecuteNonQuery();

            // Beiträge speichern
            foreach (var z in _zuordnungen.Where(z => z.Typ == "Beitrag" && z.MitgliedId.HasValue && !string.IsNullOrEmpty(z.Monat)))
            {
                var cmdB = conn.CreateCommand();
                // The upsert needs a unique key on (MitgliedId, Monat). For an existing row, only
                // the paid flag, payment method and date are set; the stored amount and name are
                // kept.
                cmdB.CommandText = @"INSERT INTO Beitragszahlungen 
                    (MitgliedId, MitgliedName, Monat, Betrag, Bezahlt, Zahlungsart, BezahltAm)
                    VALUES ($mid, $mn, $mo, $b, 1, 'Überweisung', $ba)
                    ON CONFLICT(MitgliedId, Monat) DO UPDATE SET 
                    Bezahlt=1, Zahlungsart='Überweisung', BezahltAm=$ba";
                cmdB.Parameters.AddWithValue("$mid", z.MitgliedId!.Value);
                cmdB.Parameters.AddWithValue("$mn", z.MitgliedName);
                cmdB.Parameters.AddWithValue("$mo", z.Monat);
                cmdB.Parameters.AddWithValue("$b", z.Betrag);
                // The payment date is today, formatted as day.month.year text, not the transfer
                // date.
                cmdB.Parameters.AddWithValue("$ba", DateTime.Now.ToString("dd.MM.yyyy"));
                cmdB.ExecuteNonQuery();
            }

            // Sonderzahlungen speichern
            foreach (var z in _zuordnungen.Where(z => z.Typ == "Sonder"))
            {
                // Special payments carry the transaction ID and the transfer's own date.
                DatenbankService.SonderzahlungSpeichern(new Sonderzahlung
                {
                    TransaktionId = _tx.Id,
                    MitgliedId = z.MitgliedId,
                    MitgliedName = z.MitgliedName,
                    Kategorie = z.Kategorie,
                    Betrag = z.Betrag,
                    Datum = _tx.Datum
                });
            }

            // Kombination/Mapping merken
            if (ChkMapping.IsChecked == true && !string.IsNullOrEmpty(_tx.Absender?.Trim()))
            {
                DatenbankService.KombinationSpeichern(_tx.Absender.Trim(),
                    _zuordnungen.Select(z => new KombinationsEintrag
                    {
                        Typ = z.Typ,
                        MitgliedId = z.MitgliedId,
                        MitgliedName = z.MitgliedName,
                        Kategorie = z.Kategorie,
                        Betrag = z.Betrag
                    }).ToList());

                // The sender is also mapped to a single member, but only when the main entry has a
                // member ID.
                if (primaer.MitgliedId.HasValue)
                    KontoauszugView.MappingSpeichern(_tx.Absender.Trim(), primaer.MitgliedId.Value, primaer.MitgliedName);
            }

            // Setting DialogResult closes a window opened with ShowDialog and reports true to the
            // caller; cancelling leaves it unset.
            DialogResult = true;
        }
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One helper gives every entry and the transaction row the same month for the transfer date.
    /// </summary>
    private static string MonatAusDatum(string datum)
        => SifuOrga.DatenbankService.MonatFuerZahlungsdatum(datum);
}
