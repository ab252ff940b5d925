/*
 * Fills the dashboard control from the SQLite database and handles its buttons and double-clicks.
 * DatenLaden runs on Loaded and again whenever ImapService reports a new request. It sets the
 * greeting, shows the admin panel and fee figures only for the Admin role, then refreshes the
 * trial-lesson lists and today's courses. Each loader catches its own errors, so one failing query
 * leaves the other lists filled. Today's courses stay in _kurse, so trainer assignment can find a
 * course by a button's Tag, rewrite that day's assignment and update the bound collection in
 * place. Double-clicking an unpaid fee row inserts a reminder letter draft and switches the main
 * window to the office view with that letter's id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.Windows.Threading;

namespace SifuOrga
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Today's courses as last built by HeutigeKurseLaden; BtnTrainerEintragen_Click looks
        /// courses up here by KursId, so it must be reloaded before ids from a new day can be
        /// found.
        /// </summary>
        private List<DashboardKurs> _kurse = new();
        private bool _ladeVorgang = false;

        public DashboardView()
        {
            InitializeComponent();
            Loaded += DashboardView_Loaded;
            // The handler may run on any thread, so Dispatcher.Invoke moves the reload and the
            // message box onto the UI thread that owns the controls.
            Action<string> neueAnfrage = (name) => Dispatcher.Invoke(() =>
            {
                DatenLaden();
                MessageBox.Show($"Neue Probetraining-Anfrage von:\n{name}", "Neue Online-Anfrage 🥋",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            });
            // Unsubscribed when the view leaves the window, so each new request shows one box.
            ImapService.NeueAnfrageEingegangen += neueAnfrage;
            Unloaded += (_, _) => ImapService.NeueAnfrageEingegangen -= neueAnfrage;
        }

        private void DashboardView_Loaded(object sender, RoutedEventArgs e) => DatenLaden();

        private void DatenLaden()
        {
            var rolle = App.AktuelleRolle;
            // Hour thresholds: 0–11 gives morning, 12–17 day, 18–23 evening, so 17:59 still greets
            // with "Guten Tag".
            var begr = DateTime.Now.Hour < 12 ? "Guten Morgen" : DateTime.Now.Hour < 18 ? "Guten Tag" : "Guten Abend";
            TxtBegruessung.Text = $"{begr}!";
            // Formatted with de-DE explicitly, so weekday and month names are German whatever the
            // machine's culture is.
            TxtDatum.Text = DateTime.Now.ToString("dddd, dd. MMMM yyyy", new System.Globalization.CultureInfo("de-DE"));

            // Other roles skip the admin queries entirely, and the panel keeps whatever visibility
            // the markup gives it.
            if (rolle == "Admin") { PnlAdmin.Visibility = Visibility.Visible; AdminDatenLaden(); }

            OffeneAnfragenLaden();
            KommendeProbetrainingLaden();
            ProbetrainingHeuteLaden();
            ProbetrainingUnbewertetLaden();
            HeutigeKurseLaden();
        }

        private void OffeneAnfragenLaden()
        {
            try
            {
                // Any load error is swallowed by the catch below, which leaves the list showing
                // its previous contents.
                var anfragen = DatenbankService.InteressentenLaden("", "neu", "Alle");
                if (OffeneAnfragen == null) return;
                if (anfragen.Count > 0)
                {
                    // When there are no requests, ItemsSource is set to null rather than an empty
                    // list, and the placeholder text is shown in its place; the other loaders
                    // follow the same pattern.
                    OffeneAnfragen.ItemsSource = anfragen;
                    TxtKeineAnfragen.Visibility = Visibility.Collapsed;
                }
                else
                {
                    OffeneAnfragen.ItemsSource = null;
                    TxtKeineAnfragen.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        private void KommendeProbetrainingLaden()
        {
            try
            {
                var liste = new List<InteressentProbetraining>();
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
                    $"Data Source={DatenbankService.DbPfad}");
                conn.Open();
                var cmd = conn.CreateCommand();
                // Only trials strictly after today's local date are listed, because today's trials
                // have their own list. Datum is compared as text, so it must be stored as
                // yyyy-MM-dd to sort and compare correctly. At most ten are shown, earliest first.
                cmd.CommandText = @"SELECT p.Id, p.InteressentId, p.Nummer, p.Datum, p.Zeit,
                    p.KursId, p.KursName, p.Status, p.Notiz,
                    i.Vorname, i.Nachname, i.Typ
                    FROM InteressentenProbetraining p
                    JOIN Interessenten i ON i.Id = p.InteressentId
                    WHERE p.Datum > date('now','localtime')
                    AND p.Status IN ('geplant','bestaetigt')
                    ORDER BY p.Datum, p.Zeit
                    LIMIT 10";
                using var r = cmd.ExecuteReader();
                // Columns 0–2 are read without null checks and must never be NULL. The others fall
                // back to empty text or 0, and a missing Status counts as "geplant".
                while (r.Read())
                    liste.Add(new InteressentProbetraining
                    {
                        Id = r.GetInt32(0), InteressentId = r.GetInt32(1), Nummer = r.GetInt32(2),
                        Datum = r.IsDBNull(3) ? "" : r.GetString(3),
                        Zeit = r.IsDBNull(4) ? "" : r.GetString(4),
                        KursId = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                        KursName = r.IsDBNull(6) ? "" : r.GetString(6),
                        Status = r.IsDBNull(7) ? "geplant" : r.GetString(7),
                        Notiz = r.IsDBNull(8) ? "" : r.GetString(8),
                        InteressentVorname = r.IsDBNull(9) ? "" : r.GetString(9),
                        InteressentNachname = r.IsDBNull(10) ? "" : r.GetString(10),
                        InteressentTyp = r.IsDBNull(11) ? "" : r.GetString(11),
                    });
                // The reader is fully consumed before this point; the control checks only guard
                // the UI update.
                if (KommendeProbetrainings == null) return;
                KommendeProbetrainings.ItemsSource = liste.Count > 0 ? liste : null;
                TxtKeineKommendeProbe.Visibility = liste.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private void ProbetrainingHeuteLaden()
        {
            try
            {
                var heute = DatenbankService.ProbetrainingHeute();
                if (ProbetrainingHeute != null)
                {
                    ProbetrainingHeute.ItemsSource = heute.Count > 0 ? heute : null;
                    if (TxtKeineProbetrainings != null)
                        TxtKeineProbetrainings.Visibility = heute.Count == 0
                            ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void ProbetrainingUnbewertetLaden()
        {
            try
            {
                var liste = DatenbankService.ProbetrainingUnbewertet();
                if (ProbetrainingUnbewertetListe == null) return;
                ProbetrainingUnbewertetListe.ItemsSource = liste.Count > 0 ? liste : null;
                if (TxtKeineUnbewertet != null)
                    TxtKeineUnbewertet.Visibility = liste.Count == 0
                        ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private void BtnProbeBewerten_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the trial's id as an int; any other Tag type makes the
            // click do nothing.
            if (sender is not Button btn || btn.Tag is not int probetrainingId) return;
            // The unrated list is queried again and searched by id. A trial that was rated
            // elsewhere in the meantime is no longer found, and nothing opens.
            var probe = DatenbankService.ProbetrainingUnbewertet().FirstOrDefault(p => p.Id == probetrainingId);
            if (probe == null) return;
            var w = new ProbetrainingBewertenWindow(probe) { Owner = Window.GetWindow(this) };
            // Only a dialog closed with true triggers a reload; cancelling leaves the list
            // unchanged.
            if (w.ShowDialog() == true)
                ProbetrainingUnbewertetLaden();
        }

        private async void BtnImapAbrufen_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the fetch is awaited, so a second click cannot start
            // an overlapping fetch.
            BtnImapAbrufen.IsEnabled = false;
            BtnImapAbrufen.Content   = "↺ Abrufe läuft...";
            try
            {
                await ImapService.AbrufenAsync();
            }
            catch (Exception ex)
            {
                // Errors from the fetch are shown to the user, and the finally block still runs
                // afterwards.
                MessageBox.Show($"IMAP-Fehler: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnImapAbrufen.IsEnabled = true;
                BtnImapAbrufen.Content   = "↺ Jetzt abrufen";
                // The four request and trial lists are reloaded even after a failed fetch; today's
                // courses and the admin figures are not.
                OffeneAnfragenLaden();
                KommendeProbetrainingLaden();
                ProbetrainingHeuteLaden();
                ProbetrainingUnbewertetLaden();
                TxtAbrufFertig.Visibility = Visibility.Visible;
                // The timer stops itself in its first tick, so the "done" notice hides once after
                // three seconds.
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                t.Tick += (s,_) => { TxtAbrufFertig.Visibility=Visibility.Collapsed; t.Stop(); };
                t.Start();
            }
        }

        private void AdminDatenLaden()
        {
            try
            {
                // Only members whose Status is "aktiv" and who have a non-empty VPreis are counted
                // and billed.
                var alleAktiv = DatenbankService.MitgliederLaden("", "aktiv", "Alle")
                    .Where(m => m.Status == "aktiv" && !string.IsNullOrEmpty(m.VPreis)).ToList();
                TxtAktiveMitglieder.Text = alleAktiv.Count.ToString();
                var gesamtBeitrag = alleAktiv.Sum(m =>
                {
                    // A comma is turned into a dot before invariant parsing, so "49,90" becomes
                    // 49.9. Text that fails to parse leaves p at 0 and adds nothing to the sum.
                    double.TryParse(m.VPreis?.Replace(",","."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double p);
                    return p;
                });
                // The Replace turns a dot into a comma whatever culture formatted the number, so
                // 1234.5 is shown as "1234,50 EUR".
                TxtSollMonat.Text = $"{gesamtBeitrag:F2} {"EUR"}".Replace(".", ",");

                // Builds the key for the current month in the Monat column's yyyy-MM form; month 3
                // is padded to "03".
                var aktuellerMonat = $"{DateTime.Now.Year}-{DateTime.Now.Month:D2}";
                var bezahltMitgliedIds = new HashSet<int>();
                // If this query fails, the set stays empty, and every active member with a fee is
                // then listed as unpaid.
                try
                {
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    // A member counts as paid only with a row for exactly this month key and
                    // Bezahlt=1.
                    cmd.CommandText = @"SELECT MitgliedId FROM Beitragszahlungen WHERE Monat=$m AND Bezahlt=1 AND MitgliedId IN (SELECT Id FROM Mitglieder WHERE Status='aktiv')";
                    cmd.Parameters.AddWithValue("$m", aktuellerMonat);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) bezahltMitgliedIds.Add(r.GetInt32(0));
                }
                catch { }

                var offeneListe = new List<BeitragZeile>();
                double offen = 0;
                foreach (var m in alleAktiv)
                {
                    if (bezahltMitgliedIds.Contains(m.Id)) continue;
                    double.TryParse(m.VPreis?.Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double p);
                    // Members whose fee is zero or could not be parsed are left out of both the
                    // total and the list.
                    if (p <= 0) continue;
                    offen += p;
                    var adr = AdressatHelper.ErmittleAdressat(m);
                    var monatText = aktuellerMonat;
                    // The key is shown to the user as a German month name. Notiz keeps the raw
                    // key, and the raw key is also shown if parsing fails.
                    if (System.DateTime.TryParseExact(aktuellerMonat, "yyyy-MM",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var monatDt))
                        monatText = monatDt.ToString("MMMM yyyy", new System.Globalization.CultureInfo("de-DE"));
                    offeneListe.Add(new BeitragZeile
                    {
                        MitgliedId = m.Id,
                        Name = m.Nachname + ", " + m.Vorname,
                        Beitrag = p,
                        Monat = monatText,
                        Notiz = aktuellerMonat,
                        Ansprechpartner = adr.VollerName,
                        Telefon = string.IsNullOrEmpty(adr.Telefon) ? "–" : adr.Telefon,
                        Email = string.IsNullOrEmpty(adr.Email) ? "–" : adr.Email,
                    });
                }
                TxtOffenePosten.Text = $"{offen:F2} {"EUR"}".Replace(".", ",");
                // Sorted by the "Nachname, Vorname" string built above.
                OffenePostenGrid.ItemsSource = offeneListe.OrderBy(o => o.Name).ToList();

                var heute = DateTime.Now;
                var geburtstagsliste = new List<DashboardGeburtstag>();
                // Birthdays are checked for all members, not just active ones.
                foreach (var m in DatenbankService.MitgliederLaden("", "Alle", "Alle"))
                {
                    // DateTime.TryParse uses the current culture, so Geburt must be in a format
                    // that culture accepts; unparseable values are skipped.
                    if (!string.IsNullOrEmpty(m.Geburt) && DateTime.TryParse(m.Geburt, out var g))
                    {
                        if (g.Day == heute.Day && g.Month == heute.Month)
                        {
                            // Day and month already match today, so the year difference is the new
                            // age. Today's time of day is at or after midnight of the birthday, so
                            // the decrement does not apply here; a birth year 35 years back yields
                            // "35".
                            int alt = heute.Year - g.Year; if (heute < g.AddYears(alt)) alt--;
                            geburtstagsliste.Add(new DashboardGeburtstag { Name = m.Vorname + " " + m.Nachname, AlterText = $"wird heute {alt} Jahre alt" });
                        }
                    }
                }
                // When there are no birthdays, only the count is set to "0", and the label and
                // list keep the visibility set in the markup.
                if (geburtstagsliste.Count > 0)
                {
                    TxtGeburtstageHeute.Text = geburtstagsliste.Count.ToString();
                    TxtGeburtstageLabel.Visibility = Visibility.Visible;
                    GeburtstageHeute.Visibility = Visibility.Visible;
                    GeburtstageHeute.ItemsSource = geburtstagsliste;
                }
                else TxtGeburtstageHeute.Text = "0";
            }
            catch { }
        }

        /// <summary>
        /// Builds one selectable trainer list: active members with Funktion Instruktor or Sifu
        /// first, then active rows from the Trainer table, each group sorted by last and first
        /// name. On an error, whatever was read so far is returned.
        /// </summary>
        private List<TrainerItem> AlleTrainerLaden()
        {
            var liste = new List<TrainerItem>();
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT Id, Vorname, Nachname FROM Mitglieder
                    WHERE Status='aktiv' AND Funktion IN ('Instruktor','Sifu')
                    ORDER BY Nachname, Vorname";
                using var r = cmd.ExecuteReader();
                // Member ids are negated so they cannot collide with Trainer table ids in the same
                // list. Member 7 becomes -7, and that negative value is what gets saved in
                // TrainerEinsatz and matched again when the list is reloaded.
                while (r.Read())
                    liste.Add(new TrainerItem { Id = -r.GetInt32(0), Anzeigename = r.GetString(1) + " " + r.GetString(2), Quelle = "intern" });
                // The first reader is closed before the second command runs on the same
                // connection.
                r.Close();

                var cmd2 = conn.CreateCommand();
                cmd2.CommandText = @"SELECT Id, Vorname, Nachname FROM Trainer WHERE Aktiv=1 ORDER BY Nachname, Vorname";
                using var r2 = cmd2.ExecuteReader();
                while (r2.Read())
                    liste.Add(new TrainerItem { Id = r2.GetInt32(0), Anzeigename = r2.GetString(1) + " " + r2.GetString(2), Quelle = "extern" });
            }
            catch { }
            return liste;
        }

        private void HeutigeKurseLaden()
        {
            try
            {
                _ladeVorgang = true;
                // The German weekday name in lower case, such as "montag", is matched with
                // Contains, so a Tag value naming several days matches each of them.
                var heutigerTag = DateTime.Now.ToString("dddd", new System.Globalization.CultureInfo("de-DE")).ToLower();
                var datumHeute = DateTime.Now.ToString("yyyy-MM-dd");

                // Loaded once and shared by every course below, both as the choice list and for
                // resolving stored assignments.
                var alleTrainer = AlleTrainerLaden();

                DatenbankService.TrainerEinsaetzeHeuteLaden(datumHeute);

                // Keeps active courses held on today's weekday, ordered by Zeit as text, and turns
                // each one into a row with its own collection of assigned trainers.
                _kurse = DatenbankService.KurseLaden()
                    .Where(k => k.Aktiv && !string.IsNullOrEmpty(k.Tag) && k.Tag.ToLower().Contains(heutigerTag))
                    .OrderBy(k => k.Zeit)
                    .Select(k =>
                    {
                        var aktives = new ObservableCollection<TrainerItem>();
                        foreach (var t in EingetrageneTrainerLaden(k.Id, datumHeute, alleTrainer))
                            aktives.Add(t);
                        // Without a stored assignment for today, the course's default Trainer text
                        // is matched by display name, ignoring case. A name found in neither list
                        // leaves the course with no active trainer.
                        if (!aktives.Any() && !string.IsNullOrEmpty(k.Trainer))
                        {
                            var match = alleTrainer.FirstOrDefault(t =>
                                t.Anzeigename.Equals(k.Trainer, StringComparison.OrdinalIgnoreCase));
                            if (match != null) aktives.Add(match);
                        }
                        return new DashboardKurs
                        {
                            KursId = k.Id,
                            Name = k.Name,
                            Zeit = k.Zeit,
                            Trainer = k.Trainer,
                            Tag = k.Tag,
                            TrainerListe = alleTrainer,
                            AktiveTrainer = aktives
                        };
                    }).ToList();

                HeutigeKurse.ItemsSource = _kurse.Count > 0 ? _kurse : null;
                TxtKeineKurse.Visibility = _kurse.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
            finally { _ladeVorgang = false; }
        }

        /// <summary>
        /// Reads the trainers stored for one course and date. Each row is resolved by id against
        /// the combined list, so negative ids find members. An unknown id still yields an item
        /// built from its stored name, and a row with an unknown id and no name is dropped. A new
        /// connection is opened for each course.
        /// </summary>
        private List<TrainerItem> EingetrageneTrainerLaden(int kursId, string datum, List<TrainerItem> alle)
        {
            var liste = new List<TrainerItem>();
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT TrainerId, TrainerName FROM TrainerEinsatz WHERE KursId=$kid AND Datum=$d";
                cmd.Parameters.AddWithValue("$kid", kursId);
                cmd.Parameters.AddWithValue("$d", datum);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var tid = r.GetInt32(0);
                    var tname = r.IsDBNull(1) ? "" : r.GetString(1);
                    var match = alle.FirstOrDefault(t => t.Id == tid);
                    if (match != null) liste.Add(match);
                    else if (!string.IsNullOrEmpty(tname))
                        liste.Add(new TrainerItem { Id = tid, Anzeigename = tname });
                }
            }
            catch { }
            return liste;
        }

        private void BtnTrainerEintragen_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must carry the course id as an int that exists in _kurse; otherwise
            // nothing happens.
            if (sender is not Button btn || btn.Tag is not int kursId) return;
            var kurs = _kurse.FirstOrDefault(k => k.KursId == kursId);
            if (kurs == null) return;

            // The dialog gets a copy of the current assignment, so cancelling it leaves the
            // course's collection untouched.
            var win = new TrainerAuswahlWindow(kurs.TrainerListe, kurs.AktiveTrainer.ToList());
            win.Owner = Window.GetWindow(this);
            if (win.ShowDialog() == true)
            {
                var datum = DateTime.Now.ToString("yyyy-MM-dd");
                try
                {
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                    conn.Open();
                    var del = conn.CreateCommand();
                    // Saving replaces the assignment: all of today's rows for this course are
                    // deleted, then one row is written for each selected trainer. An empty
                    // selection therefore clears the day's assignment.
                    del.CommandText = "DELETE FROM TrainerEinsatz WHERE KursId=$kid AND Datum=$d";
                    del.Parameters.AddWithValue("$kid", kursId);
                    del.Parameters.AddWithValue("$d", datum);
                    del.ExecuteNonQuery();

                    foreach (var t in win.AusgewaehlteTrainer)
                        DatenbankService.TrainerEinsatzSpeichern(kursId, datum, t.Id, t.Anzeigename, null);
                }
                catch { }

                // The bound ObservableCollection is updated in place, so the course row refreshes
                // without reloading the whole dashboard.
                kurs.AktiveTrainer.Clear();
                foreach (var t in win.AusgewaehlteTrainer)
                    kurs.AktiveTrainer.Add(t);

                TxtEinsatzGespeichert.Visibility = Visibility.Visible;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (_, _) => { TxtEinsatzGespeichert.Visibility = Visibility.Collapsed; timer.Stop(); };
                timer.Start();
            }
        }

        private void CmbTrainer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OffeneAnfragen_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element's DataContext decides the target, so a double-click outside a
            // request row does nothing.
            if (e.OriginalSource is FrameworkElement fe
                && fe.DataContext is Interessent interessent)
            {
                var w = new AnfrageBestaetigenWindow(interessent) { Owner = Window.GetWindow(this) };
                if (w.ShowDialog() == true)
                {
                    // Reloads the three lists that confirming a request can change.
                    OffeneAnfragenLaden();
                    KommendeProbetrainingLaden();
                    ProbetrainingHeuteLaden();
                }
            }
        }

        private void BtnProbeBestaetigen_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the Interessent id; the person is looked up again among all
            // requests before anything changes.
            if (sender is not Button btn || btn.Tag is not int interessentId) return;
            var interessent = DatenbankService.InteressentenLaden("", "Alle", "Alle")
                .FirstOrDefault(i => i.Id == interessentId);
            if (interessent == null) return;

            if (MessageBox.Show(
                $"Probetraining von {interessent.Vorname} {interessent.Nachname} manuell bestätigen?\n\nStatus wird auf 'Probetraining' gesetzt.",
                "Manuell bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The status change comes first. Then only the first trial with status "geplant",
                // in the order ProbetrainingLaden returns them, is set to "bestaetigt".
                DatenbankService.InteressentStatusSetzen(interessentId, "probetraining", 0);
                var pt = DatenbankService.ProbetrainingLaden(interessentId)
                    .FirstOrDefault(p => p.Status == "geplant");
                if (pt != null) { pt.Status = "bestaetigt"; DatenbankService.ProbetrainingSpeichern(pt); }
                OffeneAnfragenLaden();
                KommendeProbetrainingLaden();
                ProbetrainingHeuteLaden();
                MessageBox.Show("Probetraining bestätigt!", "Fertig", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OffenePostenGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (OffenePostenGrid.SelectedItem is not BeitragZeile zeile) return;
            // The member is loaded fresh rather than taken from the grid row, so current contract
            // and address data go into the letter.
            var mitglied = DatenbankService.MitgliederLaden("", "Alle", "Alle").FirstOrDefault(m => m.Id == zeile.MitgliedId);
            if (mitglied == null) { MessageBox.Show("Mitglied wurde nicht gefunden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // If VBeginn is missing or cannot be parsed, the open-month check looks back the full
            // twelve months with no start limit.
            var vBeginn = DateTime.TryParse(mitglied.VBeginn, out var vBeg) ? (DateTime?)vBeg : null;
            var (offeneAnzahl, offenVonMonat) = OffeneMonateErmitteln(mitglied.Id, vBeginn);
            // At least one month is always charged, even when no open month is found. For example,
            // 3 open months at 49,90 EUR give 149,70 EUR.
            var anzahlBerechnung = Math.Max(offeneAnzahl, 1);
            var betrag = zeile.Beitrag * anzahlBerechnung;
            var adressat = AdressatHelper.ErmittleAdressat(mitglied);
            var profil = DatenbankService.SchulprofilLaden();

            static string Waehrung(double v) => $"{v:F2} EUR".Replace(".", ",");
            var offenText = anzahlBerechnung == 1 ? "1 Monatsbeitrag" : $"{anzahlBerechnung} Monatsbeiträge";
            var monatsHinweis = string.IsNullOrEmpty(offenVonMonat)
                ? "" : $" (seit {offenVonMonat})";
            // The bank section is added only when the IBAN is non-empty; the BIC line is added
            // only when the BIC is set.
            var bankblock = string.IsNullOrEmpty(profil.IBAN) ? "" :
                $"\r\n\r\nBankverbindung:\r\n{profil.Bank}\r\nIBAN: {profil.IBAN}" +
                (string.IsNullOrEmpty(profil.BIC) ? "" : $"\r\nBIC: {profil.BIC}");
            var gesamtBetrag = Waehrung(betrag);
            var beitragText = Waehrung(zeile.Beitrag);

            // The draft addresses the person found by AdressatHelper, names the member, and signs
            // with the school name; its phone number is given as the contact for questions.
            var inhalt =
                $"{adressat.Anrede} {adressat.Nachname},\r\n\r\n" +
                $"bei der Überprüfung unserer Beitragskonten ist uns aufgefallen, dass für {mitglied.Vorname} {mitglied.Nachname} aktuell {offenText}{monatsHinweis} offen ist.\r\n\r\n" +
                $"Offener Betrag: {gesamtBetrag} ({anzahlBerechnung} x {beitragText})\r\n" +
                bankblock +
                $"\r\n\r\nWir bitten um Ausgleich des offenen Betrags innerhalb der nächsten 7 Tage.\r\n\r\n" +
                $"Falls sich diese Erinnerung mit Ihrer Zahlung überschnitten hat, betrachten Sie sie bitte als gegenstandslos.\r\n\r\n" +
                $"Bei Rückfragen erreichen Sie uns unter {profil.Telefon}.\r\n\r\nMit freundlichen Grüßen\r\n{profil.Schulname}";

            const string BetreffZahlungserinnerung = "Zahlungserinnerung";

            // The table is ensured to exist before the insert below writes into it.
            DatenbankService.BriefeTabelleSicherstellen();
            int neueBriefId;
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO Briefe
                    (Betreff, EmpAnrede, EmpVorname, EmpNachname, EmpStrasse, EmpPlz, EmpOrt, EmpEmail, Inhalt,
                     MitgliedId, IstVorlage, Status, ErstelltVon)
                    VALUES ($b, $ea, $evn, $enn, $est, $eplz, $eot, $eem, $i, $mid, 0, 'Entwurf', $ev)";
                cmd.Parameters.AddWithValue("$b", BetreffZahlungserinnerung);
                cmd.Parameters.AddWithValue("$ea", adressat.Anrede);
                cmd.Parameters.AddWithValue("$evn", adressat.Vorname);
                cmd.Parameters.AddWithValue("$enn", adressat.Nachname);
                cmd.Parameters.AddWithValue("$est", adressat.Strasse);
                cmd.Parameters.AddWithValue("$eplz", adressat.Plz);
                cmd.Parameters.AddWithValue("$eot", adressat.Ort);
                cmd.Parameters.AddWithValue("$eem", adressat.Email);
                cmd.Parameters.AddWithValue("$i", inhalt);
                cmd.Parameters.AddWithValue("$mid", mitglied.Id);
                cmd.Parameters.AddWithValue("$ev", App.AktuellerBenutzer ?? "");
                cmd.ExecuteNonQuery();
                var c2 = conn.CreateCommand();
                c2.CommandText = "SELECT last_insert_rowid()";
                // last_insert_rowid works per connection, so it has to run on the same open
                // connection right after the insert to return this letter's id.
                neueBriefId = Convert.ToInt32(c2.ExecuteScalar());
            }

            // Navigation happens only when the control is hosted in MainWindow; otherwise the
            // draft is saved but not opened.
            if (Window.GetWindow(this) is MainWindow mw)
                mw.ContentArea.Content = new OfficeView(2, neueBriefId);
        }

        /// <summary>
        /// Checks the current month and up to eleven months before it, stopping at the contract's
        /// start month. It returns how many of those have no paid row and the earliest of them as a
        /// German month name. For example, a contract that began three months ago gives four months
        /// to check; if one is paid, the result is 3.
        /// </summary>
        private (int AnzahlOffene, string Erster) OffeneMonateErmitteln(int mitgliedId, DateTime? vBeginn)
        {
            var bezahltMonate = new System.Collections.Generic.HashSet<string>();
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Monat FROM Beitragszahlungen WHERE MitgliedId=$id AND Bezahlt=1";
                cmd.Parameters.AddWithValue("$id", mitgliedId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) bezahltMonate.Add(r.GetString(0));
            }

            var heute = DateTime.Today;
            var offeneMonate = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 12; i++)
            {
                // Stepping back from the first of the month keeps AddMonths from clipping the day,
                // so every key is a whole month.
                var monat = new DateTime(heute.Year, heute.Month, 1).AddMonths(-i);
                if (vBeginn.HasValue)
                {
                    var beginnMonat = new DateTime(vBeginn.Value.Year, vBeginn.Value.Month, 1);
                    // The loop runs backwards in time, so once a month lies before the contract
                    // start, all later iterations would too.
                    if (monat < beginnMonat) break;
                }
                var key = monat.ToString("yyyy-MM");
                if (!bezahltMonate.Contains(key)) offeneMonate.Add(key);
            }

            if (offeneMonate.Count == 0) return (0, "");
            // yyyy-MM keys sort as text in date order, so the string minimum is the oldest open
            // month.
            var erster = offeneMonate.Min();
            var erstesDatum = DateTime.ParseExact(erster, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            var anzeigename = erstesDatum.ToString("MMMM yyyy", new System.Globalization.CultureInfo("de-DE"));
            return (offeneMonate.Count, anzeigename);
        }
    }
}
