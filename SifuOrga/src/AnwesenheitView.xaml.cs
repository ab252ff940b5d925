/*
 * Drives the check-in screen: the constructor loads courses and active members from
 * DatenbankService, then starts two background fetches from LernplattformSyncService that later
 * mark cancellations and learning-app status on the member rows. Picking a course tile stores it
 * in _kursAusgewaehlt, and from then on every date change, scan or name entry goes through
 * Eintragen and reloads the attendee grid via AnwesenheitLaden. _alleMitglieder is the single
 * shared member list: it feeds the member grid, the suggestion popup and all lookups in Eintragen,
 * and the two fetches mutate its rows in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SifuOrga
{
    public partial class AnwesenheitView : UserControl
    {
        /// <summary>
        /// Null until a tile is clicked; AnwesenheitLaden and Eintragen do nothing but return or
        /// warn while it is null.
        /// </summary>
        private Kurs? _kursAusgewaehlt = null;
        private List<MitgliedAnzeige> _alleMitglieder = new();

        private List<Kurs> _kurse = new();
        /// <summary>
        /// Replaced on each date change by the cancellations the server returns for that date;
        /// empty if the fetch fails.
        /// </summary>
        private List<TrainingsabsageItem> _abgesagtAmGewaehltenTag = new();

        public AnwesenheitView()
        {
            InitializeComponent();
            // Anchors the suggestion popup under the scanner box so it opens directly below the
            // typed text.
            PopupVorschlaege.PlacementTarget = TxtScanner;
            DpDatum.SelectedDate = DateTime.Today;

            _kurse = DatenbankService.KurseLaden();
            KurstageAnzeigen();

            // Looked up by member id while building the rows; members missing from the result show
            // "–".
            var letzteAnwesenheit = DatenbankService.LetzteAnwesenheitProMitglied();

            // Prüfungsdatum je Mitglied (aus Leistungsbeurteilung)
            var letztePruefung = DatenbankService.LetztePruefungProMitglied();
            // Members without a stored barcode get their id as text, so scanning or typing the
            // numeric id still finds them in Eintragen.
            _alleMitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle")
                .Select(m => new MitgliedAnzeige
                {
                    Id = m.Id,
                    Vorname = m.Vorname,
                    Nachname = m.Nachname,
                    NameAnzeige = m.Nachname + ", " + m.Vorname,
                    Email = m.Email,
                    Grad = m.Grad,
                    Barcode = string.IsNullOrEmpty(m.Barcode) ? m.Id.ToString() : m.Barcode,
                    TrainerBarcode = m.TrainerBarcode,
                    LetzteAnwesenheit = letzteAnwesenheit.TryGetValue(m.Id, out var d) ? d : "–",
                    LetztePruefung = letztePruefung.TryGetValue(m.Id, out var p) ? p : "–"
                }).ToList();
            DgMitglieder.ItemsSource = _alleMitglieder;
            TrainingsabsagenLaden();
            AppStatusLaden();

            Loaded += (_, _) => TxtScanner.Focus();
            // Focusing is queued on the dispatcher instead of done inside the event, so it runs
            // after the visibility change has been handled and the scanner box is ready to take
            // keys again.
            IsVisibleChanged += (_, e) =>
            {
                if (IsVisible)
                {
                    Dispatcher.BeginInvoke(() => TxtScanner.Focus());
                }
            };
        }

        /// <summary>
        /// Runs as async void: the caller continues at once, and any failure, such as no
        /// connection, is swallowed so the screen works without marks.
        /// </summary>
        private async void TrainingsabsagenLaden()
        {
            // Bestehende Absagen vom Server holen und je Mitglied markieren,
            // damit diese in der Liste visuell gekennzeichnet werden.
            try
            {
                // Falls back to today when no date is picked, so the fetch always has a date.
                var datum = DpDatum.SelectedDate?.Date ?? DateTime.Today;
                var liste = await LernplattformSyncService.TrainingsabsagenFuerDatumAbrufenAsync(datum);
                // Ergebnis verwerfen, wenn inzwischen ein anderes Datum gewählt wurde.
                if (datum != (DpDatum.SelectedDate?.Date ?? DateTime.Today)) return;
                _abgesagtAmGewaehltenTag = liste;
                AbsageStatusAnwenden();
            }
            catch
            {
                // Offline → ohne Markierung arbeiten
            }
        }

        /// <summary>
        /// Markiert in der Mitgliederliste jede Person als „abgesagt", deren
        /// Vor-/Nachname in der aktuellen Absagen-Liste vorkommt (case-insensitive,
        /// beides muss zusammenpassen).
        /// </summary>
        private void AbsageStatusAnwenden()
        {
            // A member counts as cancelled only if both trimmed first and last name match an entry
            // ignoring case; two members with the same names would both be marked, and the first
            // matching entry supplies the note shown as tooltip.
            foreach (var m in _alleMitglieder)
            {
                var match = _abgesagtAmGewaehltenTag.FirstOrDefault(a =>
                    string.Equals(a.Vorname.Trim(), m.Vorname.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(a.Nachname.Trim(), m.Nachname.Trim(), StringComparison.OrdinalIgnoreCase));
                m.IstAbgesagt = match != null;
                m.AbsageNotiz = match?.Notiz ?? "";
            }
            // UI aktualisieren (Liste neu einsetzen)
            DgMitglieder.ItemsSource = null;
            // Resetting ItemsSource to null and back makes the grid rebuild its rows, so the
            // changed flags and the red row trigger show up.
            DgMitglieder.ItemsSource = _alleMitglieder;
        }

        private async void AppStatusLaden()
        {
            try
            {
                // App accounts are matched to members by id first, then e-mail, then first plus
                // last name; each index keeps the first entry of duplicate keys so ToDictionary
                // cannot throw.
                var liste = await LernplattformSyncService.AppStatusAbrufenAsync();

                // Drei Indizes: nach SifuOrga-ID, nach Email, nach Vor-/Nachname.
                var nachId = liste.Where(a => a.SifuorgaId > 0)
                    .GroupBy(a => a.SifuorgaId)
                    .ToDictionary(g => g.Key, g => g.First().LetzterLogin);
                var nachEmail = liste.Where(a => !string.IsNullOrWhiteSpace(a.Email))
                    .GroupBy(a => a.Email.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().LetzterLogin, StringComparer.OrdinalIgnoreCase);
                var nachName = liste.Where(a => !string.IsNullOrWhiteSpace(a.Vorname) && !string.IsNullOrWhiteSpace(a.Nachname))
                    .GroupBy(a => a.Vorname.Trim() + "|" + a.Nachname.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().LetzterLogin, StringComparer.OrdinalIgnoreCase);

                foreach (var m in _alleMitglieder)
                {
                    // Each later lookup runs only while nothing has been found; a failed
                    // TryGetValue resets letzter, so the value left in it always belongs to the
                    // lookup that succeeded.
                    bool gefunden = nachId.TryGetValue(m.Id, out DateTime? letzter);
                    if (!gefunden && !string.IsNullOrWhiteSpace(m.Email))
                        gefunden = nachEmail.TryGetValue(m.Email.Trim(), out letzter);
                    if (!gefunden && !string.IsNullOrWhiteSpace(m.Vorname) && !string.IsNullOrWhiteSpace(m.Nachname))
                        gefunden = nachName.TryGetValue(m.Vorname.Trim() + "|" + m.Nachname.Trim(), out letzter);

                    // Three states: no account gives an empty icon, an account with a login time
                    // gives a green icon with that time, and an account with a null login time
                    // gives a grey icon.
                    if (gefunden)
                    {
                        m.AppIcon = "📱";
                        if (letzter != null)
                        {
                            m.AppIconFarbe = new SolidColorBrush(Color.FromRgb(46, 125, 50));  // grün: angemeldet
                            m.AppTooltip = $"Zuletzt in der App aktiv: {letzter:dd.MM.yyyy HH:mm}";
                        }
                        else
                        {
                            m.AppIconFarbe = new SolidColorBrush(Color.FromRgb(189, 189, 189));  // grau: noch nicht
                            m.AppTooltip = "Hat einen App-Zugang, aber noch nie eingeloggt";
                        }
                    }
                    else
                    {
                        // Only icon and tooltip are cleared here; the colour is left as it was,
                        // which does not show because the icon text is empty.
                        m.AppIcon = "";
                        m.AppTooltip = "";
                    }
                }
                // UI neu setzen sodass Farb-Refresh greift
                DgMitglieder.ItemsSource = null;
                // Same rebuild as in AbsageStatusAnwenden; it also keeps the cancellation marks
                // already set, since both work on the same row objects.
                DgMitglieder.ItemsSource = _alleMitglieder;
            }
            catch
            {
                // Offline → keine Icons, läuft trotzdem normal
            }
        }

        // ══════════════════════════════════════════════════════════════
        // KURSTAGE-KACHELN
        // ══════════════════════════════════════════════════════════════
        private static readonly string[] TagReihenfolge = { "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag" };
        /// <summary>
        /// Keys must equal the Tag values of the courses; a course whose day is spelled differently
        /// never appears in KurstageAnzeigen because it filters by these full names.
        /// </summary>
        private static readonly Dictionary<string, string> TagKurz = new()
        {
            { "Montag", "Mo" }, { "Dienstag", "Di" }, { "Mittwoch", "Mi" }, { "Donnerstag", "Do" },
            { "Freitag", "Fr" }, { "Samstag", "Sa" }, { "Sonntag", "So" }
        };
        private static readonly Brush FarbeKids = new SolidColorBrush(Color.FromRgb(251, 140, 0));      // orange
        private static readonly Brush FarbeTeen = new SolidColorBrush(Color.FromRgb(142, 36, 170));      // violett
        private static readonly Brush FarbeErwachsene = new SolidColorBrush(Color.FromRgb(0, 137, 123)); // teal

        /// <summary>
        /// Plain substring test on the lowered name, checked in order: "Kids &amp; Teens" contains
        /// "kid" and turns orange, and any name without either word falls back to teal.
        /// </summary>
        private static Brush FarbeFuerKurs(string name)
        {
            var n = name.ToLower();
            if (n.Contains("kid")) return FarbeKids;
            if (n.Contains("teen")) return FarbeTeen;
            return FarbeErwachsene; // Erwachsene, ERW, ERW Everyday, alles Sonstige
        }

        /// <summary>
        /// Rebuilds every tile from scratch on each call; the selected course is recognised by id
        /// and gets a check mark, bold text and a thick black border.
        /// </summary>
        private void KurstageAnzeigen()
        {
            var gruppen = TagReihenfolge
                .Select(tag => new KurstagGruppe
                {
                    Tag = TagKurz.TryGetValue(tag, out var kurz) ? kurz : tag,
                    Kurse = _kurse.Where(k => k.Tag == tag).OrderBy(k => ZeitSortSchluessel(k.Zeit))
                        .Select(k =>
                        {
                            // Id comparison keeps the mark right even though the chips are new
                            // objects each time.
                            bool istAusgewaehlt = k.Id == _kursAusgewaehlt?.Id;
                            string basis = string.IsNullOrEmpty(k.Zeit) ? k.Name : $"{k.Name} ({k.Zeit})";
                            return new KursChip
                            {
                                Id = k.Id,
                                Anzeige = istAusgewaehlt ? "✓ " + basis : basis,
                                Farbe = FarbeFuerKurs(k.Name),
                                Rand = istAusgewaehlt ? Brushes.Black : Brushes.Transparent,
                                RandDicke = new Thickness(istAusgewaehlt ? 3 : 0),
                                Schrift = istAusgewaehlt ? FontWeights.Bold : FontWeights.Normal
                            };
                        }).ToList()
                })
                .Where(g => g.Kurse.Count > 0) // nur Tage mit Kursen anzeigen
                .ToList();

            // Days without courses are filtered out above, so only days that have courses get a
            // row.
            IcKurstage.ItemsSource = gruppen;
        }

        /// <summary>
        /// Takes the first h:mm or hh:mm in the text and turns it into minutes since midnight, e.g.
        /// "18:30 - 20:00" gives 18*60+30 = 1110.
        /// </summary>
        private static int ZeitSortSchluessel(string zeit)
        {
            var m = System.Text.RegularExpressions.Regex.Match(zeit ?? "", @"(\d{1,2}):(\d{2})");
            // Courses without a readable time get int.MaxValue and so sort after all timed courses
            // of their day.
            if (!m.Success) return int.MaxValue;
            return int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
        }

        private void KursKachel_Click(object sender, RoutedEventArgs e)
        {
            // The tile's Tag is bound to the course id in the XAML template, so it arrives here as
            // a boxed int.
            if (sender is Button btn && btn.Tag is int kursId)
            {
                var kurs = _kurse.FirstOrDefault(k => k.Id == kursId);
                _kursAusgewaehlt = kurs;
                // The selection is assigned before this check, so an unknown id clears it rather
                // than leaving the previous course selected.
                if (kurs == null) return;
                KurstageAnzeigen(); // markiert die gewählte Kachel
                AnwesenheitLaden();
                TxtScanner.Focus();
            }
        }

        private void DpDatum_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Attendance is reloaded only when a course is chosen, but cancellations are refetched
            // for every date change because they depend only on the date.
            if (_kursAusgewaehlt != null) AnwesenheitLaden();
            TrainingsabsagenLaden();
            TxtScanner.Focus();
        }

        private void AnwesenheitLaden()
        {
            if (_kursAusgewaehlt == null) return;
            // Attendance records are queried with a day-first date, while trainer assignments use
            // ISO format; each string has to keep the format its service call expects.
            var datum = DpDatum.SelectedDate?.ToString("dd.MM.yyyy") ?? "";
            var datumIso = DpDatum.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            // Anwesende Mitglieder des Kurses an dem Tag
            var mitglieder = DatenbankService.AnwesenheitLaden(_kursAusgewaehlt.Id, datum)
                .Select(x => new AnwesenheitEintrag
                {
                    Id = x.mitgliedId,
                    Name = x.name,
                    Grad = x.grad,
                    Uhrzeit = x.uhrzeit,
                    IstTrainer = false,
                    AnwesenheitId = x.id,
                    BewertungForm = x.bewertungForm,
                    BewertungTechniken = x.bewertungTechniken,
                    BewertungAnwendung = x.bewertungAnwendung
                });
            // Trainer, die für diesen Kurs an diesem Datum zugewiesen sind
            var trainer = DatenbankService.TrainerEinsatzFuerKursLaden(_kursAusgewaehlt.Id, datumIso)
                .Select(t => new AnwesenheitEintrag
                {
                    Id = t.trainerId,
                    Name = "🥋 " + t.trainerName,
                    Grad = "Trainer",
                    Uhrzeit = t.uhrzeit,
                    IstTrainer = true
                });
            // Trainers are listed first; the count in brackets includes them.
            var alle = trainer.Concat(mitglieder).ToList();
            DgAnwesend.ItemsSource = alle;
            TxtAnzahlAnwesend.Text = $"({alle.Count})";
        }

        private void TxtScanner_TextChanged(object sender, TextChangedEventArgs e)
        {
            string suche = TxtScanner.Text.Trim();
            // One character is too short to narrow the list usefully, so the popup stays closed.
            if (suche.Length < 2) { PopupVorschlaege.IsOpen = false; return; }
            // Reine Ziffern-Eingaben sind Barcodes — kein Vorschlag-Popup.
            if (suche.All(char.IsDigit)) { PopupVorschlaege.IsOpen = false; return; }

            // Case-insensitive substring on "Last, First", capped at eight hits; typing "mü" would
            // match "Müller, Anna".
            var treffer = _alleMitglieder
                .Where(m => m.NameAnzeige.ToLower().Contains(suche.ToLower()))
                .Take(8).ToList();

            if (treffer.Count > 0)
            {
                // The list holds plain name strings, which the Enter and double-click handlers
                // copy back into the scanner box.
                LstVorschlaege.ItemsSource = treffer.Select(m => m.NameAnzeige).ToList();
                PopupVorschlaege.IsOpen = true;
            }
            else
                PopupVorschlaege.IsOpen = false;
        }

        private void TxtScanner_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PopupVorschlaege.IsOpen = false;
                // Enter is how a barcode scanner ends its input, so a scan records immediately.
                Eintragen(TxtScanner.Text.Trim());
            }
            else if (e.Key == Key.Down && PopupVorschlaege.IsOpen)
            {
                LstVorschlaege.Focus();
                // Down only moves into the list while the popup is open and preselects the first
                // suggestion so Enter there records it.
                LstVorschlaege.SelectedIndex = 0;
            }
        }

        private void LstVorschlaege_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && LstVorschlaege.SelectedItem != null)
            {
                // The full display name is passed on, so the exact-name step in Eintragen picks
                // exactly this member even when other names contain it.
                TxtScanner.Text = LstVorschlaege.SelectedItem?.ToString() ?? "";
                PopupVorschlaege.IsOpen = false;
                Eintragen(TxtScanner.Text);
            }
            else if (e.Key == Key.Escape)
            {
                PopupVorschlaege.IsOpen = false;
                TxtScanner.Focus();
            }
        }

        private void LstVorschlaege_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LstVorschlaege.SelectedItem != null)
            {
                TxtScanner.Text = LstVorschlaege.SelectedItem?.ToString() ?? "";
                PopupVorschlaege.IsOpen = false;
                Eintragen(TxtScanner.Text);
            }
        }

        private void BtnEintragen_Click(object sender, RoutedEventArgs e)
        {
            PopupVorschlaege.IsOpen = false;
            Eintragen(TxtScanner.Text.Trim());
        }

        private void Eintragen(string suche)
        {
            // Empty input is ignored, so an Enter on a cleared box does nothing.
            if (string.IsNullOrEmpty(suche)) return;
            if (_kursAusgewaehlt == null)
            {
                MessageBox.Show("Bitte zuerst einen Kurs auswählen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information); return;
            }

            // Prüfe ob es ein Trainer-Barcode ist
            var trainerTreffer = _alleMitglieder
                .Where(m => !string.IsNullOrEmpty(m.TrainerBarcode) && m.TrainerBarcode == suche)
                .ToList();

            // Trainer barcodes are checked first and must match exactly one member; with zero or
            // several matches the input is treated as a normal member lookup.
            if (trainerTreffer.Count == 1)
            {
                // Unlike attendance, the trainer assignment falls back to today's date when no
                // date is picked.
                string datum = DpDatum.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd");
                DatenbankService.TrainerEinsatzSpeichern(_kursAusgewaehlt.Id, datum, -trainerTreffer[0].Id, trainerTreffer[0].Vorname + " " + trainerTreffer[0].Nachname, null);
                TxtInfo.Text = $"🥋 Trainer {trainerTreffer[0].NameAnzeige} für {_kursAusgewaehlt.Name} eingetragen";
                TxtInfo.Foreground = new SolidColorBrush(Color.FromRgb(25, 118, 210));
                AnwesenheitLaden();
                TxtScanner.Clear(); TxtScanner.Focus();
                return;
            }

            // Lookup goes from strictest to loosest: barcode or id, then exact display name
            // ignoring case, then substring; each step runs only if the previous one found
            // nothing.
            var treffer = _alleMitglieder
                .Where(m => m.Barcode == suche || m.Id.ToString() == suche)
                .ToList();

            // Name als Fallback (exakter Name hat Vorrang)
            if (treffer.Count == 0)
            {
                // Exact match wins over substring: with "Lee, Ann" and "Lee, Anna" both present,
                // typing "lee, ann" records only the first instead of reporting two hits.
                treffer = _alleMitglieder
                    .Where(m => m.NameAnzeige.ToLower() == suche.ToLower())
                    .ToList();
            }
            if (treffer.Count == 0)
            {
                treffer = _alleMitglieder
                    .Where(m => m.NameAnzeige.ToLower().Contains(suche.ToLower()))
                    .ToList();
            }

            if (treffer.Count == 0)
            {
                TxtInfo.Text = "❌ Nicht gefunden";
                TxtInfo.Foreground = new SolidColorBrush(Colors.Red);
            }
            else if (treffer.Count == 1)
            {
                string datum = DpDatum.SelectedDate?.ToString("dd.MM.yyyy") ?? "";
                // The time recorded is the current clock time, independent of the date picked.
                string uhrzeit = DateTime.Now.ToString("HH:mm");
                DatenbankService.AnwesenheitEintragen(treffer[0].Id, _kursAusgewaehlt.Id, datum, uhrzeit);
                TxtInfo.Text = $"✅ {treffer[0].NameAnzeige} eingetragen";
                TxtInfo.Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96));
                AnwesenheitLaden();
            }
            else
            {
                // Several hits record nothing; the user is asked to narrow the name instead.
                TxtInfo.Text = $"⚠️ {treffer.Count} Treffer — Name genauer eingeben";
                TxtInfo.Foreground = new SolidColorBrush(Colors.Orange);
            }

            // Clearing the box also fires TextChanged with empty text, which closes the popup.
            TxtScanner.Clear();
            TxtScanner.Focus();
        }

        private void DgMitglieder_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DgMitglieder.SelectedItem is MitgliedAnzeige m)
            {
                PopupVorschlaege.IsOpen = false;
                // Goes through the normal name lookup; members sharing the same display name would
                // end up as a multiple-hit warning.
                Eintragen(m.NameAnzeige);
            }
        }

        private void DgAnwesend_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DgAnwesend.SelectedItem is not AnwesenheitEintrag it) return;
            // Trainer rows are built without an attendance id or ratings, so no rating dialog can
            // be opened for them.
            if (it.IstTrainer) return; // Trainer haben kein Leistungsformular
            var dlg = new LeistungsbeurteilungWindow(it.AnwesenheitId, it.Name,
                                                     it.BewertungForm, it.BewertungTechniken, it.BewertungAnwendung);
            dlg.Owner = Window.GetWindow(this);
            // Reloads only when the dialog reports success, so the grid then holds the newly saved
            // ratings for the next double-click.
            if (dlg.ShowDialog() == true)
                AnwesenheitLaden(); // Bewertung neu holen
        }
    }
}
