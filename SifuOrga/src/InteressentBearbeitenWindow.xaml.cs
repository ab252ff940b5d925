/*
 * Edits or creates one prospective student and up to three trial sessions, then writes both to
 * DatenbankService when saved. The constructor loads the active course list first, because both
 * the preferred-course box and every trial-session card build their course choices from it. Trial
 * sessions live in an in-memory list. Each card is rebuilt from that list and writes every edit
 * back into it by index, so the list and the cards must stay in the same order. Saving stores the
 * person first and then every session with the returned person id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    public partial class InteressentBearbeitenWindow : Window
    {
        /// <summary>
        /// Null while creating a new entry; when editing, it supplies the Id and the UTM values
        /// that are copied unchanged on save.
        /// </summary>
        private Interessent? _interessent;
        /// <summary>
        /// Working copy of the trial sessions that the cards edit in place; new sessions have Id 0
        /// until ProbetrainingSpeichern stores them.
        /// </summary>
        private List<InteressentProbetraining> _probetrainings = new();
        /// <summary>
        /// Active courses with one entry per name, shared by the preferred-course box and all card
        /// course boxes.
        /// </summary>
        private List<Kurs> _kurse = new();

        public InteressentBearbeitenWindow(Interessent? i)
        {
            InitializeComponent();
            _interessent = i;
            // Must run before the preferred course is selected below and before the cards are
            // drawn, since both read CmbWunschKurs items or _kurse.
            KurseLaden();

            if (i != null)
            {
                TxtTitel.Text       = i.Vorname + " " + i.Nachname + " bearbeiten";
                TxtVorname.Text     = i.Vorname;
                TxtNachname.Text    = i.Nachname;
                TxtTelefon.Text     = i.Telefon;
                TxtEmail.Text       = i.Email;
                TxtNotizen.Text     = i.Notizen;
                TxtHerkunftDetail.Text = i.HerkunftDetail;

                // Stored dates are parsed with the current culture; a value that does not parse
                // leaves the picker empty, and saving then writes an empty string.
                if (DateTime.TryParse(i.Geburt, out var geb))
                    DpGeburt.SelectedDate = geb;
                if (DateTime.TryParse(i.NachfassenAm, out var nach))
                    DpNachfassen.SelectedDate = nach;

                // A stored value with no matching item falls back to the first item, so saving
                // would replace it with that item's text.
                SetComboBox(CmbTyp, i.Typ);
                SetComboBox(CmbHerkunft, i.Herkunft);
                SetComboBox(CmbStatus, i.Status);

                // UTM-Infos anzeigen
                if (!string.IsNullOrEmpty(i.UtmQuelle) || !string.IsNullOrEmpty(i.UtmKampagne))
                {
                    // The block shows only when source or campaign is set; a medium on its own
                    // never triggers it. With source "newsletter" and campaign "x", the text
                    // becomes "🔗 Automatisch erkannt: newsletter · Artikel/Kampagne: x".
                    var utmInfo = new List<string>();
                    if (!string.IsNullOrEmpty(i.UtmQuelle))   utmInfo.Add(i.UtmQuelle);
                    if (!string.IsNullOrEmpty(i.UtmMedium))   utmInfo.Add(i.UtmMedium);
                    if (!string.IsNullOrEmpty(i.UtmKampagne)) utmInfo.Add("Artikel/Kampagne: " + i.UtmKampagne);
                    TxtUtmInfo.Text = "🔗 Automatisch erkannt: " + string.Join(" · ", utmInfo);
                    TxtUtmInfo.Visibility = Visibility.Visible;
                }

                // Wunschkurs
                if (i.WunschKursId > 0)
                {
                    // Matches by the course id held in each item's Tag. If the id is missing from
                    // the filtered list, the "kein Kurs" item stays selected, and saving then
                    // clears the preferred course.
                    foreach (ComboBoxItem item in CmbWunschKurs.Items)
                    {
                        if (item.Tag is int kid && kid == i.WunschKursId)
                        {
                            CmbWunschKurs.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Probetrainings laden
                _probetrainings = DatenbankService.ProbetrainingLaden(i.Id);
            }
            else
            {
                CmbTyp.SelectedIndex    = 0;
                CmbStatus.SelectedIndex = 0;
            }

            // Runs for new and existing entries alike, so a new entry shows the empty-list hint at
            // once.
            ProbetrainingsDarstellen();
        }

        private void KurseLaden()
        {
            // Only the first course of each name is kept. For example, two active courses both
            // named "Kids" on different days give a single item, and the second one cannot be
            // chosen here or in the cards.
            _kurse = DatenbankService.KurseLaden()
                .Where(k => k.Aktiv)
                .GroupBy(k => k.Name)
                .Select(g => g.First()) // Dubletten entfernen
                .ToList();
            CmbWunschKurs.Items.Clear();
            // Tag 0 marks "no course"; the save and card handlers treat only ids above 0 as a real
            // course.
            CmbWunschKurs.Items.Add(new ComboBoxItem { Content = "— kein Kurs gewählt —", Tag = 0 });
            foreach (var k in _kurse)
                CmbWunschKurs.Items.Add(new ComboBoxItem
                {
                    Content = k.Name + " · " + k.Tag + " " + k.Zeit,
                    Tag     = k.Id
                });
            CmbWunschKurs.SelectedIndex = 0;
        }

        private void ProbetrainingsDarstellen()
        {
            // Every card is discarded and rebuilt, so each card's closures capture the index that
            // matches the current list position.
            PnlProbetrainings.Children.Clear();
            for (int i = 0; i < _probetrainings.Count; i++)
                PnlProbetrainings.Children.Add(ProbetrainingCard(_probetrainings[i], i));

            if (_probetrainings.Count == 0)
            {
                var txt = new TextBlock
                {
                    Text       = "Noch kein Probetraining geplant.\nKlicke auf '+ Probetraining hinzufügen'.",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontSize   = 13,
                    Margin     = new Thickness(0, 20, 0, 0),
                    TextAlignment = TextAlignment.Center
                };
                PnlProbetrainings.Children.Add(txt);
            }
        }

        /// <summary>
        /// Builds one card whose controls start from p. Their handlers then write changes to
        /// _probetrainings[idx], not to p, so idx must still point at this session; every removal
        /// is followed by a full redraw for that reason.
        /// </summary>
        private Border ProbetrainingCard(InteressentProbetraining p, int idx)
        {
            var border = new Border
            {
                Background      = System.Windows.Media.Brushes.White,
                BorderBrush     = new System.Windows.Media.SolidColorBrush(
                                   System.Windows.Media.Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(16, 12, 16, 12),
                Margin          = new Thickness(0, 0, 0, 12)
            };

            var raster = new Grid();
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Zeile 0: Nummer + Löschen
            var row0 = new Grid();
            row0.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row0.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row0.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nr = new TextBlock
            {
                Text       = $"🥋 {p.Nummer}. Probetraining",
                FontSize   = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                              System.Windows.Media.Color.FromRgb(25, 118, 210))
            };
            Grid.SetColumn(nr, 0);

            // Only stored sessions have a reminder record; unsaved ones show no reminder text.
            // This runs one lookup per stored card on every redraw.
            var erinnerungAm = p.Id > 0 ? DatenbankService.ErinnerungGesendetAm(p.Id) : null;
            var txtErinnerung = new TextBlock
            {
                FontSize          = 11,
                Margin            = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text              = p.Id <= 0 ? "" : (erinnerungAm != null ? "✓ Erinnerung gesendet am " + erinnerungAm : "Erinnerung noch nicht gesendet"),
                Foreground        = erinnerungAm != null
                                            ? new System.Windows.Media.SolidColorBrush(
                                                System.Windows.Media.Color.FromRgb(46, 125, 50))
                                            : System.Windows.Media.Brushes.Gray
            };
            Grid.SetColumn(txtErinnerung, 1);

            var btnDel = new Button
            {
                Content         = "✕",
                Width           = 28,
                Height          = 28,
                Background      = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground      = System.Windows.Media.Brushes.Gray,
                Cursor          = System.Windows.Input.Cursors.Hand,
                Tag             = idx
            };
            btnDel.Click += (s, e) =>
            {
                // The confirmation uses the number shown on the card, which the renumbering below
                // keeps in step with the list order.
                if (MessageBox.Show($"{p.Nummer}. Probetraining löschen?", "Löschen",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // A stored session is deleted in the database immediately, so it stays deleted
                    // even if the dialog is later cancelled.
                    if (p.Id > 0) DatenbankService.ProbetrainingLoeschen(p.Id);
                    _probetrainings.RemoveAt(idx);
                    // Numbers are rebuilt as 1..n. For example, deleting number 1 of three turns
                    // the former 2 and 3 into 1 and 2.
                    for (int i = 0; i < _probetrainings.Count; i++)
                        _probetrainings[i].Nummer = i + 1;
                    ProbetrainingsDarstellen();
                }
            };
            Grid.SetColumn(btnDel, 2);

            row0.Children.Add(nr);
            row0.Children.Add(txtErinnerung);
            row0.Children.Add(btnDel);
            Grid.SetRow(row0, 0);

            // Zeile 1: Datum + Uhrzeit + Kurs
            var row1 = new Grid();
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1.Margin = new Thickness(0, 10, 0, 8);

            var dpDatum = new DatePicker { Height = 34, FontSize = 13, Tag = $"datum_{idx}" };
            if (DateTime.TryParse(p.Datum, out var d)) dpDatum.SelectedDate = d;
            dpDatum.SelectedDateChanged += (s, e) =>
            {
                // Clearing the picker leaves the previous Datum in place; only a chosen date is
                // written, as yyyy-MM-dd.
                if (dpDatum.SelectedDate.HasValue)
                    _probetrainings[idx].Datum = dpDatum.SelectedDate.Value.ToString("yyyy-MM-dd");
            };
            Grid.SetColumn(dpDatum, 0);

            var txtZeit = new TextBox
            {
                Height       = 34,
                FontSize     = 13,
                Text         = p.Zeit,
                Padding      = new Thickness(8, 5, 8, 5),
                BorderBrush  = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(189, 189, 189)),
                BorderThickness = new Thickness(1)
            };
            // The time is kept as free text with no format check.
            txtZeit.TextChanged += (s, e) => _probetrainings[idx].Zeit = txtZeit.Text;
            Grid.SetColumn(txtZeit, 2);

            var cmbKurs = new ComboBox { Height = 34, FontSize = 12 };
            cmbKurs.Items.Add(new ComboBoxItem { Content = "— kein Kurs —", Tag = 0 });
            foreach (var k in _kurse)
                cmbKurs.Items.Add(new ComboBoxItem { Content = k.Name + " · " + k.Tag + " " + k.Zeit, Tag = k.Id });
            // The selection is set before the handler is attached, so loading writes nothing back.
            // An unknown KursId shows "kein Kurs" but stays unchanged in the session until the
            // user picks something.
            cmbKurs.SelectedIndex = 0;
            foreach (ComboBoxItem item in cmbKurs.Items)
                if (item.Tag is int kid && kid == p.KursId) { cmbKurs.SelectedItem = item; break; }
            cmbKurs.SelectionChanged += (s, e) =>
            {
                if (cmbKurs.SelectedItem is ComboBoxItem cbi && cbi.Tag is int cid)
                {
                    _probetrainings[idx].KursId   = cid;
                    // KursName receives the full display text, name plus day and time; choosing
                    // "kein Kurs" sets the id to 0 and the name to empty.
                    _probetrainings[idx].KursName = cid > 0 ? cbi.Content?.ToString() ?? "" : "";
                }
            };
            Grid.SetColumn(cmbKurs, 4);

            row1.Children.Add(dpDatum);
            row1.Children.Add(txtZeit);
            row1.Children.Add(cmbKurs);
            Grid.SetRow(row1, 1);

            var labelDatum = new TextBlock { Text = "Datum", Foreground = System.Windows.Media.Brushes.Gray, FontSize = 11, Margin = new Thickness(0,0,0,4) };
            var labelUhr   = new TextBlock { Text = "Uhrzeit", Foreground = System.Windows.Media.Brushes.Gray, FontSize = 11, Margin = new Thickness(0,0,0,4) };
            var labelKurs  = new TextBlock { Text = "Kurs", Foreground = System.Windows.Media.Brushes.Gray, FontSize = 11, Margin = new Thickness(0,0,0,4) };

            Grid.SetColumn(labelDatum, 0);
            Grid.SetColumn(labelUhr, 2);
            Grid.SetColumn(labelKurs, 4);

            var labelRow = new Grid();
            labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labelRow.Children.Add(labelDatum);
            labelRow.Children.Add(labelUhr);
            labelRow.Children.Add(labelKurs);
            Grid.SetRow(labelRow, 2);

            // Zeile 3: Status + Notiz
            var row3 = new Grid();
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row3.Margin = new Thickness(0, 8, 0, 0);

            var cmbStatus = new ComboBox { Height = 34, FontSize = 12 };
            foreach (var s in new[] { "geplant", "erschienen", "abgesagt" })
                cmbStatus.Items.Add(new ComboBoxItem { Content = s });
            // This is also done before the handler is attached. A status outside the three choices
            // shows "geplant" but is stored unchanged unless the user changes the selection.
            SetComboBox(cmbStatus, p.Status);
            cmbStatus.SelectionChanged += (s, e) => _probetrainings[idx].Status =
                (cmbStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "geplant";
            Grid.SetColumn(cmbStatus, 0);

            var txtNotiz = new TextBox
            {
                Text            = p.Notiz,
                FontSize        = 12,
                Padding         = new Thickness(8, 5, 8, 5),
                BorderBrush     = new System.Windows.Media.SolidColorBrush(
                                   System.Windows.Media.Color.FromRgb(189, 189, 189)),
                BorderThickness = new Thickness(1),
                TextWrapping    = TextWrapping.Wrap,
                AcceptsReturn   = true,
                Height          = 60,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            txtNotiz.TextChanged += (s, e) => _probetrainings[idx].Notiz = txtNotiz.Text;
            Grid.SetColumn(txtNotiz, 2);

            row3.Children.Add(cmbStatus);
            row3.Children.Add(txtNotiz);
            Grid.SetRow(row3, 3);

            // Children are placed by their Grid.Row values, not by the order they are added here.
            raster.Children.Add(row0);
            raster.Children.Add(labelRow);
            raster.Children.Add(row1);
            raster.Children.Add(row3);
            border.Child = raster;
            return border;
        }

        private void BtnProbeHinzufuegen_Click(object sender, RoutedEventArgs e)
        {
            // The limit applies to the in-memory list, which also holds unsaved sessions.
            if (_probetrainings.Count >= 3)
            {
                MessageBox.Show("Maximal 3 Probetrainings pro Interessent.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The new session has Id 0, so it has no reminder text and is only inserted when the
            // dialog is saved. Its number follows the current count; for example, with two
            // sessions already present it becomes 3.
            _probetrainings.Add(new InteressentProbetraining
            {
                Nummer = _probetrainings.Count + 1,
                Status = "geplant",
                Datum  = DateTime.Today.ToString("yyyy-MM-dd")
            });
            ProbetrainingsDarstellen();
        }

        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            // Only first and last name are required; whitespace-only input counts as empty.
            if (string.IsNullOrWhiteSpace(TxtVorname.Text) ||
                string.IsNullOrWhiteSpace(TxtNachname.Text))
            {
                MessageBox.Show("Bitte Vor- und Nachname eingeben.", "Pflichtfeld",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // WunschkursId und Name bestimmen
            int wunschKursId = 0;
            string wunschKursName = "";
            // An id above 0 means a real course was chosen. The stored name is the display text
            // built in KurseLaden, not just the course name.
            if (CmbWunschKurs.SelectedItem is ComboBoxItem wkItem &&
                wkItem.Tag is int kid && kid > 0)
            {
                wunschKursId   = kid;
                wunschKursName = wkItem.Content?.ToString() ?? "";
            }

            // Id 0 stands for a new record. The UTM fields cannot be edited here, so they are
            // copied from the loaded entry, or left empty for a new one.
            var i = new Interessent
            {
                Id              = _interessent?.Id ?? 0,
                Vorname         = TxtVorname.Text.Trim(),
                Nachname        = TxtNachname.Text.Trim(),
                Email           = TxtEmail.Text.Trim(),
                Telefon         = TxtTelefon.Text.Trim(),
                Geburt          = DpGeburt.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                Typ             = GetComboBox(CmbTyp),
                Herkunft        = GetComboBox(CmbHerkunft),
                HerkunftDetail  = TxtHerkunftDetail.Text.Trim(),
                // UTM beibehalten beim Bearbeiten
                UtmQuelle       = _interessent?.UtmQuelle   ?? "",
                UtmMedium       = _interessent?.UtmMedium   ?? "",
                UtmKampagne     = _interessent?.UtmKampagne ?? "",
                WunschKursId    = wunschKursId,
                WunschKursName  = wunschKursName,
                Status          = GetComboBox(CmbStatus),
                Notizen         = TxtNotizen.Text.Trim(),
                NachfassenAm    = DpNachfassen.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
            };

            // The person is saved first because its returned id is needed to link the sessions
            // below.
            int iid = DatenbankService.InteressentSpeichern(i);

            // Probetrainings mit korrekter Interessent-ID speichern
            foreach (var p in _probetrainings)
            {
                // Setting the id on every session makes new sessions point to a newly created
                // person as well. Each session is saved even if nothing in it changed.
                p.InteressentId = iid;
                DatenbankService.ProbetrainingSpeichern(p);
            }

            // Setting DialogResult closes the dialog and reports success to the code that opened
            // it with ShowDialog.
            DialogResult = true;
        }

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        /// <summary>
        /// Compares each item's Content text with wert, case-sensitively. If nothing matches and
        /// the box has items, the first item is selected, so an empty or unknown wert still ends
        /// with a selection.
        /// </summary>
        private void SetComboBox(ComboBox cmb, string wert)
        {
            for (int i = 0; i < cmb.Items.Count; i++)
                if (cmb.Items[i] is ComboBoxItem item && item.Content?.ToString() == wert)
                {
                    cmb.SelectedIndex = i;
                    return;
                }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the displayed text of the chosen item, or an empty string when nothing is
        /// selected.
        /// </summary>
        private string GetComboBox(ComboBox cmb)
            => (cmb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
    }
}
