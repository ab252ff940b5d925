/*
 * Drives a six-tab trainer board in which each handler opens its own SQLite connection on
 * DatenbankService.DbPfad, reads or writes, and then rebuilds the bound lists or the generated
 * controls. The constructor first creates all tables and seeds the exercise blocks, and the Loaded
 * handler then fills every tab once. Tabs 4 to 6 reload each time they are activated. Shared state
 * lives only in the view's fields: the shown day, two independent ISO week/year pairs, the
 * selected block, and the exercise lists of Kursvorgabe and Meine Stunde. Assignments saved in
 * Kursvorgabe are what Meine Stunde reads for the current week, and archiving a lesson writes the
 * VtEinheiten rows that Wochen-Vorgabe lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace SifuOrga
{
    public partial class TrainerboardView : UserControl
    {
        /// <summary>
        /// Day shown in the Einsatzplan tab. Only the previous, next and today buttons change it,
        /// and each change is followed by EinsatzLaden.
        /// </summary>
        private DateTime _aktuellerTag = DateTime.Today;
        /// <summary>
        /// ISO week and ISO year of the Wochen-Vorgabe tab. ISOWeek.GetYear is used instead of
        /// DateTime.Year because the first days of January can belong to the last ISO week of the
        /// previous year, and ISOWeek.ToDateTime expects exactly this pair.
        /// </summary>
        private int _aktuelleKW = System.Globalization.ISOWeek.GetWeekOfYear(DateTime.Today);
        private int _aktuellesJahr = System.Globalization.ISOWeek.GetYear(DateTime.Today);
        /// <summary>
        /// Separate week/year pair for the Kursvorgabe tab, so browsing weeks there never moves the
        /// Wochen-Vorgabe week and the reverse.
        /// </summary>
        private int _vorgabeKW = System.Globalization.ISOWeek.GetWeekOfYear(DateTime.Today);
        private int _vorgabeJahr = System.Globalization.ISOWeek.GetYear(DateTime.Today);
        /// <summary>
        /// Block selected in the exercise library. 0 means no block is selected yet, which
        /// BtnNeueUebung_Click and the search handler check before acting.
        /// </summary>
        private int _aktuellerBlockId = 0;
        /// <summary>
        /// Active exercises of the selected block as last read from the database.
        /// </summary>
        private List<VtUebung> _alleUebungen = new();
        /// <summary>
        /// Every exercise shown in the Kursvorgabe tab together with its current check state.
        /// BtnVorgabeSpeichern_Click stores the checked ones, and AktualisiereVorgabeAnzahl counts
        /// them.
        /// </summary>
        private List<VorgabeUebung> _vorgabeUebungen = new();
        /// <summary>
        /// Exercises assigned to the chosen course for the current week on the Meine Stunde tab.
        /// All of them start checked, and the list's checkboxes bind to Gewaehlt.
        /// </summary>
        private List<VorgabeUebung> _vorgabeCheckUebungen = new();
        /// <summary>
        /// Extra exercises added in Meine Stunde on top of the weekly assignment.
        /// BtnErgaenzungWaehlen_Click keeps them free of duplicate exercise IDs.
        /// </summary>
        private List<VorgabeUebung> _ergaenzungen = new();
        private int _aktiverTab = 0;
        /// <summary>
        /// Buttons and panels share indexes with the Tag values 0 to 5 set in the XAML. Both arrays
        /// are filled in Initialisieren, so TabAktivieren can only run after Loaded.
        /// </summary>
        private Button[] _tabButtons;
        private UIElement[] _tabPanels;

        public TrainerboardView()
        {
            InitializeComponent();
            // Tables are created before anything is loaded, so every loader in Initialisieren
            // finds them. The method is static and uses IF NOT EXISTS, so building the view again
            // only repeats those checks.
            TabellenAnlegen();
            // All loading waits until Loaded, and App.AktuelleRolle is read only at that point.
            Loaded += (_, _) => Initialisieren();
        }

        /// <summary>
        /// Fills the tab arrays and then loads every tab once in a fixed order. TabAktivieren(0)
        /// comes first so that the Einsatzplan panel is the one visible while the other tabs load
        /// in the background.
        /// </summary>
        private void Initialisieren()
        {
            _tabButtons = new[] { BtnTab1, BtnTab2, BtnTab3, BtnTab4, BtnTab5, BtnTab6 };
            _tabPanels = new UIElement[] { PnlTab1, PnlTab2, PnlTab3, PnlTab4, PnlTab5, PnlTab6 };

            // Only the Lehrplan and Kursvorgabe buttons are hidden for non-admins. Their panels
            // are still built and loaded below, and they just cannot be reached through a button.
            var istAdmin = App.AktuelleRolle == "Admin";
            BtnTab4.Visibility = istAdmin ? Visibility.Visible : Visibility.Collapsed;
            BtnTab5.Visibility = istAdmin ? Visibility.Visible : Visibility.Collapsed;

            TabAktivieren(0);
            EinsatzLaden();
            WocheLaden();
            BloeckeLaden();
            LehrplanGradButtonsErstellen();
            VorgabeKurseLaden();
            MeineStundeKurseLaden();
        }

        private void BtnTab_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the tab index as text from the XAML; for example, Tag="3" selects the
            // Lehrplan panel. A missing or non-numeric Tag does nothing.
            if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int idx))
                TabAktivieren(idx);
        }

        /// <summary>
        /// Styles the chosen button as active, shows its panel and collapses all the others. It
        /// then reloads the tabs whose content depends on data changed elsewhere: Lehrplan,
        /// Kursvorgabe and Meine Stunde. Tabs 0 to 2 keep whatever they last loaded.
        /// </summary>
        private void TabAktivieren(int idx)
        {
            _aktiverTab = idx;
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                if (_tabButtons[i] == null) continue;
                bool aktiv = i == idx;
                // The active tab gets a 3-pixel bottom border in the same color as its text.
                // Inactive tabs have no border and use the second, grey-toned foreground.
                _tabButtons[i].BorderThickness = aktiv ? new Thickness(0,0,0,3) : new Thickness(0);
                _tabButtons[i].BorderBrush = aktiv ? new SolidColorBrush(Color.FromRgb(0x19,0x76,0xD2)) : Brushes.Transparent;
                _tabButtons[i].Foreground = aktiv ? new SolidColorBrush(Color.FromRgb(0x19,0x76,0xD2)) : new SolidColorBrush(Color.FromRgb(0x75,0x75,0x75));
                _tabButtons[i].FontWeight = aktiv ? FontWeights.SemiBold : FontWeights.Normal;
                if (_tabPanels[i] != null)
                    _tabPanels[i].Visibility = aktiv ? Visibility.Visible : Visibility.Collapsed;
            }
            switch (idx)
            {
                case 3: LehrplanLaden(_aktiverLehrplanGrad); break;
                case 4: VorgabeUebungenLaden(); break;
                // Reloading Meine Stunde here also clears any Ergänzungen that were not yet
                // archived, because MeineStundeLaden resets that list.
                case 5: MeineStundeLaden(); break;
            }
        }

        // ══════════════════════════════════════════════════════
        // TAB 1 — EINSATZPLAN
        // ══════════════════════════════════════════════════════
        private void EinsatzLaden()
        {
            // Builds one row for each active course held on the shown weekday. Each row shows the
            // trainer entered for that course and date, or a placeholder when there is none.
            if (TxtEinsatzDatum == null) return;
            // Dates are stored as yyyy-MM-dd text, so the TrainerKurse lookup below is an exact
            // string comparison.
            string datumStr = _aktuellerTag.ToString("yyyy-MM-dd");
            TxtEinsatzDatum.Text = _aktuellerTag.ToString("dddd, dd.MM.yyyy",
                new CultureInfo("de-DE"));

            // The lower-case German weekday name is matched as a substring of the course's Tag. A
            // Tag such as "Montag, Mittwoch" therefore shows the course on both days, and a course
            // with an empty Tag never appears.
            string wochentag = _aktuellerTag.ToString("dddd", new CultureInfo("de-DE")).ToLower();
            var kurse = DatenbankService.KurseLaden()
                .Where(k => k.Aktiv && !string.IsNullOrEmpty(k.Tag) &&
                    k.Tag.ToLower().Contains(wochentag)).ToList();

            // Maps KursId to the trainer entered for the shown date. If several rows exist for one
            // course and date, the one read last overwrites the others.
            var eingetragen = new Dictionary<int, (int trainerId, string name)>();
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            // With the LEFT JOIN, an entry whose trainer row is missing still comes back. Its
            // concatenated name is then NULL, which is also the case when either name part is
            // NULL, and it is shown as empty text.
            cmd.CommandText = @"SELECT tk.KursId, tk.TrainerId, t.Vorname||' '||t.Nachname
                FROM TrainerKurse tk LEFT JOIN Trainer t ON t.Id=tk.TrainerId
                WHERE tk.Datum=$d";
            cmd.Parameters.AddWithValue("$d", datumStr);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                eingetragen[r.GetInt32(0)] = (r.GetInt32(1), r.IsDBNull(2) ? "" : r.GetString(2));

            // Rows are sorted by the Zeit text, so times compare as strings: "09:00" comes before
            // "18:00", but "9:00" would sort after "18:00".
            var zeilen = kurse.OrderBy(k => k.Zeit).Select(k =>
            {
                var ze = new TrainerEinsatz
                {
                    KursId = k.Id, KursName = k.Name, Zeit = k.Zeit, Datum = datumStr
                };
                // Courses without an entry get the placeholder name. BtnEinsatzLoeschen_Click
                // relies on that same text to skip them, so both strings must stay identical.
                if (eingetragen.ContainsKey(k.Id))
                {
                    ze.TrainerId = eingetragen[k.Id].trainerId;
                    ze.TrainerName = eingetragen[k.Id].name;
                }
                else ze.TrainerName = "— kein Trainer —";
                return ze;
            }).ToList();

            EinsatzListe.ItemsSource = zeilen;
        }

        private void BtnTagZurueck_Click(object sender, RoutedEventArgs e)
        { _aktuellerTag = _aktuellerTag.AddDays(-1); EinsatzLaden(); }

        private void BtnTagVor_Click(object sender, RoutedEventArgs e)
        { _aktuellerTag = _aktuellerTag.AddDays(1); EinsatzLaden(); }

        private void BtnHeute_Click(object sender, RoutedEventArgs e)
        { _aktuellerTag = DateTime.Today; EinsatzLaden(); }

        private void BtnEintragen_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the shown day, and the list reloads only when the dialog closes
            // with a true result.
            var win = new TrainerEinsatzWindow(_aktuellerTag);
            if (win.ShowDialog() == true) EinsatzLaden();
        }

        private void BtnEinsatzLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not TrainerEinsatz t) return;
            // A row showing the placeholder has no TrainerKurse row behind it, so there is nothing
            // to delete.
            if (t.TrainerName == "— kein Trainer —") return;
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            // Deletes every entry for that course and date, not only the one shown. This fits the
            // dictionary in EinsatzLaden, which keeps only one trainer per course.
            cmd.CommandText = "DELETE FROM TrainerKurse WHERE KursId=$kid AND Datum=$d";
            cmd.Parameters.AddWithValue("$kid", t.KursId);
            cmd.Parameters.AddWithValue("$d", t.Datum);
            cmd.ExecuteNonQuery();
            EinsatzLaden();
        }

        // ══════════════════════════════════════════════════════
        // TAB 2 — WOCHEN-VORGABE
        // ══════════════════════════════════════════════════════
        private void WocheLaden()
        {
            // Shows the week label, the week's note, and every archived lesson whose date falls
            // inside the ISO week.
            if (TxtKW == null) return;
            TxtKW.Text = $"KW {_aktuelleKW} / {_aktuellesJahr}";

            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            // Only the first matching note row is read. BtnNotizSpeichern_Click writes these rows.
            cmd.CommandText = "SELECT Notizen FROM VtWochenvorgabe WHERE Kw=$kw AND Jahr=$j LIMIT 1";
            cmd.Parameters.AddWithValue("$kw", _aktuelleKW);
            cmd.Parameters.AddWithValue("$j", _aktuellesJahr);
            TxtWocheNotiz.Text = cmd.ExecuteScalar()?.ToString() ?? "";

            // Einheiten der aktuellen Woche aus VtEinheiten
            var montag = System.Globalization.ISOWeek.ToDateTime(_aktuellesJahr, _aktuelleKW, DayOfWeek.Monday);
            // The week runs Monday to Sunday. Because dates are stored as yyyy-MM-dd text, the >=
            // and <= comparisons in SQL order them correctly as strings.
            var sonntag = montag.AddDays(6);
            var cmd2 = con.CreateCommand();
            // The LEFT JOIN keeps lessons archived without a course (KursId NULL). Their course
            // name shows as "?" and their time as empty.
            cmd2.CommandText = @"SELECT ve.Id, k.Name, ve.TrainerName, ve.Notizen, ve.Datum, k.Zeit
                FROM VtEinheiten ve LEFT JOIN Kurse k ON k.Id=ve.KursId
                WHERE ve.Datum>=$von AND ve.Datum<=$bis ORDER BY ve.Datum,ve.Id";
            cmd2.Parameters.AddWithValue("$von", montag.ToString("yyyy-MM-dd"));
            cmd2.Parameters.AddWithValue("$bis", sonntag.ToString("yyyy-MM-dd"));
            var liste = new List<WochenEinheit>();
            using var r = cmd2.ExecuteReader();
            while (r.Read())
            {
                string rohDatum = r.IsDBNull(4) ? "" : r.GetString(4);
                string anzeigeDatum = rohDatum;
                // Stored dates are reformatted with the German weekday and date pattern. A value
                // that does not parse is shown unchanged.
                if (DateTime.TryParse(rohDatum, out var dt))
                    anzeigeDatum = dt.ToString("dddd, dd.MM.yyyy", new System.Globalization.CultureInfo("de-DE"));

                liste.Add(new WochenEinheit
                {
                    Id         = r.GetInt32(0),
                    KursName   = r.IsDBNull(1) ? "?" : r.GetString(1),
                    TrainerName= r.IsDBNull(2) ? "" : r.GetString(2),
                    Notizen    = r.IsDBNull(3) ? "" : r.GetString(3),
                    TagUndDatum= anzeigeDatum,
                    Zeit       = r.IsDBNull(5) ? "" : r.GetString(5)
                });
            }
            WochenvorgabeListe.ItemsSource = liste;
        }

        /// <summary>
        /// Going back from week 1 lands on the last ISO week of the previous year, which
        /// GetWeeksInYear gives as 52 or 53, so the week number never reaches 0.
        /// </summary>
        private void BtnKwZurueck_Click(object sender, RoutedEventArgs e)
        { _aktuelleKW--; if (_aktuelleKW < 1) { _aktuellesJahr--; _aktuelleKW = System.Globalization.ISOWeek.GetWeeksInYear(_aktuellesJahr); } WocheLaden(); }

        /// <summary>
        /// Going past the last ISO week of the year wraps to week 1 of the next year. For example,
        /// week 53 of a 53-week year, or week 52 of any other year, is followed by week 1.
        /// </summary>
        private void BtnKwVor_Click(object sender, RoutedEventArgs e)
        { _aktuelleKW++; if (_aktuelleKW > System.Globalization.ISOWeek.GetWeeksInYear(_aktuellesJahr)) { _aktuelleKW = 1; _aktuellesJahr++; } WocheLaden(); }

        private void BtnNeueVorgabe_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the shown week and year, and the list reloads only on a true result.
            var win = new WochenEinheitWindow(_aktuelleKW, _aktuellesJahr);
            if (win.ShowDialog() == true) WocheLaden();
        }

        /// <summary>
        /// Updates every row of the week and year and inserts one only when none exists. Both
        /// paths write the trimmed note text.
        /// </summary>
        private void BtnNotizSpeichern_Click(object sender, RoutedEventArgs e)
        {
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "UPDATE VtWochenvorgabe SET Notizen=$n WHERE Kw=$kw AND Jahr=$j";
            cmd.Parameters.AddWithValue("$kw", _aktuelleKW);
            cmd.Parameters.AddWithValue("$j", _aktuellesJahr);
            cmd.Parameters.AddWithValue("$n", TxtWocheNotiz.Text.Trim());
            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd.CommandText = @"INSERT INTO VtWochenvorgabe(Kw,Jahr,Notizen)VALUES($kw,$j,$n)";
                cmd.ExecuteNonQuery();
            }
            MessageBox.Show("Notiz gespeichert.", "OK", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ══════════════════════════════════════════════════════
        // TAB 3 — ÜBUNGSBIBLIOTHEK
        // ══════════════════════════════════════════════════════
        private void BloeckeLaden()
        {
            // Lists blocks by Sortierung and then Name. A NULL color falls back to the same
            // default color the table declares.
            if (BlockListe == null) return;
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT Id,Name,Farbe FROM VtBloecke ORDER BY Sortierung,Name";
            var liste = new List<VtBlock>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) liste.Add(new VtBlock
            {
                Id = r.GetInt32(0),
                Name = r.IsDBNull(1) ? "" : r.GetString(1),
                Farbe = r.IsDBNull(2) ? "#4CAF82" : r.GetString(2)
            });
            BlockListe.ItemsSource = liste;
            // Selecting index 0 raises SelectionChanged, which loads the first block's exercises.
            // With no blocks nothing is selected and the exercise list stays empty.
            if (liste.Count > 0) BlockListe.SelectedIndex = 0;
        }

        private void BlockListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives a null SelectedItem and is ignored, so the previous block
            // stays current.
            if (BlockListe.SelectedItem is not VtBlock b) return;
            _aktuellerBlockId = b.Id;
            TxtBlockTitel.Text = "ÜBUNGEN — " + b.Name;
            UebungenFuerBlockLaden(b.Id);
        }

        /// <summary>
        /// Re-reads the block's active exercises on every call, including every keystroke in the
        /// search box, and then filters in memory. The filter is a case-insensitive substring match
        /// on title or description, so "kick" matches a title "Front Kick". An empty search shows
        /// the whole block.
        /// </summary>
        private void UebungenFuerBlockLaden(int blockId, string suche = "")
        {
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            // Exercises removed in the library have Aktiv=0 and are left out here.
            cmd.CommandText = "SELECT Id,BlockId,Titel,Beschreibung,Sortierung FROM VtUebungen WHERE BlockId=$bid AND Aktiv=1 ORDER BY Sortierung,Titel";
            cmd.Parameters.AddWithValue("$bid", blockId);
            _alleUebungen = new List<VtUebung>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) _alleUebungen.Add(new VtUebung
            {
                Id = r.GetInt32(0), BlockId = r.GetInt32(1), Sortierung = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                Titel = r.IsDBNull(2) ? "" : r.GetString(2),
                Beschreibung = r.IsDBNull(3) ? "" : r.GetString(3)
            });
            UebungenListe.ItemsSource = string.IsNullOrEmpty(suche) ? _alleUebungen :
                _alleUebungen.Where(u => u.Titel.ToLower().Contains(suche.ToLower()) ||
                    u.Beschreibung.ToLower().Contains(suche.ToLower())).ToList();
        }

        private void TxtSucheUebung_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Searching needs a selected block. Before one is chosen, typing in the box has no
            // effect.
            if (_aktuellerBlockId > 0)
                UebungenFuerBlockLaden(_aktuellerBlockId, TxtSucheUebung.Text.Trim());
        }

        private void BtnNeueUebung_Click(object sender, RoutedEventArgs e)
        {
            if (_aktuellerBlockId == 0) { MessageBox.Show("Block wählen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Passing null as the exercise opens the dialog for a new exercise in the selected
            // block.
            var win = new VtUebungBearbeitenWindow(null, _aktuellerBlockId);
            if (win.ShowDialog() == true) UebungenFuerBlockLaden(_aktuellerBlockId);
        }

        private void BtnUebungBearbeiten_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not VtUebung u) return;
            // The exercise's own BlockId goes to the dialog, while the reload uses the selected
            // block. These are the same because only the selected block's exercises are listed.
            var win = new VtUebungBearbeitenWindow(u, u.BlockId);
            if (win.ShowDialog() == true) UebungenFuerBlockLaden(_aktuellerBlockId);
        }

        private void BtnUebungLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not VtUebung u) return;
            // Anything other than a Yes answer stops here.
            if (MessageBox.Show($"'{u.Titel}' löschen?", "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            // Removal only sets Aktiv=0, which hides the exercise from the library and from the
            // Kursvorgabe query. Rows in VtKursvorgabe and VtEinheitUebungen that point to its Id
            // stay as they are.
            cmd.CommandText = "UPDATE VtUebungen SET Aktiv=0 WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", u.Id);
            cmd.ExecuteNonQuery();
            UebungenFuerBlockLaden(_aktuellerBlockId);
        }

        // ══════════════════════════════════════════════════════
        // TAB 4 — LEHRPLAN BUILDER
        // ══════════════════════════════════════════════════════
        private int _aktiverLehrplanGrad = 1;

        /// <summary>
        /// Builds twelve grade buttons, 1 to 12, and highlights the active grade. A click stores
        /// the grade, rebuilds all buttons to move the highlight, and loads that grade's
        /// curriculum.
        /// </summary>
        private void LehrplanGradButtonsErstellen()
        {
            if (PnlGradButtons == null) return;
            PnlGradButtons.Children.Clear();
            for (int g = 1; g <= 12; g++)
            {
                // Copies the loop variable so each handler captures its own grade. The for loop's
                // g is a single variable that would read 13 in every handler once the loop has
                // finished.
                int grad = g;
                var btn = new Button
                {
                    Content = $"{g}. KG",
                    Width = 56, Height = 30, Margin = new Thickness(2),
                    Background = grad == _aktiverLehrplanGrad
                        ? new SolidColorBrush(Color.FromRgb(0x19,0x76,0xD2))
                        : new SolidColorBrush(Color.FromRgb(0xE3,0xF2,0xFD)),
                    Foreground = grad == _aktiverLehrplanGrad
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromRgb(0x19,0x76,0xD2)),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x90,0xCA,0xF9)),
                    FontSize = 11, Cursor = System.Windows.Input.Cursors.Hand
                };
                btn.Click += (_, _) =>
                {
                    _aktiverLehrplanGrad = grad;
                    LehrplanGradButtonsErstellen();
                    LehrplanLaden(grad);
                };
                PnlGradButtons.Children.Add(btn);
            }
        }

        /// <summary>
        /// Shows one card per block for the grade. Each card is filled from VtLehrplan where a row
        /// exists and from defaults otherwise, and every change on a card is saved immediately
        /// through LehrplanSpeichern.
        /// </summary>
        private void LehrplanLaden(int grad)
        {
            if (TxtLehrplanGrad == null || PnlLehrplanInhalt == null) return;
            // Grade bands come in pairs: 1–2 Einsteiger, 3–4 Grundlagen, 5–6 Aufbau, 7–8
            // Fortgeschritten, 9–10 Anwendung, and 11 and above Prüfungsvorbereitung. For example,
            // grade 7 gives "Fortgeschritten".
            string gradName = grad <= 2 ? "Einsteiger" : grad <= 4 ? "Grundlagen" :
                              grad <= 6 ? "Aufbau" : grad <= 8 ? "Fortgeschritten" :
                              grad <= 10 ? "Anwendung" : "Prüfungsvorbereitung";
            TxtLehrplanGrad.Text = $"{grad}. Kindergrad — {gradName}";

            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();

            // Tabelle für Lehrplan-Zuordnungen
            var cmd0 = con.CreateCommand();
            // UNIQUE(Grad, BlockId) allows at most one row per grade and block, and it is the
            // conflict target the upsert in LehrplanSpeichern relies on.
            cmd0.CommandText = @"CREATE TABLE IF NOT EXISTS VtLehrplan(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Grad INTEGER NOT NULL,
                BlockId INTEGER NOT NULL,
                IstPruefung INTEGER DEFAULT 0,
                Niveau TEXT DEFAULT 'Anfang',
                Notizen TEXT DEFAULT '',
                UNIQUE(Grad, BlockId))";
            cmd0.ExecuteNonQuery();

            // Blöcke laden
            var cmd1 = con.CreateCommand();
            cmd1.CommandText = "SELECT Id,Name,Farbe FROM VtBloecke ORDER BY Sortierung";
            var bloecke = new List<(int id, string name, string farbe)>();
            using var r1 = cmd1.ExecuteReader();
            while (r1.Read()) bloecke.Add((r1.GetInt32(0), r1.IsDBNull(1)?"":r1.GetString(1), r1.IsDBNull(2)?"#4CAF82":r1.GetString(2)));
            // The first reader is closed before the next command runs on the same connection.
            r1.Close();

            // Lehrplan für diesen Grad laden
            var cmd2 = con.CreateCommand();
            cmd2.CommandText = "SELECT BlockId,IstPruefung,Niveau,Notizen FROM VtLehrplan WHERE Grad=$g";
            cmd2.Parameters.AddWithValue("$g", grad);
            var plan = new Dictionary<int, (bool pruefung, string niveau, string notiz)>();
            using var r2 = cmd2.ExecuteReader();
            // A missing Niveau reads as "Anfang" and missing notes read as empty text.
            while (r2.Read()) plan[r2.GetInt32(0)] = (
                r2.GetInt32(1)==1, r2.IsDBNull(2)?"Anfang":r2.GetString(2),
                r2.IsDBNull(3)?"":r2.GetString(3));

            PnlLehrplanInhalt.Children.Clear();
            foreach (var (blockId, blockName, farbe) in bloecke)
            {
                // For a block without a row, eintrag stays at its default: not an exam part, with
                // a null level and a null note. The ComboBox below then falls back to its first
                // level.
                plan.TryGetValue(blockId, out var eintrag);

                // Block-Card
                var card = new System.Windows.Controls.Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    BorderBrush = eintrag.pruefung
                        ? (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe)
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0,0xE0,0xE0)),
                    BorderThickness = new System.Windows.Thickness(eintrag.pruefung ? 2 : 1),
                    CornerRadius = new System.Windows.CornerRadius(4),
                    Margin = new System.Windows.Thickness(0,0,0,8),
                    Padding = new System.Windows.Thickness(14,12,14,12)
                };
                var stack = new System.Windows.Controls.StackPanel();

                // Block-Name + Prüfungs-Checkbox
                var topRow = new System.Windows.Controls.StackPanel{Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0,0,0,8)};
                topRow.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = blockName, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0,0,10,0)
                });
                // IsChecked is set before the handlers are attached, so building the card writes
                // nothing to the database.
                var chkPruefung = new System.Windows.Controls.CheckBox
                {
                    Content = "Prüfungsbestandteil", IsChecked = eintrag.pruefung,
                    FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // Both handlers pass only the exam flag. Level and note go in as null, so the
                // upsert keeps their stored values.
                chkPruefung.Checked += (_, _) => LehrplanSpeichern(grad, blockId, true, null, null, card, farbe);
                chkPruefung.Unchecked += (_, _) => LehrplanSpeichern(grad, blockId, false, null, null, card, farbe);
                topRow.Children.Add(chkPruefung);
                stack.Children.Add(topRow);

                // Niveau
                var niveauRow = new System.Windows.Controls.StackPanel{Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0,0,0,8)};
                niveauRow.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text="Niveau:", FontSize=11, Foreground=System.Windows.Media.Brushes.Gray,
                    VerticalAlignment=System.Windows.VerticalAlignment.Center, Margin=new System.Windows.Thickness(0,0,8,0)
                });
                var cmb = new System.Windows.Controls.ComboBox{FontSize=12, Width=140};
                foreach (var n in new[]{"Anfang","Aufbau","Vertiefung","Festigung","Anwendung","Prüfungsreif"})
                    cmb.Items.Add(n);
                // A stored level that is not in the list leaves nothing selected, so index 0,
                // "Anfang", is shown instead. The handler is attached only after this, so the
                // fallback itself is not saved.
                cmb.SelectedItem = eintrag.niveau;
                if (cmb.SelectedItem == null) cmb.SelectedIndex = 0;
                // The items are plain strings, so SelectedItem.ToString() is exactly the level
                // text written to Niveau.
                cmb.SelectionChanged += (_, _) => LehrplanSpeichern(grad, blockId, null, cmb.SelectedItem?.ToString(), null, card, farbe);
                niveauRow.Children.Add(cmb);
                stack.Children.Add(niveauRow);

                // Notiz
                var txtNotiz = new System.Windows.Controls.TextBox
                {
                    Text = eintrag.notiz, FontSize = 12,
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBD,0xBD,0xBD)),
                    BorderThickness = new System.Windows.Thickness(1),
                    Height = 50, Padding = new System.Windows.Thickness(6,4,6,4),
                    TextWrapping = System.Windows.TextWrapping.Wrap, AcceptsReturn = true
                };
                // Notes are saved whenever the box loses focus, whether or not the text changed.
                txtNotiz.LostFocus += (_, _) => LehrplanSpeichern(grad, blockId, null, null, txtNotiz.Text, card, farbe);
                stack.Children.Add(txtNotiz);

                card.Child = stack;
                PnlLehrplanInhalt.Children.Add(card);
            }
        }

        /// <summary>
        /// Upserts one (grade, block) row and changes only the values passed as non-null. On
        /// conflict, COALESCE keeps every column whose parameter is NULL, so a level change sends
        /// $p and $no as NULL and leaves IstPruefung and Notizen as stored. On a first insert, NULL
        /// parameters are stored as NULL, and LehrplanLaden reads a NULL Niveau as "Anfang" and
        /// NULL notes as empty text.
        /// </summary>
        private void LehrplanSpeichern(int grad, int blockId, bool? istPruefung,
            string? niveau, string? notizen, System.Windows.Controls.Border card, string farbe)
        {
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = @"INSERT INTO VtLehrplan(Grad,BlockId,IstPruefung,Niveau,Notizen)
                VALUES($g,$b,$p,$n,$no)
                ON CONFLICT(Grad,BlockId)DO UPDATE SET
                    IstPruefung=COALESCE($p,IstPruefung),
                    Niveau=COALESCE($n,Niveau),
                    Notizen=COALESCE($no,Notizen)";
            cmd.Parameters.AddWithValue("$g", grad);
            cmd.Parameters.AddWithValue("$b", blockId);
            // The exam flag is stored as 1 or 0.
            cmd.Parameters.AddWithValue("$p", istPruefung.HasValue ? (istPruefung.Value?1:0) : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$n", (object?)niveau ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$no",(object?)notizen ?? DBNull.Value);
            cmd.ExecuteNonQuery();

            // Border farbe neu färben
            if (istPruefung.HasValue)
                card.BorderBrush = istPruefung.Value
                    ? (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe)
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0,0xE0,0xE0));
        }

        // ══════════════════════════════════════════════════════
        // TAB 5 — KURSVORGABE
        // ══════════════════════════════════════════════════════
        private void VorgabeKurseLaden()
        {
            // Fills the course selector with an all-courses entry tagged 0, followed by every
            // active course tagged with its Id. Setting index 0 raises
            // CmbVorgabeKurs_SelectionChanged, which performs the first exercise load.
            if (CmbVorgabeKurs == null) return;
            TxtVorgabeKW.Text = $"KW {_vorgabeKW} / {_vorgabeJahr}";
            CmbVorgabeKurs.Items.Clear();
            CmbVorgabeKurs.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "— Alle Kurse —", Tag = 0 });
            var kurse = DatenbankService.KurseLaden().Where(k => k.Aktiv);
            foreach (var k in kurse)
                CmbVorgabeKurs.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = $"{k.Name} — {k.Tag} {k.Zeit}", Tag = k.Id
                });
            CmbVorgabeKurs.SelectedIndex = 0;
        }

        /// <summary>
        /// Uses the same wrap-around rule as the Wochen-Vorgabe week buttons, but on the separate
        /// Kursvorgabe week. The label is set here directly and then the exercises reload.
        /// </summary>
        private void BtnVorgabeKwZurueck_Click(object sender, RoutedEventArgs e)
        { _vorgabeKW--; if(_vorgabeKW<1){_vorgabeJahr--;_vorgabeKW=System.Globalization.ISOWeek.GetWeeksInYear(_vorgabeJahr);} TxtVorgabeKW.Text=$"KW {_vorgabeKW} / {_vorgabeJahr}"; VorgabeUebungenLaden(); }
        private void BtnVorgabeKwVor_Click(object sender, RoutedEventArgs e)
        { _vorgabeKW++; if(_vorgabeKW>System.Globalization.ISOWeek.GetWeeksInYear(_vorgabeJahr)){_vorgabeKW=1;_vorgabeJahr++;} TxtVorgabeKW.Text=$"KW {_vorgabeKW} / {_vorgabeJahr}"; VorgabeUebungenLaden(); }
        /// <summary>
        /// Any course change reloads from the database, which throws away check changes that were
        /// not saved.
        /// </summary>
        private void CmbVorgabeKurs_SelectionChanged(object sender, SelectionChangedEventArgs e) => VorgabeUebungenLaden();

        /// <summary>
        /// Builds the checkable exercise list for the chosen week and course. Saved assignments are
        /// read first, and then every block is rendered with its active exercises, with the saved
        /// IDs pre-checked.
        /// </summary>
        private void VorgabeUebungenLaden()
        {
            if (PnlVorgabeUebungen == null) return;
            // Tag holds a boxed int. Anything else, including no selection at all, counts as 0,
            // the all-courses entry.
            int kursId = (CmbVorgabeKurs?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is int t ? t : 0;

            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd0 = con.CreateCommand();
            cmd0.CommandText = @"CREATE TABLE IF NOT EXISTS VtKursvorgabe(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,Kw INTEGER NOT NULL,Jahr INTEGER NOT NULL,
                KursId INTEGER,UebungId INTEGER NOT NULL,Notizen TEXT DEFAULT '',
                ErstelltVon TEXT DEFAULT '',ErstelltAm TEXT DEFAULT(datetime('now','localtime')))";
            cmd0.ExecuteNonQuery();

            var gespeichert = new HashSet<int>();
            var cmd1 = con.CreateCommand();
            // With a course chosen, only that course's rows count. With all courses (0), the
            // exercise IDs saved for any course in that week are merged into one set and all
            // pre-checked.
            cmd1.CommandText = "SELECT UebungId FROM VtKursvorgabe WHERE Kw=$kw AND Jahr=$j" +
                (kursId > 0 ? " AND KursId=$kid" : "");
            cmd1.Parameters.AddWithValue("$kw", _vorgabeKW);
            cmd1.Parameters.AddWithValue("$j", _vorgabeJahr);
            if (kursId > 0) cmd1.Parameters.AddWithValue("$kid", kursId);
            using var r1 = cmd1.ExecuteReader();
            while (r1.Read()) gespeichert.Add(r1.GetInt32(0));
            r1.Close();

            var cmd2 = con.CreateCommand();
            // The note shown is the one from the first row found for the week, with no course
            // filter.
            cmd2.CommandText = "SELECT Notizen FROM VtKursvorgabe WHERE Kw=$kw AND Jahr=$j LIMIT 1";
            cmd2.Parameters.AddWithValue("$kw", _vorgabeKW); cmd2.Parameters.AddWithValue("$j", _vorgabeJahr);
            TxtVorgabeNotiz.Text = cmd2.ExecuteScalar()?.ToString() ?? "";

            // Blöcke + Übungen
            var cmd3 = con.CreateCommand();
            // The LEFT JOIN returns one row per active exercise. A block with no exercises returns
            // a single row with NULL exercise columns; that block still enters the dictionary but
            // is skipped when rendering.
            cmd3.CommandText = @"SELECT b.Id,b.Name,b.Farbe,u.Id,u.Titel,u.Beschreibung
                FROM VtBloecke b LEFT JOIN VtUebungen u ON u.BlockId=b.Id AND u.Aktiv=1
                ORDER BY b.Sortierung,u.Sortierung,u.Titel";
            var blocks = new Dictionary<int,(string name,string farbe,List<(int id,string titel,string beschr)>items)>();
            using var r3 = cmd3.ExecuteReader();
            while (r3.Read())
            {
                int bid = r3.GetInt32(0);
                // A block's name and color come from its first row, and later rows of the same
                // block only add exercises.
                if (!blocks.ContainsKey(bid)) blocks[bid] = (r3.IsDBNull(1)?"":r3.GetString(1), r3.IsDBNull(2)?"#4CAF82":r3.GetString(2), new());
                if (!r3.IsDBNull(3)) blocks[bid].items.Add((r3.GetInt32(3), r3.IsDBNull(4)?"":r3.GetString(4), r3.IsDBNull(5)?"":r3.GetString(5)));
            }
            // The list is rebuilt from scratch on every load.
            _vorgabeUebungen = new List<VorgabeUebung>();
            PnlVorgabeUebungen.Children.Clear();
            foreach (var (bid, binfo) in blocks)
            {
                if (binfo.items.Count == 0) continue;
                // Passing true enables the checkboxes and row clicks. Every exercise rendered is
                // appended to _vorgabeUebungen.
                PnlVorgabeUebungen.Children.Add(ErstelleVorgabeBlock(binfo.name, binfo.farbe, binfo.items, gespeichert, _vorgabeUebungen, true));
            }
            AktualisiereVorgabeAnzahl();
        }

        /// <summary>
        /// Renders one block card with a colored header and one clickable row per exercise. Each
        /// row adds a VorgabeUebung to ziel, pre-checked when its Id is in gespeichert, and keeps
        /// the row's look in step with that object's Gewaehlt flag.
        /// </summary>
        private System.Windows.Controls.Border ErstelleVorgabeBlock(
            string blockName, string farbe,
            List<(int id,string titel,string beschr)> items,
            HashSet<int> gespeichert,
            List<VorgabeUebung> ziel, bool checkEnabled)
        {
            var border = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0,0xE0,0xE0)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Margin = new System.Windows.Thickness(0,0,0,8)
            };
            var stack = new System.Windows.Controls.StackPanel();
            var header = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe.Insert(1, "22")),
                BorderBrush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe),
                BorderThickness = new System.Windows.Thickness(0,0,0,1),
                Padding = new System.Windows.Thickness(12,8,12,8)
            };
            header.Child = new System.Windows.Controls.TextBlock
            {
                Text = blockName, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe)
            };
            stack.Children.Add(header);

            foreach (var item in items)
            {
                // Chosen exercises get a tinted background and a semi-bold title, and unchosen
                // ones get a white background and normal weight. The toggle below re-applies the
                // same pair of rules.
                bool vorgewaehlt = gespeichert.Contains(item.id);
                var vu = new VorgabeUebung { UebungId=item.id, Titel=item.titel, BlockName=blockName, BlockFarbe=farbe, Gewaehlt=vorgewaehlt };
                ziel.Add(vu);

                var row = new System.Windows.Controls.Border
                {
                    Padding = new System.Windows.Thickness(12,8,12,8),
                    Background = vorgewaehlt
                        ? (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe.Insert(1, "15"))
                        : System.Windows.Media.Brushes.White,
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0,0xF0,0xF0)),
                    BorderThickness = new System.Windows.Thickness(0,0,0,1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                var grid = new System.Windows.Controls.Grid();
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(32)});
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});

                var chk = new System.Windows.Controls.CheckBox
                {
                    IsChecked=vorgewaehlt, VerticalAlignment=System.Windows.VerticalAlignment.Center,
                    IsEnabled=checkEnabled
                };
                System.Windows.Controls.Grid.SetColumn(chk, 0);
                grid.Children.Add(chk);

                var txtStack = new System.Windows.Controls.StackPanel();
                txtStack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text=item.titel, FontSize=13,
                    FontWeight = vorgewaehlt ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
                });
                if (!string.IsNullOrEmpty(item.beschr))
                    txtStack.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text=item.beschr, FontSize=11,
                        Foreground=System.Windows.Media.Brushes.Gray,
                        TextWrapping=System.Windows.TextWrapping.Wrap,
                        Margin=new System.Windows.Thickness(0,2,0,0)
                    });
                System.Windows.Controls.Grid.SetColumn(txtStack, 1);
                grid.Children.Add(txtStack);
                row.Child = grid;

                var txtRef = (System.Windows.Controls.TextBlock)txtStack.Children[0];
                // Declared first and assigned afterwards so the lambda can refer to itself when it
                // detaches and re-attaches.
                RoutedEventHandler toggle = null!;
                // Flips Gewaehlt, then sets the checkbox to match while its handlers are detached.
                // Otherwise, setting IsChecked would raise Checked or Unchecked again and flip the
                // state straight back. Finally the background, title weight and count are updated.
                toggle = (_, _) =>
                {
                    vu.Gewaehlt = !vu.Gewaehlt;
                    chk.Checked -= toggle; chk.Unchecked -= toggle;
                    chk.IsChecked = vu.Gewaehlt;
                    chk.Checked += toggle; chk.Unchecked += toggle;
                    row.Background = vu.Gewaehlt
                        ? (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(farbe.Insert(1, "15"))
                        : System.Windows.Media.Brushes.White;
                    txtRef.FontWeight = vu.Gewaehlt ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
                    AktualisiereVorgabeAnzahl();
                };
                chk.Checked += toggle;
                chk.Unchecked += toggle;
                // Row clicks toggle only when enabled. The checkbox handles its own mouse-down, so
                // clicking directly on it flips the state once rather than twice.
                row.MouseLeftButtonDown += (_,_) => { if (checkEnabled) toggle(null!, null!); };

                stack.Children.Add(row);
            }
            border.Child = stack;
            return border;
        }

        /// <summary>
        /// Counts the checked entries in _vorgabeUebungen. Zero shows an empty label rather than
        /// "0".
        /// </summary>
        private void AktualisiereVorgabeAnzahl()
        {
            int anz = _vorgabeUebungen.Count(u => u.Gewaehlt);
            if (TxtVorgabeAnzahl != null)
                TxtVorgabeAnzahl.Text = anz > 0 ? $"{anz} Übung(en) gewählt" : "";
        }

        /// <summary>
        /// Replaces the stored assignment for the week in one transaction: first a delete, then one
        /// insert per checked exercise, each carrying the trimmed note and the current user. With a
        /// course chosen, only that course's rows are replaced. With all courses (0), the delete
        /// removes every course's rows for that week and the new rows get KursId NULL. If nothing
        /// is checked, the week's rows are simply deleted.
        /// </summary>
        private void BtnVorgabeSpeichern_Click(object sender, RoutedEventArgs e)
        {
            int kursId = (CmbVorgabeKurs?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is int t ? t : 0;
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            using var tx = con.BeginTransaction();
            var del = con.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM VtKursvorgabe WHERE Kw=$kw AND Jahr=$j" + (kursId > 0 ? " AND KursId=$kid" : "");
            del.Parameters.AddWithValue("$kw", _vorgabeKW);
            del.Parameters.AddWithValue("$j", _vorgabeJahr);
            if (kursId > 0) del.Parameters.AddWithValue("$kid", kursId);
            del.ExecuteNonQuery();

            string notiz = TxtVorgabeNotiz.Text.Trim();
            foreach (var u in _vorgabeUebungen.Where(u=>u.Gewaehlt))
            {
                var ins = con.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = @"INSERT INTO VtKursvorgabe(Kw,Jahr,KursId,UebungId,Notizen,ErstelltVon)
                    VALUES($kw,$j,$kid,$uid,$n,$von)";
                ins.Parameters.AddWithValue("$kw", _vorgabeKW);
                ins.Parameters.AddWithValue("$j", _vorgabeJahr);
                ins.Parameters.AddWithValue("$kid", kursId > 0 ? kursId : (object)DBNull.Value);
                ins.Parameters.AddWithValue("$uid", u.UebungId);
                ins.Parameters.AddWithValue("$n", notiz);
                ins.Parameters.AddWithValue("$von", App.AktuellerBenutzer);
                ins.ExecuteNonQuery();
            }
            // The commit comes only after all inserts. An exception before it leaves the earlier
            // assignment in place once the uncommitted transaction is disposed.
            tx.Commit();
            TxtVorgabeSaved.Text = "✓ Gespeichert";
            TxtVorgabeSaved.Visibility = Visibility.Visible;
            // Each save creates its own timer, which hides the confirmation after two seconds and
            // then stops itself.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_,_) => { TxtVorgabeSaved.Visibility = Visibility.Collapsed; timer.Stop(); };
            timer.Start();
        }

        // ══════════════════════════════════════════════════════
        // TAB 6 — MEINE STUNDE
        // ══════════════════════════════════════════════════════
        private void MeineStundeKurseLaden()
        {
            // Follows the same pattern as the Kursvorgabe selector, with Tag 0 meaning no course
            // is chosen. Setting index 0 triggers a load through
            // CmbMeineStundeKurs_SelectionChanged.
            if (CmbMeineStundeKurs == null) return;
            CmbMeineStundeKurs.Items.Clear();
            CmbMeineStundeKurs.Items.Add(new System.Windows.Controls.ComboBoxItem { Content="— Kurs wählen —", Tag=0 });
            foreach (var k in DatenbankService.KurseLaden().Where(k=>k.Aktiv))
                CmbMeineStundeKurs.Items.Add(new System.Windows.Controls.ComboBoxItem{Content=$"{k.Name} ({k.Tag} {k.Zeit})",Tag=k.Id});
            CmbMeineStundeKurs.SelectedIndex=0;
        }

        private void CmbMeineStundeKurs_SelectionChanged(object sender, SelectionChangedEventArgs e) => MeineStundeLaden();

        /// <summary>
        /// Shows the assignment for the calendar's current ISO week, not the week browsed in
        /// Kursvorgabe, and resets the supplements.
        /// </summary>
        private void MeineStundeLaden()
        {
            if (LstVorgabeUebungen == null) return;
            int kursId = (CmbMeineStundeKurs?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is int t ? t : 0;
            int aktuelleKW = System.Globalization.ISOWeek.GetWeekOfYear(DateTime.Today);
            int aktuellesJahr = System.Globalization.ISOWeek.GetYear(DateTime.Today);

            var gespeicherteIds = new HashSet<int>();
            _vorgabeCheckUebungen = new List<VorgabeUebung>();

            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            // Any exception while reading is discarded. The panel below is then shown or hidden
            // according to the rows read up to that point.
            try
            {
                var cmd = con.CreateCommand();
                // With a course chosen, this shows both the rows for that course and the rows
                // saved under all courses (KursId NULL). For example, two course exercises plus
                // one general exercise show three. Without a course, every row of the week is
                // listed, so an exercise saved for several courses appears once per row.
                cmd.CommandText = @"SELECT v.UebungId, u.Titel, b.Name, b.Farbe
                    FROM VtKursvorgabe v LEFT JOIN VtUebungen u ON u.Id=v.UebungId
                    LEFT JOIN VtBloecke b ON b.Id=u.BlockId
                    WHERE v.Kw=$kw AND v.Jahr=$j" +
                    (kursId > 0 ? " AND(v.KursId=$kid OR v.KursId IS NULL)" : "") + " ORDER BY b.Sortierung,u.Titel";
                cmd.Parameters.AddWithValue("$kw", aktuelleKW);
                cmd.Parameters.AddWithValue("$j", aktuellesJahr);
                if (kursId > 0) cmd.Parameters.AddWithValue("$kid", kursId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int id = r.GetInt32(0); gespeicherteIds.Add(id);
                    // Every exercise starts checked. Unchecking one in the list leaves it out of
                    // the archive without touching the stored assignment.
                    _vorgabeCheckUebungen.Add(new VorgabeUebung
                    {
                        UebungId=id, Titel=r.IsDBNull(1)?"":r.GetString(1),
                        BlockName=r.IsDBNull(2)?"":r.GetString(2),
                        BlockFarbe=r.IsDBNull(3)?"#4CAF82":r.GetString(3), Gewaehlt=true
                    });
                }
            }
            catch { }

            // The assignment box is visible only when at least one exercise was found.
            if (_vorgabeCheckUebungen.Count > 0)
            {
                PnlVorgabeAnzeige.Visibility = Visibility.Visible;
                TxtVorgabeInfo.Text = $"KW {aktuelleKW} — {_vorgabeCheckUebungen.Count} Übungen";
                LstVorgabeUebungen.ItemsSource = _vorgabeCheckUebungen;
            }
            else
            {
                PnlVorgabeAnzeige.Visibility = Visibility.Collapsed;
                LstVorgabeUebungen.ItemsSource = null;
            }

            // Supplements and the total are cleared on every load, so changing the course or
            // reactivating the tab drops supplements that were not yet archived.
            _ergaenzungen = new List<VorgabeUebung>();
            LstErgaenzungen.ItemsSource = _ergaenzungen;
            TxtMeineStundeAnzahl.Text = "";
        }

        /// <summary>
        /// Opens the selection dialog with the IDs of this week's assignment. It then appends each
        /// chosen exercise whose ID is not already among the supplements.
        /// </summary>
        private void BtnErgaenzungWaehlen_Click(object sender, RoutedEventArgs e)
        {
            var win = new ErgaenzungsAuswahlDialog(
                new HashSet<int>(_vorgabeCheckUebungen.Select(u => u.UebungId)));
            win.Owner = Window.GetWindow(this);
            if (win.ShowDialog() == true)
            {
                foreach (var neu in win.GewaehltUebungen)
                    if (!_ergaenzungen.Any(g => g.UebungId == neu.UebungId))
                        _ergaenzungen.Add(neu);
                // Setting ItemsSource to null first makes the ItemsControl re-read the List, which
                // raises no change notifications on its own.
                LstErgaenzungen.ItemsSource = null;
                LstErgaenzungen.ItemsSource = _ergaenzungen;
                // The total is the checked assignment exercises plus the supplements. For example,
                // 3 assigned with one unchecked, plus 2 supplements, gives "4 Übungen gesamt".
                int anz = _vorgabeCheckUebungen.Count(u => u.Gewaehlt) + _ergaenzungen.Count;
                TxtMeineStundeAnzahl.Text = anz > 0 ? $"{anz} Übungen gesamt" : "";
            }
        }

        private void BtnErgaenzungEntfernen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not VorgabeUebung u) return;
            // The button's Tag is the bound item, so exactly that entry leaves the list.
            _ergaenzungen.Remove(u);
            LstErgaenzungen.ItemsSource = null;
            LstErgaenzungen.ItemsSource = _ergaenzungen;
            int anz = _vorgabeCheckUebungen.Count(x => x.Gewaehlt) + _ergaenzungen.Count;
            TxtMeineStundeAnzahl.Text = anz > 0 ? $"{anz} Übungen gesamt" : "";
        }

        private void BtnErgaenzungenLeeren_Click(object sender, RoutedEventArgs e)
        {
            // A new empty list replaces the old one, so no null reset of ItemsSource is needed.
            // The total falls back to the count of checked assignment exercises.
            _ergaenzungen = new List<VorgabeUebung>();
            LstErgaenzungen.ItemsSource = _ergaenzungen;
            int anz = _vorgabeCheckUebungen.Count(u => u.Gewaehlt);
            TxtMeineStundeAnzahl.Text = anz > 0 ? $"{anz} Übungen gesamt" : "";
        }

        /// <summary>
        /// Archives today's lesson in one transaction. It writes one VtEinheiten row, then one
        /// VtEinheitUebungen row for each checked assignment exercise and each supplement.
        /// </summary>
        private void BtnStundeArchivieren_Click(object sender, RoutedEventArgs e)
        {
            int kursId = (CmbMeineStundeKurs?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is int t ? t : 0;
            var alleCheck = _vorgabeCheckUebungen.Where(u => u.Gewaehlt).ToList();
            var alleEin = alleCheck.Concat(_ergaenzungen).ToList();
            // At least one exercise is required; otherwise nothing is written.
            if (!alleEin.Any()) { MessageBox.Show("Bitte mindestens eine Übung.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            using var tx = con.BeginTransaction();
            var ins = con.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = @"INSERT INTO VtEinheiten(KursId,Datum,TrainerName,Notizen)
                VALUES($kid,$d,$tn,$n)";
            // Without a chosen course the lesson gets KursId NULL, which Wochen-Vorgabe shows as
            // "?".
            ins.Parameters.AddWithValue("$kid", kursId > 0 ? kursId : (object)DBNull.Value);
            // The date is stored as yyyy-MM-dd text so that the range comparison in WocheLaden
            // places it in the right week.
            ins.Parameters.AddWithValue("$d", DateTime.Today.ToString("yyyy-MM-dd"));
            ins.Parameters.AddWithValue("$tn", App.AktuellerBenutzer);
            ins.Parameters.AddWithValue("$n", TxtMeineStundeNotiz.Text.Trim());
            ins.ExecuteNonQuery();

            var cmd2 = con.CreateCommand();
            cmd2.Transaction = tx;
            // last_insert_rowid() is tracked per connection, so it returns the Id of the
            // VtEinheiten row just inserted on con.
            cmd2.CommandText = "SELECT last_insert_rowid()";
            int einheitId = Convert.ToInt32(cmd2.ExecuteScalar());

            // Errors while linking exercises are discarded and the commit still runs. The lesson
            // row is kept, along with any links written before the error.
            try
            {
                var cmd3 = con.CreateCommand();
                cmd3.Transaction = tx;
                cmd3.CommandText = @"CREATE TABLE IF NOT EXISTS VtEinheitUebungen(
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EinheitId INTEGER NOT NULL,
                    UebungId INTEGER NOT NULL)";
                cmd3.ExecuteNonQuery();
                foreach (var u in alleEin)
                {
                    var cmd4 = con.CreateCommand();
                    cmd4.Transaction = tx;
                    cmd4.CommandText = "INSERT INTO VtEinheitUebungen(EinheitId,UebungId)VALUES($eid,$uid)";
                    cmd4.Parameters.AddWithValue("$eid", einheitId);
                    cmd4.Parameters.AddWithValue("$uid", u.UebungId);
                    cmd4.ExecuteNonQuery();
                }
            }
            catch { }

            tx.Commit();
            MessageBox.Show($"Stunde archiviert! {alleEin.Count} Übungen.", "✓", MessageBoxButton.OK, MessageBoxImage.Information);
            TxtMeineStundeNotiz.Text = "";
            // Reloading clears the supplements and re-checks all assigned exercises, ready for the
            // next lesson.
            MeineStundeLaden();
        }

        // ══════════════════════════════════════════════════════
        // DB MIGRATION
        // ══════════════════════════════════════════════════════
        internal static void TabellenAnlegen()
        {
            // Creates every table the board uses if it is missing, then seeds the library. This
            // runs on every view construction.
            using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            // Microsoft.Data.Sqlite runs each statement of a multi-statement command text in
            // order. VtLehrplan, VtKursvorgabe and VtEinheitUebungen are also created with the
            // same columns by their own loaders.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS TrainerKurse(Id INTEGER PRIMARY KEY AUTOINCREMENT,TrainerId INTEGER NOT NULL,KursId INTEGER NOT NULL,Datum TEXT NOT NULL,ErstelltAm TEXT DEFAULT(datetime('now','localtime')));
                CREATE TABLE IF NOT EXISTS VtWochenvorgabe(Id INTEGER PRIMARY KEY AUTOINCREMENT,Kw INTEGER NOT NULL,Jahr INTEGER NOT NULL,ErstelltVon TEXT DEFAULT'',Notizen TEXT DEFAULT'',ErstelltAm TEXT DEFAULT(datetime('now','localtime')));
                CREATE TABLE IF NOT EXISTS VtEinheiten(Id INTEGER PRIMARY KEY AUTOINCREMENT,KursId INTEGER,Grad INTEGER DEFAULT 0,Datum TEXT NOT NULL,TrainerName TEXT DEFAULT'',Notizen TEXT DEFAULT'',ErstelltAm TEXT DEFAULT(datetime('now','localtime')));
                CREATE TABLE IF NOT EXISTS VtBloecke(Id INTEGER PRIMARY KEY AUTOINCREMENT,Name TEXT NOT NULL,DauerMin INTEGER DEFAULT 10,Farbe TEXT DEFAULT'#4CAF82',Sortierung INTEGER DEFAULT 0);
                CREATE TABLE IF NOT EXISTS VtUebungen(Id INTEGER PRIMARY KEY AUTOINCREMENT,BlockId INTEGER NOT NULL,Titel TEXT NOT NULL,Beschreibung TEXT DEFAULT'',Sortierung INTEGER DEFAULT 0,Aktiv INTEGER DEFAULT 1);
                CREATE TABLE IF NOT EXISTS VtLehrplan(Id INTEGER PRIMARY KEY AUTOINCREMENT,Grad INTEGER NOT NULL,BlockId INTEGER NOT NULL,IstPruefung INTEGER DEFAULT 0,Niveau TEXT DEFAULT'Anfang',Notizen TEXT DEFAULT'',UNIQUE(Grad,BlockId));
                CREATE TABLE IF NOT EXISTS VtKursvorgabe(Id INTEGER PRIMARY KEY AUTOINCREMENT,Kw INTEGER NOT NULL,Jahr INTEGER NOT NULL,KursId INTEGER,UebungId INTEGER NOT NULL,Notizen TEXT DEFAULT'',ErstelltVon TEXT DEFAULT'',ErstelltAm TEXT DEFAULT(datetime('now','localtime')));
                CREATE TABLE IF NOT EXISTS VtEinheitUebungen(Id INTEGER PRIMARY KEY AUTOINCREMENT,EinheitId INTEGER NOT NULL,UebungId INTEGER NOT NULL)";
            cmd.ExecuteNonQuery();

            // Wissensdatenbank importieren (einmalig)
            WissensdatenbankImportieren(con);
        }

        /// <summary>
        /// Seeds the library only while VtBloecke is empty. Eight blocks are inserted with fixed
        /// Ids, and then active exercises are copied from a separate SQLite file, keeping their own
        /// Ids and block Ids. Those block Ids must therefore match the fixed ones.
        /// </summary>
        private static void WissensdatenbankImportieren(SqliteConnection con)
        {
            // Nur wenn noch nicht importiert
            var check = con.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM VtBloecke";
            // COUNT(*) comes back from SQLite as a long. Any existing block, even one added by
            // hand, skips the whole import.
            if ((long)check.ExecuteScalar()! > 0) return;

            // Blöcke
            var bloecke = new[] {
                (1,"Form",5,"#7CB9E8",1),(2,"Aufwärmen",10,"#4CAF82",2),
                (3,"Techniken",20,"#E88C4A",3),(4,"Fitness",19,"#E05C5C",4),
                (5,"Spiele",10,"#A78BFA",5),(6,"Selbstverteidigung",10,"#F59E0B",6),
                (7,"Realitätstraining",10,"#EF4444",7),(8,"Theorie",5,"#6EE7B7",8)
            };
            // Each tuple is (Id, Name, DauerMin, Farbe, Sortierung). INSERT OR IGNORE leaves any
            // existing row with the same Id unchanged.
            foreach (var (id,name,dauer,farbe,sort) in bloecke)
            {
                var cmd = con.CreateCommand();
                cmd.CommandText="INSERT OR IGNORE INTO VtBloecke(Id,Name,DauerMin,Farbe,Sortierung)VALUES($id,$n,$d,$f,$s)";
                cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$n",name);
                cmd.Parameters.AddWithValue("$d",dauer); cmd.Parameters.AddWithValue("$f",farbe);
                cmd.Parameters.AddWithValue("$s",sort);
                cmd.ExecuteNonQuery();
            }

            // Übungen aus Wissensdb
            string wissenDb = @"D:\VT-Akademie-v2\data\vt_akademie_dev_kopie.db";
            // If the source file is absent, only the blocks are seeded. VtBloecke is then no
            // longer empty, so later starts skip the import even after the file appears.
            if (!System.IO.File.Exists(wissenDb)) return;
            using var wCon = new SqliteConnection("Data Source=" + wissenDb);
            wCon.Open();
            var wCmd = wCon.CreateCommand();
            wCmd.CommandText = "SELECT id,block_id,titel,beschreibung,sortierung FROM vt_uebungen WHERE aktiv=1";
            using var wr = wCmd.ExecuteReader();
            while (wr.Read())
            {
                var cmd = con.CreateCommand();
                // Because source Ids are kept, INSERT OR IGNORE skips any exercise whose Id
                // already exists. NULL text becomes empty and a NULL sort order becomes 0.
                cmd.CommandText="INSERT OR IGNORE INTO VtUebungen(Id,BlockId,Titel,Beschreibung,Sortierung)VALUES($id,$bid,$t,$b,$s)";
                cmd.Parameters.AddWithValue("$id",wr.GetInt32(0)); cmd.Parameters.AddWithValue("$bid",wr.GetInt32(1));
                cmd.Parameters.AddWithValue("$t",wr.IsDBNull(2)?"":wr.GetString(2));
                cmd.Parameters.AddWithValue("$b",wr.IsDBNull(3)?"":wr.GetString(3));
                cmd.Parameters.AddWithValue("$s",wr.IsDBNull(4)?0:wr.GetInt32(4));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
