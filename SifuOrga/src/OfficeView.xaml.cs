/*
 * Runs the office screen's three tabs, each reading and writing its own SQLite table at
 * DatenbankService.DbPfad and opening a new connection per operation. Tasks are loaded in full
 * into a list and then filtered in memory for display. The calendar loads only the shown month's
 * appointments and rebuilds its grid of day cells on every month change or edit. Letters flow from
 * the list or a template into the form fields; saving, printing as a PDF and mailing all read
 * those fields. `_aktuellerBrief` and `_aktuellerMitgliedId` decide whether a save inserts or
 * updates and which member the letter is linked to.
 */
using System;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace SifuOrga
{
    public partial class OfficeView : UserControl
    {
        /// <summary>
        /// Always the first day of the shown month, so AddMonths never lands on an invalid day and
        /// its DayOfWeek gives the number of leading empty cells.
        /// </summary>
        private DateTime _aktuellerMonat = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        /// <summary>
        /// Holds every task from the database; AufgabenFiltern derives the displayed subset from it
        /// without another query.
        /// </summary>
        private List<Aufgabe> _alleAufgaben = new();
        private List<Termin> _alleTermine = new();
        /// <summary>
        /// Letter currently being edited; null means the next save inserts a new row instead of
        /// updating one.
        /// </summary>
        private Brief? _aktuellerBrief = null;
        /// <summary>
        /// Member linked to the letter in the form; 0 means no link and is also what gets stored in
        /// MitgliedId.
        /// </summary>
        private int _aktuellerMitgliedId = 0;
        /// <summary>
        /// Guards the SelectionChanged and TextChanged handlers, which can fire while
        /// InitializeComponent is still building the controls, for example when the filter ComboBox
        /// applies its SelectedIndex.
        /// </summary>
        private bool _geladen = false;

        /// <summary>
        /// tabIndex picks the tab to show first; a positive selectBriefId preselects that letter in
        /// the list.
        /// </summary>
        public OfficeView(int tabIndex = 0, int selectBriefId = 0)
        {
            InitializeComponent();
            // The tables must exist before any of the loaders below query them.
            TabellenAnlegen();
            _geladen = true;

            AufgabenLaden();
            KalenderAufbauen();
            BriefeLaden();
            VorlagenLaden();

            TabOffice.SelectedIndex = tabIndex;
            // BriefeLaden has just set ItemsSource to a List<Brief>; an id that matches no listed
            // letter (a template, a deleted row, or one hidden by the search) leaves nothing
            // selected.
            if (selectBriefId > 0 && BriefeListe?.ItemsSource is IEnumerable<Brief> briefeEnum)
            {
                var brief = briefeEnum.FirstOrDefault(b => b.Id == selectBriefId);
                if (brief != null)
                {
                    // Setting SelectedItem raises BriefeListe_SelectionChanged, which fills the
                    // form and sets `_aktuellerBrief`.
                    BriefeListe.SelectedItem = brief;
                    BriefeListe.ScrollIntoView(brief);
                }
            }
        }

        // ── Datenbank: Tabellen anlegen ───────────────────────────────────────

        internal static void TabellenAnlegen()
        {
            // Static so it can be called without building the view; every statement is idempotent,
            // so repeated calls change nothing.
            using var con = new SqliteConnection(
                $"Data Source={DatenbankService.DbPfad}");
            con.Open();

            var cmd = con.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Aufgaben (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Titel TEXT NOT NULL,
                    Notiz TEXT DEFAULT '',
                    Faellig TEXT DEFAULT '',
                    Prioritaet TEXT DEFAULT 'Normal',
                    Erledigt INTEGER DEFAULT 0,
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
                );
                CREATE TABLE IF NOT EXISTS Termine (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Titel TEXT NOT NULL,
                    Datum TEXT NOT NULL,
                    Uhrzeit TEXT DEFAULT '',
                    Notiz TEXT DEFAULT '',
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
                );
                CREATE TABLE IF NOT EXISTS Briefe (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Betreff TEXT NOT NULL,
                    EmpAnrede TEXT DEFAULT '',
                    EmpVorname TEXT DEFAULT '',
                    EmpNachname TEXT DEFAULT '',
                    EmpStrasse TEXT DEFAULT '',
                    EmpPlz TEXT DEFAULT '',
                    EmpOrt TEXT DEFAULT '',
                    Inhalt TEXT DEFAULT '',
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
                )";
            // CREATE TABLE IF NOT EXISTS leaves an existing Briefe table with its old column set,
            // which is why the ALTERs below follow.
            cmd.ExecuteNonQuery();

            // Neue Spalten ergänzen falls noch nicht vorhanden
            void SafeAlter(string sql)
            {
                // SQLite rejects ADD COLUMN for a column that already exists; the empty catch
                // turns that into a no-op, so each line only takes effect on a database that lacks
                // the column.
                try { var c = con.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
                catch { }
            }
            // On a fresh database these Emp columns were already created above, so these first six
            // ALTERs always fail and are ignored.
            SafeAlter("ALTER TABLE Briefe ADD COLUMN EmpAnrede TEXT DEFAULT ''");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN EmpVorname TEXT DEFAULT ''");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN EmpNachname TEXT DEFAULT ''");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN EmpStrasse TEXT DEFAULT ''");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN EmpPlz TEXT DEFAULT ''");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN EmpOrt TEXT DEFAULT ''");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN MitgliedId INTEGER DEFAULT 0");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN IstVorlage INTEGER DEFAULT 0");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN Status TEXT DEFAULT 'Entwurf'");
            SafeAlter("ALTER TABLE Briefe ADD COLUMN ErstelltVon TEXT DEFAULT ''");
            // Neue Spalte für Empfänger-E-Mail
            SafeAlter("ALTER TABLE Briefe ADD COLUMN EmpEmail TEXT DEFAULT ''");
        }

        // ── AUFGABEN ─────────────────────────────────────────────────────────

        private void AufgabenLaden()
        {
            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // Open tasks (Erledigt 0) come first; Faellig and Prioritaet are compared as text, so
            // empty due dates sort ahead of filled ones and priorities sort alphabetically.
            cmd.CommandText = @"SELECT Id, Titel, Notiz, Faellig, Prioritaet, Erledigt
                                FROM Aufgaben ORDER BY Erledigt, Faellig, Prioritaet";

            _alleAufgaben = new List<Aufgabe>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                _alleAufgaben.Add(new Aufgabe
                {
                    Id         = r.GetInt32(0),
                    Titel      = r.IsDBNull(1) ? "" : r.GetString(1),
                    Notiz      = r.IsDBNull(2) ? "" : r.GetString(2),
                    Faellig    = r.IsDBNull(3) ? "" : r.GetString(3),
                    Prioritaet = r.IsDBNull(4) ? "Normal" : r.GetString(4),
                    Erledigt   = r.GetInt32(5) == 1
                });
            }

            // Refreshes the view so the current filter choice applies to the freshly loaded list.
            AufgabenFiltern();
        }

        private void AufgabenFiltern()
        {
            // Returns early while InitializeComponent is still running and the list control does
            // not exist yet.
            if (AufgabenListe == null) return;
            // The filter is matched by the ComboBoxItem's visible text, so renaming an item in the
            // XAML requires changing the strings below too.
            var filter = (CmbAufgabenFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle";
            var gefiltert = _alleAufgaben.Where(a =>
                filter == "Alle" ||
                (filter == "Offen"   && !a.Erledigt) ||
                (filter == "Erledigt" && a.Erledigt)
            ).ToList();
            AufgabenListe.ItemsSource = gefiltert;
        }

        private void CmbAufgabenFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { if (!_geladen) return; AufgabenFiltern(); }

        private void BtnNeueAufgabe_Click(object sender, RoutedEventArgs e)
        {
            // A null argument opens the window for a new task; the list is reloaded only if the
            // dialog reports success.
            var win = new AufgabeBearbeitenWindow(null);
            if (win.ShowDialog() == true) AufgabenLaden();
        }

        private void BtnAufgabeErledigt_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button's Tag is bound to the whole row item in the DataTemplate, which is how
            // the handler knows which task was clicked.
            var aufgabe = btn?.Tag as Aufgabe;
            if (aufgabe == null) return;

            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // Only ever marks a task done; nothing here sets Erledigt back to 0.
            cmd.CommandText = "UPDATE Aufgaben SET Erledigt=1 WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", aufgabe.Id);
            cmd.ExecuteNonQuery();
            // Reloading re-sorts, so the completed task moves below the open ones.
            AufgabenLaden();
        }

        private void BtnAufgabeLoeschen_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var aufgabe = btn?.Tag as Aufgabe;
            if (aufgabe == null) return;
            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show($"Aufgabe '{aufgabe.Titel}' löschen?", "Löschen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM Aufgaben WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", aufgabe.Id);
            cmd.ExecuteNonQuery();
            AufgabenLaden();
        }

        // ── KALENDER ─────────────────────────────────────────────────────────

        private void TermineLaden()
        {
            // The month becomes a "yyyy-MM" prefix; with the "%" appended, LIKE matches every
            // Datum string that begins with that year and month, so only dates stored in ISO order
            // are found.
            var monatStr = _aktuellerMonat.ToString("yyyy-MM");
            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT Id, Titel, Datum, Uhrzeit, Notiz FROM Termine WHERE Datum LIKE $m";
            cmd.Parameters.AddWithValue("$m", monatStr + "%");

            // Replaced on each call, so it only ever holds the shown month's appointments.
            _alleTermine = new List<Termin>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                _alleTermine.Add(new Termin
                {
                    Id      = r.GetInt32(0),
                    Titel   = r.IsDBNull(1) ? "" : r.GetString(1),
                    Datum   = r.IsDBNull(2) ? "" : r.GetString(2),
                    Uhrzeit = r.IsDBNull(3) ? "" : r.GetString(3),
                    Notiz   = r.IsDBNull(4) ? "" : r.GetString(4)
                });
        }

        private void KalenderAufbauen()
        {
            // Returns early if called before the grid exists.
            if (KalenderGrid == null) return;
            TermineLaden();
            TxtMonatJahr.Text = _aktuellerMonat.ToString("MMMM yyyy",
                new System.Globalization.CultureInfo("de-DE"));

            // The grid is rebuilt from scratch each time, which also drops the old click handlers
            // with their cells.
            KalenderGrid.Children.Clear();

            // Erster Wochentag des Monats
            int startWeekday = (int)_aktuellerMonat.DayOfWeek; // So=0...Sa=6
            // DayOfWeek counts Sunday as 0, but the header row starts on Monday; mapping Sunday to
            // 7 and then subtracting 1 gives Monday 0 through Sunday 6. A month whose first day is
            // a Sunday gets 6 empty cells, one starting on a Wednesday gets 2.
            if (startWeekday == 0) startWeekday = 7; // Mo=1...So=7
            startWeekday--; // 0-basiert

            // Placing the leading empty cells first makes UniformGrid, filling seven columns row
            // by row, put each day under the right weekday.
            int tage = DateTime.DaysInMonth(_aktuellerMonat.Year, _aktuellerMonat.Month);

            // Leere Felder am Anfang
            for (int i = 0; i < startWeekday; i++)
                KalenderGrid.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(22, 33, 62)),
                    Margin = new Thickness(2),
                    MinHeight = 60
                });

            for (int tag = 1; tag <= tage; tag++)
            {
                var datum = new DateTime(_aktuellerMonat.Year, _aktuellerMonat.Month, tag);
                // Each stored Datum is parsed with the current culture and compared by date only,
                // so any time part in the string does not matter; strings that fail to parse are
                // never shown.
                var termineTag = _alleTermine.Where(t =>
                    DateTime.TryParse(t.Datum, out DateTime d) && d.Date == datum.Date).ToList();

                // Today's cell gets a different background so it stands out.
                var istHeute = datum.Date == DateTime.Today;
                var zelle = new Border
                {
                    Background = new SolidColorBrush(istHeute
                        ? Color.FromRgb(233, 69, 96)
                        : Color.FromRgb(15, 52, 96)),
                    Margin = new Thickness(2),
                    Padding = new Thickness(4),
                    MinHeight = 60,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = tag.ToString(),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 13
                });

                // At most three appointments are listed per day; any further ones for that day are
                // not shown in the cell.
                foreach (var t in termineTag.Take(3))
                    panel.Children.Add(new TextBlock
                    {
                        Text = "• " + t.Titel,
                        Foreground = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
                        FontSize = 10,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                zelle.Child = panel;
                // The for loop's variable is shared across iterations, so without this copy every
                // handler would see the value after the loop ends, one past the last day.
                var tagKopie = tag;
                zelle.MouseLeftButtonDown += (s, e2) => KalenderTagKlick(tagKopie);
                KalenderGrid.Children.Add(zelle);
            }
        }

        private void KalenderTagKlick(int tag)
        {
            // The clicked day within the shown month becomes the preset date of a new appointment.
            var datum = new DateTime(_aktuellerMonat.Year, _aktuellerMonat.Month, tag);
            var win = new TerminBearbeitenWindow(datum, null);
            // The calendar is rebuilt only when the dialog reports success.
            if (win.ShowDialog() == true) KalenderAufbauen();
        }

        private void BtnMonatZurueck_Click(object sender, RoutedEventArgs e)
        { _aktuellerMonat = _aktuellerMonat.AddMonths(-1); KalenderAufbauen(); }

        private void BtnMonatVor_Click(object sender, RoutedEventArgs e)
        { _aktuellerMonat = _aktuellerMonat.AddMonths(1); KalenderAufbauen(); }

        private void BtnNeuerTermin_Click(object sender, RoutedEventArgs e)
        {
            // Unlike a day click, this always presets today, whatever month is shown.
            var win = new TerminBearbeitenWindow(DateTime.Today, null);
            if (win.ShowDialog() == true) KalenderAufbauen();
        }

        // ── BRIEFE ───────────────────────────────────────────────────────────

        private void BriefeLaden()
        {
            if (BriefeListe == null) return;
            // Null-conditional access because the TextBox may not exist yet during
            // InitializeComponent.
            var suchTerm = TxtBriefSuche?.Text?.Trim() ?? "";

            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // Templates (IstVorlage 1) are excluded; an empty search term makes the $s = '' test
            // true so all letters match, otherwise the term is matched anywhere in subject, first
            // or last name. SQLite's LIKE ignores case only for ASCII letters.
            cmd.CommandText = @"SELECT Id, Betreff, EmpAnrede, EmpVorname, EmpNachname,
                                EmpStrasse, EmpPlz, EmpOrt, Inhalt, ErstelltAm,
                                MitgliedId, IstVorlage, Status, ErstelltVon, EmpEmail
                                FROM Briefe
                                WHERE IstVorlage = 0
                                AND ($s = '' OR Betreff LIKE $like OR EmpNachname LIKE $like OR EmpVorname LIKE $like)
                                ORDER BY ErstelltAm DESC";
            cmd.Parameters.AddWithValue("$s", suchTerm);
            // Wildcards are added here rather than in the SQL, so a term containing % or _ also
            // acts as a wildcard.
            cmd.Parameters.AddWithValue("$like", $"%{suchTerm}%");

            var liste = new List<Brief>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                liste.Add(new Brief
                {
                    Id = r.GetInt32(0),
                    Betreff = r.IsDBNull(1) ? "" : r.GetString(1),
                    EmpAnrede = r.IsDBNull(2) ? "" : r.GetString(2),
                    EmpVorname = r.IsDBNull(3) ? "" : r.GetString(3),
                    EmpNachname = r.IsDBNull(4) ? "" : r.GetString(4),
                    EmpStrasse = r.IsDBNull(5) ? "" : r.GetString(5),
                    EmpPlz = r.IsDBNull(6) ? "" : r.GetString(6),
                    EmpOrt = r.IsDBNull(7) ? "" : r.GetString(7),
                    Inhalt = r.IsDBNull(8) ? "" : r.GetString(8),
                    ErstelltAm = r.IsDBNull(9) ? "" : r.GetString(9),
                    MitgliedId = r.IsDBNull(10) ? 0 : r.GetInt32(10),
                    IstVorlage = !r.IsDBNull(11) && r.GetInt32(11) == 1,
                    Status = r.IsDBNull(12) || string.IsNullOrEmpty(r.GetString(12)) ? "Entwurf" : r.GetString(12),
                    ErstelltVon = r.IsDBNull(13) ? "" : r.GetString(13),
                    EmpEmail = r.IsDBNull(14) ? "" : r.GetString(14)
                });
            }
            // Replacing ItemsSource creates new Brief objects, so the previous selection is lost;
            // `_aktuellerBrief` keeps the old object, whose Id still identifies the row.
            BriefeListe.ItemsSource = liste;
        }

        private void VorlagenLaden()
        {
            if (CmbVorlage == null) return;
            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // Only Id, subject and content are read; the other Brief fields stay at their defaults
            // because loading a template copies just these two.
            cmd.CommandText = "SELECT Id, Betreff, Inhalt FROM Briefe WHERE IstVorlage = 1 ORDER BY Betreff";
            var liste = new List<Brief>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                liste.Add(new Brief
                {
                    Id = r.GetInt32(0),
                    Betreff = r.IsDBNull(1) ? "" : r.GetString(1),
                    Inhalt = r.IsDBNull(2) ? "" : r.GetString(2)
                });

            CmbVorlage.ItemsSource = liste;
            if (liste.Count == 0) CmbVorlage.Text = "(keine Vorlagen vorhanden)";
        }

        private void TxtBriefSuche_TextChanged(object sender, TextChangedEventArgs e)
        { if (!_geladen) return; BriefeLaden(); }

        /// <summary>
        /// Fills the whole editing form from a letter, or clears it all for null, and keeps the
        /// member-link label in step with `_aktuellerMitgliedId`.
        /// </summary>
        private void EmpfaengerFelder(Brief? b)
        {
            if (b != null)
            {
                // Anrede and status are stored as the ComboBoxItem text, so they are restored by
                // matching that text.
                SetComboBox(CmbAnrede, b.EmpAnrede);
                TxtEmpVorname.Text = b.EmpVorname;
                TxtEmpNachname.Text = b.EmpNachname;
                TxtEmpStrasse.Text = b.EmpStrasse;
                TxtEmpPlz.Text = b.EmpPlz;
                TxtEmpOrt.Text = b.EmpOrt;
                TxtEmpEmail.Text = b.EmpEmail;
                TxtBriefBetreff.Text = b.Betreff;
                TxtBriefInhalt.Text = b.Inhalt;
                SetComboBox(CmbBriefStatus, b.Status);
                _aktuellerMitgliedId = b.MitgliedId;
            }
            else
            {
                CmbAnrede.SelectedIndex = 0;
                TxtEmpVorname.Text = "";
                TxtEmpNachname.Text = "";
                TxtEmpStrasse.Text = "";
                TxtEmpPlz.Text = "";
                TxtEmpOrt.Text = "";
                TxtEmpEmail.Text = "";
                TxtBriefBetreff.Text = "";
                TxtBriefInhalt.Text = "";
                CmbBriefStatus.SelectedIndex = 0;
                _aktuellerMitgliedId = 0;
            }
            TxtMitgliedVerknuepft.Text = _aktuellerMitgliedId > 0
                ? $"✓ verknüpft mit Mitglied #{_aktuellerMitgliedId}"
                : "kein Mitglied verknüpft";
        }

        /// <summary>
        /// Selects the item whose Content text equals the value; with no match, including a
        /// template's "Vorlage" status, the first item is chosen, so an unknown status shows as
        /// "Entwurf".
        /// </summary>
        private void SetComboBox(ComboBox cmb, string wert)
        {
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                if (cmb.Items[i] is ComboBoxItem item && item.Content?.ToString() == wert)
                { cmb.SelectedIndex = i; return; }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        private void BriefeListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also hit when the selection is cleared, for example after BriefeLaden replaces the
            // items; the form and `_aktuellerBrief` are then left as they are.
            if (BriefeListe.SelectedItem is not Brief b) return;
            _aktuellerBrief = b;
            EmpfaengerFelder(b);
        }

        private void BtnNeuerBrief_Click(object sender, RoutedEventArgs e)
        {
            _aktuellerBrief = null;
            // Clearing the selection raises SelectionChanged, which returns early for null, so the
            // form must be reset explicitly in the next line.
            BriefeListe.SelectedItem = null;
            EmpfaengerFelder(null);
            TxtBriefBetreff.Focus();
        }

        private void BtnEmpfaengerMitglied_Click(object sender, RoutedEventArgs e)
        {
            var win = new MitgliedSucheWindow();
            // Both the dialog result and a chosen member are required; cancelling leaves the form
            // unchanged.
            if (win.ShowDialog() == true && win.GewaehltesMitglied != null)
            {
                // Adressat über die projektweit einheitliche Logik ermitteln
                var adr = AdressatHelper.ErmittleAdressat(win.GewaehltesMitglied);

                SetComboBox(CmbAnrede, adr.Anrede);
                TxtEmpVorname.Text = adr.Vorname;
                TxtEmpNachname.Text = adr.Nachname;
                TxtEmpStrasse.Text = adr.Strasse;
                TxtEmpPlz.Text = adr.Plz;
                TxtEmpOrt.Text = adr.Ort;
                TxtEmpEmail.Text = adr.Email;

                // The link is the member's Id, not the addressee's, even when the helper returns
                // someone else's name and address.
                _aktuellerMitgliedId = win.GewaehltesMitglied.Id;
                TxtMitgliedVerknuepft.Text = $"✓ verknüpft mit Mitglied #{_aktuellerMitgliedId}";
            }
        }

        /// <summary>
        /// Clears only the recipient and the member link; subject, content and status stay.
        /// </summary>
        private void BtnEmpfaengerLeeren_Click(object sender, RoutedEventArgs e)
        {
            CmbAnrede.SelectedIndex = 0;
            TxtEmpVorname.Text = "";
            TxtEmpNachname.Text = "";
            TxtEmpStrasse.Text = "";
            TxtEmpPlz.Text = "";
            TxtEmpOrt.Text = "";
            TxtEmpEmail.Text = "";

            _aktuellerMitgliedId = 0;
            TxtMitgliedVerknuepft.Text = "kein Mitglied verknüpft";
        }

        private void BtnVorlageLaden_Click(object sender, RoutedEventArgs e)
        {
            // Items are the Brief objects built in VorlagenLaden, so the cast fails only when
            // nothing is selected.
            var vorlage = CmbVorlage.SelectedItem as Brief;
            if (vorlage == null)
            {
                MessageBox.Show("Bitte zuerst eine Vorlage auswählen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Overwrites subject and content but keeps the recipient and `_aktuellerBrief`, so
            // saving afterwards updates the selected letter rather than creating a new one.
            TxtBriefBetreff.Text = vorlage.Betreff;
            TxtBriefInhalt.Text = vorlage.Inhalt;
        }

        private void BtnAlsVorlageSpeichern_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are required here, whereas a normal save needs only a subject.
            if (string.IsNullOrWhiteSpace(TxtBriefBetreff.Text) ||
                string.IsNullOrWhiteSpace(TxtBriefInhalt.Text))
            {
                MessageBox.Show("Betreff und Inhalt dürfen nicht leer sein.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // Always inserts a new row, so saving the same text twice gives two templates;
            // recipient and member columns take their table defaults and the letter being edited
            // is not saved.
            cmd.CommandText = @"INSERT INTO Briefe (Betreff, Inhalt, IstVorlage, Status, ErstelltVon)
                                VALUES ($b, $i, 1, 'Vorlage', $ev)";
            cmd.Parameters.AddWithValue("$b", TxtBriefBetreff.Text.Trim());
            cmd.Parameters.AddWithValue("$i", TxtBriefInhalt.Text.Trim());
            cmd.Parameters.AddWithValue("$ev", App.AktuellerBenutzer ?? "");
            cmd.ExecuteNonQuery();
            // Refreshing the ComboBox makes the new template selectable at once.
            VorlagenLaden();
            MessageBox.Show("Als Vorlage gespeichert. Sie erscheint jetzt in der Vorlagen-Auswahl.",
                "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnPlatzhalterErsetzen_Click(object sender, RoutedEventArgs e)
        {
            // The first Anrede item is empty, so {{anrede}} becomes an empty string when no
            // salutation is chosen.
            var anrede = (CmbAnrede.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            // Placeholders must match exactly in lower case. The address parts are joined as
            // "street, postcode town" and then stripped of spaces and commas at both ends, so with
            // only the town filled ",  town" becomes "town" and with all three empty the result is
            // empty.
            var inhalt = TxtBriefInhalt.Text
                .Replace("{{vorname}}", TxtEmpVorname.Text)
                .Replace("{{nachname}}", TxtEmpNachname.Text)
                .Replace("{{anrede}}", anrede)
                .Replace("{{anschrift}}", $"{TxtEmpStrasse.Text}, {TxtEmpPlz.Text} {TxtEmpOrt.Text}".Trim(' ', ','))
                .Replace("{{datum}}", DateTime.Now.ToString("dd.MM.yyyy"));
            // The placeholders are gone from the text afterwards, so using another recipient
            // requires loading the template again.
            TxtBriefInhalt.Text = inhalt;
        }

        /// <summary>
        /// Shared by the Save button and the mail sender; returns false only when the subject is
        /// blank, and database errors are not caught here.
        /// </summary>
        private bool BriefSpeichernInternal()
        {
            if (string.IsNullOrWhiteSpace(TxtBriefBetreff.Text))
            {
                MessageBox.Show("Bitte einen Betreff eingeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            var anrede = (CmbAnrede.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            // Stored as the selected item's text, which is what SetComboBox matches when the
            // letter is loaded again.
            var status = (CmbBriefStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Entwurf";

            if (_aktuellerBrief == null)
            {
                cmd.CommandText = @"INSERT INTO Briefe
                    (Betreff, EmpAnrede, EmpVorname, EmpNachname, EmpStrasse, EmpPlz, EmpOrt, EmpEmail, Inhalt,
                     MitgliedId, IstVorlage, Status, ErstelltVon)
                    VALUES ($b, $ea, $evn, $enn, $est, $eplz, $eot, $eem, $i, $mid, 0, $st, $ev)";
                // The creator is set only on insert; the UPDATE does not touch ErstelltVon, so it
                // keeps the user who first saved the letter.
                cmd.Parameters.AddWithValue("$ev", App.AktuellerBenutzer ?? "");
            }
            else
            {
                cmd.CommandText = @"UPDATE Briefe SET
                    Betreff=$b, EmpAnrede=$ea, EmpVorname=$evn, EmpNachname=$enn,
                    EmpStrasse=$est, EmpPlz=$eplz, EmpOrt=$eot, EmpEmail=$eem, Inhalt=$i,
                    MitgliedId=$mid, Status=$st
                    WHERE Id=$id";
                // The row is found by Id, so this still works after BriefeLaden has replaced the
                // list objects.
                cmd.Parameters.AddWithValue("$id", _aktuellerBrief.Id);
            }

            // Parameters are named, so adding them after the branch serves both the INSERT and the
            // UPDATE text.
            cmd.Parameters.AddWithValue("$b", TxtBriefBetreff.Text.Trim());
            cmd.Parameters.AddWithValue("$ea", anrede);
            cmd.Parameters.AddWithValue("$evn", TxtEmpVorname.Text.Trim());
            cmd.Parameters.AddWithValue("$enn", TxtEmpNachname.Text.Trim());
            cmd.Parameters.AddWithValue("$est", TxtEmpStrasse.Text.Trim());
            cmd.Parameters.AddWithValue("$eplz", TxtEmpPlz.Text.Trim());
            cmd.Parameters.AddWithValue("$eot", TxtEmpOrt.Text.Trim());
            cmd.Parameters.AddWithValue("$eem", TxtEmpEmail.Text.Trim());
            // The content is trimmed before storing, so leading and trailing blank lines are not
            // kept.
            cmd.Parameters.AddWithValue("$i", TxtBriefInhalt.Text.Trim());
            cmd.Parameters.AddWithValue("$mid", _aktuellerMitgliedId);
            cmd.Parameters.AddWithValue("$st", status);

            cmd.ExecuteNonQuery();
            // A new row becomes the current letter, so further saves, mails and prints update it.
            if (_aktuellerBrief == null)
            {
                var idCmd = con.CreateCommand();
                idCmd.CommandText = "SELECT last_insert_rowid()";
                _aktuellerBrief = new Brief { Id = Convert.ToInt32(idCmd.ExecuteScalar()), Betreff = TxtBriefBetreff.Text.Trim() };
            }
            // Reloading makes the saved state, including a newly inserted row, appear in the list.
            BriefeLaden();
            return true;
        }

        private void BtnBriefMailSenden_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtBriefInhalt.Text))
            {
                MessageBox.Show("Bitte zuerst einen Inhalt eingeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // E-Mail-Adresse aus dem Feld des Empfängers holen (wird beim
            // Zuweisen aus dem Mitglied befüllt)
            var empfaenger = TxtEmpEmail.Text.Trim();
            // Takes the first address-shaped substring, so surrounding text such as a display name
            // is dropped and only the matched part is used as recipient.
            var match = Regex.Match(empfaenger, @"[\w._%+\-]+@[\w.\-]+\.[a-zA-Z]{2,}");
            if (!match.Success)
            {
                MessageBox.Show("Beim Empfänger ist keine gültige E-Mail-Adresse hinterlegt.",
                    "Keine E-Mail-Adresse", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            empfaenger = match.Value;

            // The SMTP settings come from DatenbankService; sending is refused while they are
            // marked as not configured.
            var smtp = DatenbankService.SmtpEinstellungenLaden();
            if (!smtp.Konfiguriert)
            {
                MessageBox.Show("SMTP nicht konfiguriert. Bitte unter Schulprofil → E-Mail einrichten.",
                    "SMTP fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Brief per Mail an {empfaenger} senden?", "Per Mail senden",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                // SSL is always switched on, whatever port is configured.
                using var client = new SmtpClient(smtp.Server, smtp.Port)
                {
                    EnableSsl = true,
                    Credentials = new NetworkCredential(smtp.User, smtp.Passwort)
                };

                // Plain text with UTF-8 subject and body, so umlauts come through; the subject is
                // trimmed while the body is sent exactly as typed.
                var mail = new MailMessage
                {
                    From = new MailAddress(smtp.AbsenderMail, smtp.AbsenderName),
                    Subject = TxtBriefBetreff.Text.Trim(),
                    Body = TxtBriefInhalt.Text,
                    IsBodyHtml = false,
                    SubjectEncoding = Encoding.UTF8,
                    BodyEncoding = Encoding.UTF8
                };
                mail.To.Add(empfaenger);

                // Send blocks the UI thread until the server answers or throws.
                client.Send(mail);

                // Status des Briefs auf "Versendet" setzen
                SetComboBox(CmbBriefStatus, "Versendet");
                BriefSpeichernInternal();

                MessageBox.Show($"Wurde per Mail an {empfaenger} versendet.",
                    "Gesendet", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Mail konnte nicht gesendet werden: {ex.Message}",
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBriefSpeichern_Click(object sender, RoutedEventArgs e)
        {
            // On a failed check the helper has already shown its warning, so nothing more is shown
            // here.
            if (!BriefSpeichernInternal()) return;
            MessageBox.Show("Brief gespeichert.", "Gespeichert",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnBriefDrucken_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtBriefInhalt.Text))
            {
                MessageBox.Show("Bitte zuerst einen Inhalt eingeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Schulprofil laden
            string schulname = "", schulStr = "", schulOrtStr = "", schulTel = "", schulEmail = "";
            using (var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
            {
                con.Open();
                var cmd = con.CreateCommand();
                // Reads the single school profile row with Id 1; if it is absent every header
                // value stays empty.
                cmd.CommandText = "SELECT Schulname, Strasse, Plz, Ort, Telefon, Email FROM Schulprofil WHERE Id=1";
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    schulname   = r.IsDBNull(0) ? "" : r.GetString(0);
                    schulStr    = r.IsDBNull(1) ? "" : r.GetString(1);
                    // Postcode and town are joined with a space and trimmed, so a missing part
                    // leaves no stray space.
                    schulOrtStr = ((r.IsDBNull(2) ? "" : r.GetString(2)) + " " + (r.IsDBNull(3) ? "" : r.GetString(3))).Trim();
                    schulTel    = r.IsDBNull(4) ? "" : r.GetString(4);
                    schulEmail  = r.IsDBNull(5) ? "" : r.GetString(5);
                }
            }

            var anrede = (CmbAnrede.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            var empAnsprache = $"{(anrede is "Herr" or "Frau" ? anrede : "")} {TxtEmpVorname.Text} {TxtEmpNachname.Text}".Trim();

            // PDF erstellen
            var pdfPfad = Path.Combine(Path.GetTempPath(), $"brief_{DateTime.Now.Ticks}.pdf");
            // A4 with margins of left 60, right 60, top 70 and bottom 60 points, in iTextSharp's
            // constructor order.
            var doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 60, 60, 70, 60);
            using (var stream = new FileStream(pdfPfad, FileMode.Create))
            {
                // The writer has to be attached before Open so that the content added afterwards
                // is written into the file.
                PdfWriter.GetInstance(doc, stream);
                doc.Open();

                var kleinFont  = FontFactory.GetFont("Arial", 9);
                var absFont    = FontFactory.GetFont("Arial", 14, iTextSharp.text.Font.BOLD);
                var empFont    = FontFactory.GetFont("Arial", 11, iTextSharp.text.Font.BOLD);
                var textFont   = FontFactory.GetFont("Arial", 11);

                // Schulkopf als Absender
                var kopf = new iTextSharp.text.Paragraph();
                kopf.Add(new Chunk($"{schulname}\n", absFont));
                kopf.Add(new Chunk($"{schulStr} · {schulOrtStr}\nTel: {schulTel} · {schulEmail}", kleinFont));
                doc.Add(kopf);
                // A paragraph holding one space acts as a blank line between blocks.
                doc.Add(new iTextSharp.text.Paragraph(" "));

                // Datum rechts
                var datum = new iTextSharp.text.Paragraph(DateTime.Now.ToString("dd.MM.yyyy"), kleinFont)
                    { Alignment = Element.ALIGN_RIGHT };
                doc.Add(datum);
                doc.Add(new iTextSharp.text.Paragraph(" "));

                // Empfänger
                var empBlock = new iTextSharp.text.Paragraph();
                empBlock.Add(new Chunk($"{empAnsprache}\n", textFont));
                empBlock.Add(new Chunk($"{TxtEmpStrasse.Text}\n{TxtEmpPlz.Text} {TxtEmpOrt.Text}", textFont));
                doc.Add(empBlock);
                doc.Add(new iTextSharp.text.Paragraph(" "));
                doc.Add(new iTextSharp.text.Paragraph(" "));

                // Betreff
                doc.Add(new iTextSharp.text.Paragraph($"Betreff: {TxtBriefBetreff.Text}", empFont));
                doc.Add(new iTextSharp.text.Paragraph(" "));

                // Inhalt
                var inhaltZeilen = TxtBriefInhalt.Text.Split('\n');
                foreach (var zeile in inhaltZeilen)
                    doc.Add(new iTextSharp.text.Paragraph(zeile, textFont) { SpacingAfter = 4 });

                // Closing the document writes out the PDF before the stream's using block ends, so
                // the file is complete when it is opened below.
                doc.Close();
            }

            // PDF öffnen
            var psi = new ProcessStartInfo(pdfPfad) { UseShellExecute = true };
            // UseShellExecute opens the file with the system's default PDF application, from where
            // it is printed.
            Process.Start(psi);

            // Status auf "Gedruckt" setzen
            if (_aktuellerBrief != null)
            {
                using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                con.Open();
                var cmd = con.CreateCommand();
                // Updates just the status column, so other unsaved edits in the form are not
                // written by printing.
                cmd.CommandText = "UPDATE Briefe SET Status='Gedruckt' WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", _aktuellerBrief.Id);
                cmd.ExecuteNonQuery();
                BriefeLaden();
                // Runs after the reload so the form's status ComboBox matches the stored value.
                SetComboBox(CmbBriefStatus, "Gedruckt");
            }
        }

        private void BtnBriefLoeschen_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected or saved letter the button does nothing.
            if (_aktuellerBrief == null) return;
            if (MessageBox.Show($"Brief '{_aktuellerBrief.Betreff}' löschen?", "Löschen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            using var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM Briefe WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", _aktuellerBrief.Id);
            cmd.ExecuteNonQuery();
            // The form is cleared and the reference dropped so the next save inserts instead of
            // updating the deleted Id.
            _aktuellerBrief = null;
            EmpfaengerFelder(null);
            BriefeLaden();
        }
    }
}
