/*
 * Drives the member edit dialog: the parameterless constructor sets defaults and fills the tariff,
 * course and grade lists, and the constructor taking a Mitglied chains to it before copying the
 * record into the controls. Selection handlers keep dependent fields in step, and every change of
 * tariff or term reruns BerechneVertragsDaten to refresh the first-payment and contract-end
 * labels. Saving checks the required fields, builds a Mitglied from the controls and passes it to
 * DatenbankService.MitgliedSpeichern, then writes the SEPA fields straight into the Mitglieder
 * table. The field _id decides throughout whether the member is new (0) or already stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    public partial class MitgliedBearbeitenWindow : Window
    {
        /// <summary>
        /// Zero while the member has not been saved; barcode reset and contract printing refuse to
        /// act until it is positive.
        /// </summary>
        private int _id = 0;
        /// <summary>
        /// Path of the chosen photo, empty when there is none; it goes unchanged into the Mitglied
        /// that is saved or printed.
        /// </summary>
        private string _fotoPfad = "";
        private List<Tarif> _alleTarife = new List<Tarif>();
        private List<Kurs> _alleKurse = new List<Kurs>();
        /// <summary>
        /// Replaced with fresh database contents every time GradListeLaden runs, so it reflects the
        /// grade configuration as of the last type change.
        /// </summary>
        private List<GradKonfiguration> _gradKonfig = new List<GradKonfiguration>();

        // T-Shirt-Größen je nach Typ
        private static readonly string[] TshirtGroessenKind = { "", "116", "128", "140", "152", "158" };
        /// <summary>
        /// The empty first entry in both arrays is the "no size" choice that
        /// TshirtListeAktualisieren falls back to.
        /// </summary>
        private static readonly string[] TshirtGroessenErwachsen = { "", "XS", "S", "M", "L", "XL", "XXL" };

        public MitgliedBearbeitenWindow()
        {
            InitializeComponent();
            // Runs first so that SepaFelder_Laden, called later from the editing constructor,
            // already sees whether the SEPA tab is visible.
            SepaTabSichtbarkeitSetzen();
            // Setting the type raises CmbTyp_SelectionChanged, which builds the grade and size
            // lists; the explicit calls below rebuild them for the default type in any case.
            CmbTyp.SelectedIndex = 0;
            CmbStatus.SelectedIndex = 0;
            // Index 2 is the 12-month entry; this selection change already runs
            // BerechneVertragsDaten through CmbLaufzeit_SelectionChanged.
            CmbLaufzeit.SelectedIndex = 2;
            TshirtListeAktualisieren("erwachsen");
            CmbFoto.SelectedIndex = 0;
            DpVBeginn.SelectedDate = DateTime.Today;
            // TarifeLaden selects "kein Tarif", so CmbTarif_SelectionChanged runs with no Tarif in
            // the Tag and leaves the price box empty.
            TarifeLaden();
            KurseLaden();
            GradListeLaden("erwachsen");
            CmbFunktion.SelectedIndex = 0;
            // Subscribed only after index 0 is set, so that first selection does not raise the
            // handler; the visibility is then set explicitly.
            CmbFunktion.SelectionChanged += CmbFunktion_SelectionChanged;
            TrainerBereichSichtbarkeitSetzen();
            // Fills both labels once with the defaults even if no selection event has done so yet.
            BerechneVertragsDaten();
        }

        private void CmbFunktion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TrainerBereichSichtbarkeitSetzen();
        }

        // Blendet die Trainervergütung nur ein, wenn eine Funktion gewählt ist.
        private void TrainerBereichSichtbarkeitSetzen()
        {
            // Guards a call made before the panel field is connected.
            if (PnlTrainerVerguetung == null) return;
            string funktion = GetComboBox(CmbFunktion);
            // The empty first item of CmbFunktion yields an empty string through GetComboBox, so
            // only "Instruktor" or "Sifu" reveal the pay fields.
            PnlTrainerVerguetung.Visibility = string.IsNullOrEmpty(funktion)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Runs the parameterless constructor first, so all lists and defaults exist before the
        /// member's values are matched against them.
        /// </summary>
        public MitgliedBearbeitenWindow(Mitglied m) : this()
        {
            _id = m.Id;
            _fotoPfad = m.FotoPfad;
            TxtVorname.Text = m.Vorname;
            TxtNachname.Text = m.Nachname;
            // Stored dates are parsed from text; an empty or unparsable value leaves the picker at
            // its default, which is empty for the birth date and today for the contract start.
            if (DateTime.TryParse(m.Geburt, out DateTime gd)) DpGeburt.SelectedDate = gd;
            TxtStrasse.Text = m.Strasse;
            TxtPlz.Text = m.Plz;
            TxtOrt.Text = m.Ort;
            TxtTelefon.Text = m.Telefon;
            TxtEmail.Text = m.Email;
            if (DateTime.TryParse(m.VBeginn, out DateTime vb)) DpVBeginn.SelectedDate = vb;
            // The price is copied from the record and CmbTarif stays at "kein Tarif", so no tariff
            // selection overwrites the stored monthly fee.
            TxtVPreis.Text = m.VPreis;
            if (DateTime.TryParse(m.KuendigungsDatum, out DateTime kd)) DpKuendigung.SelectedDate = kd;
            TxtErzVorname.Text = m.ErzVorname;
            TxtErzNachname.Text = m.ErzNachname;
            TxtErzTelefon.Text = m.ErzTelefon;
            TxtErzEmail.Text = m.ErzEmail;
            TxtErzAdresse.Text = m.ErzAdresse;
            TxtNotizen.Text = m.Notizen;
            TxtBarcode.Text = m.Barcode;
            // If the stored type differs from the default, this raises CmbTyp_SelectionChanged;
            // the size and grade lists are then rebuilt again below for the same type before their
            // values are restored.
            SetComboBox(CmbTyp, m.Typ);
            SetComboBox(CmbStatus, m.Status);
            // Matches on the Tag text (1, 6, 12 or 24); an unknown value keeps the 12-month
            // default, and a changed selection raises CmbLaufzeit_SelectionChanged.
            SetComboBoxByTag(CmbLaufzeit, m.VLaufzeit);
            TshirtListeAktualisieren(m.Typ);
            SetComboBox(CmbTshirt, m.Tshirt);
            SetComboBox(CmbFoto, m.FotoEinwilligung);
            GradListeLaden(m.Typ);
            // Needs the grade list for the member's type loaded first, because it selects by
            // matching item text.
            GradSetzen(m.Id, m.Grad);
            SetComboBox(CmbFunktion, m.Funktion);
            TxtTrainerBarcode.Text = m.TrainerBarcode;
            TxtTrainerStundensatz.Text = m.Stundensatz;
            TrainerBereichSichtbarkeitSetzen();
            if (!string.IsNullOrEmpty(m.FotoPfad))
                ImgFoto.Source = FotoService.FotoLaden(m.FotoPfad);
            // The SEPA fields are loaded only when the chained constructor's
            // SepaTabSichtbarkeitSetzen left the tab visible.
            SepaFelder_Laden(m.Id);
            // Recomputes with the restored start, term and price, e.g. price "49,90" with a fee of
            // 25 shows "74,90 EUR".
            BerechneVertragsDaten();
        }

        private void TshirtListeAktualisieren(string typ)
        {
            // Remembers the current size so a size present in both lists survives the rebuild.
            string aktuell = (CmbTshirt.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            string[] groessen = typ == "kind" ? TshirtGroessenKind : TshirtGroessenErwachsen;
            CmbTshirt.Items.Clear();
            foreach (string g in groessen) CmbTshirt.Items.Add(new ComboBoxItem { Content = g });
            CmbTshirt.SelectedIndex = 0;
            // If the old size is missing from the new list, e.g. "M" after switching to kind,
            // SetComboBox finds no match and the empty entry stays selected.
            if (!string.IsNullOrEmpty(aktuell)) SetComboBox(CmbTshirt, aktuell);
        }

        private void GradListeLaden(string typ)
        {
            // Reloads the configuration from the database on every call instead of reusing the
            // earlier list.
            _gradKonfig = DatenbankService.GradKonfigurationLaden();
            CmbGrad.Items.Clear();
            // Leer-Option ganz oben
            CmbGrad.Items.Add(new ComboBoxItem { Content = "", Tag = "" });
            // Kinder-Grade (KG) nur bei Kindern anzeigen
            bool istKind = typ == "kind";
            foreach (var g in _gradKonfig)
            {
                // Grades with GradTyp "KG" are offered only for children, every other grade for
                // both types; Content and Tag both hold the Kuerzel.
                if (istKind || g.GradTyp != "KG")
                {
                    var item = new ComboBoxItem { Content = g.Kuerzel, Tag = g.Kuerzel };
                    CmbGrad.Items.Add(item);
                }
            }
            // Always resets to the empty entry, so callers that want to keep a grade must set it
            // again afterwards.
            CmbGrad.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows for a stored member the grade DatenbankService.HoechstenGradErmitteln reports, and
        /// falls back to the grade saved on the record when that is empty or the member is new.
        /// </summary>
        private void GradSetzen(int mitgliedId, string gespeicherterGrad)
        {
            string hoechsterGrad = "";
            if (mitgliedId > 0)
                hoechsterGrad = DatenbankService.HoechstenGradErmitteln(mitgliedId);

            if (string.IsNullOrEmpty(hoechsterGrad))
                hoechsterGrad = gespeicherterGrad;

            if (string.IsNullOrEmpty(hoechsterGrad)) return;
            for (int i = 0; i < CmbGrad.Items.Count; i++)
            {
                var item = CmbGrad.Items[i] as ComboBoxItem;
                if (item?.Content?.ToString() == hoechsterGrad)
                {
                    CmbGrad.SelectedIndex = i;
                    return;
                }
            }
            // No list entry matched, e.g. a KG grade for an adult or a grade missing from the
            // configuration, so the value goes into the editable box as free text.
            CmbGrad.Text = hoechsterGrad;
        }

        private void CmbTyp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event firing before CmbGrad is connected.
            if (CmbGrad == null) return;
            string typ = GetComboBox(CmbTyp);
            // Captured before the reload, which resets the selection to the empty entry.
            string gespeicherterGrad = CmbGrad.Text;
            GradListeLaden(typ);
            // Writing the old text back keeps the grade across a type change even when the new
            // list does not offer it.
            if (!string.IsNullOrEmpty(gespeicherterGrad))
                CmbGrad.Text = gespeicherterGrad;
            // T-Shirt-Größen je nach Typ aktualisieren
            if (CmbTshirt != null) TshirtListeAktualisieren(typ);
        }

        // Setzt die Barcode-ID zurück auf die Mitgliedsnummer (Standard).
        private void BtnBarcodeReset_Click(object sender, RoutedEventArgs e)
        {
            // New members have no Id yet, so there is no number to fall back to and they get a
            // hint instead.
            if (_id > 0)
                TxtBarcode.Text = _id.ToString();
            else
                System.Windows.MessageBox.Show(
                    "Bitte zuerst speichern — die ID wird nach dem ersten Speichern vergeben.",
                    "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void TarifeLaden()
        {
            _alleTarife = DatenbankService.TarifeLaden();
            CmbTarif.Items.Clear();
            CmbTarif.Items.Add(new ComboBoxItem { Content = "— kein Tarif —" });
            foreach (var tarif in _alleTarife)
            {
                // The Tarif object itself goes into Tag so the selection handler can read price
                // and term from it; the Replace turns a dot decimal separator into a comma.
                var item = new ComboBoxItem { Content = $"{tarif.Bezeichnung} — {tarif.Preis:F2} EUR".Replace(".", ","), Tag = tarif };
                CmbTarif.Items.Add(item);
            }
            // The first entry has no Tag, so selecting it changes neither price nor term.
            CmbTarif.SelectedIndex = 0;
        }

        private void KurseLaden()
        {
            _alleKurse = DatenbankService.KurseLaden();
            CmbKurs.Items.Clear();
            // The first entry has no Tag and stands for no course.
            CmbKurs.Items.Add(new ComboBoxItem { Content = "— kein Kurs —" });
            foreach (var kurs in _alleKurse)
            {
                var item = new ComboBoxItem { Content = kurs.Name, Tag = kurs };
                CmbKurs.Items.Add(item);
            }
            CmbKurs.SelectedIndex = 0;
        }

        private void CmbTarif_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only entries carrying a Tarif change the form; choosing "kein Tarif" keeps the
            // current price and term.
            if (CmbTarif.SelectedItem is ComboBoxItem item && item.Tag is Tarif tarif)
            {
                // Example: a price of 49.9 becomes "49,90" in the price box.
                TxtVPreis.Text = tarif.Preis.ToString("F2").Replace(".", ",");
                // The tariff's Laufzeit must equal one of the tags 1, 6, 12 or 24 to be selected,
                // otherwise the term stays; a changed term also raises
                // CmbLaufzeit_SelectionChanged, which recalculates as well.
                SetComboBoxByTag(CmbLaufzeit, tarif.Laufzeit);
            }
            BerechneVertragsDaten();
        }

        private void CmbLaufzeit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BerechneVertragsDaten();
        }

        private void BerechneVertragsDaten()
        {
            try
            {
                // Null-conditional access lets this run from selection handlers raised during
                // construction; a missing start date counts as today.
                var beginn = DpVBeginn?.SelectedDate ?? DateTime.Today;
                var laufzeitItem = CmbLaufzeit?.SelectedItem as ComboBoxItem;
                // No selected term counts as 12 months.
                string laufzeitTag = laufzeitItem?.Tag?.ToString() ?? "12";
                // A comma is turned into a dot and parsed invariantly, so "49,90" gives 49.9;
                // empty or unparsable text gives 0 because TryParse sets its out value to 0 on
                // failure.
                double.TryParse(TxtVPreis?.Text?.Replace(",", ".") ?? "0",
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double preis);
                // Kept when the school profile cannot be read or has no row.
                double anmeldegebuehr = 25;
                try
                {
                    // A connection is opened on every recalculation, so the fee reflects the
                    // current school profile.
                    using (var agConnection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad))
                    {
                        agConnection.Open();
                        var agCmd = agConnection.CreateCommand();
                        agCmd.CommandText = "SELECT Anmeldegebuehr FROM Schulprofil WHERE Id=1";
                        var agResult = agCmd.ExecuteScalar();
                        // A NULL column comes back as DBNull, whose text is empty, so the parse
                        // fails and the fee stays 25.
                        if (agResult != null && double.TryParse(agResult.ToString().Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double agWert)) anmeldegebuehr = agWert;
                    }
                }
                catch { }

                if (TxtErsteUeberweisung != null)
                    TxtErsteUeberweisung.Text = $"{preis + anmeldegebuehr:F2} EUR".Replace(".", ",");
                if (int.TryParse(laufzeitTag, out int laufzeitMonate) && laufzeitMonate > 0)
                {
                    if (TxtVertragsende != null)
                        TxtVertragsende.Text = beginn.AddMonths(laufzeitMonate).ToString("dd.MM.yyyy");
                }
                else if (TxtVertragsende != null)
                    TxtVertragsende.Text = "—";
            }
            catch { }
        }

        private void BtnVertragDrucken_Click(object sender, RoutedEventArgs e)
        {
            // Printing needs a stored Id, so an unsaved member is turned away.
            if (_id == 0)
            {
                System.Windows.MessageBox.Show("Bitte zuerst speichern bevor der Vertrag gedruckt wird.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Built from the current control values, which may be unsaved, and fills only a subset
            // of the fields; the required-field check does not run here.
            var m = new Mitglied
            {
                Id = _id,
                Vorname = TxtVorname.Text.Trim(),
                Nachname = TxtNachname.Text.Trim(),
                Geburt = DpGeburt.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                Typ = GetComboBox(CmbTyp),
                Strasse = TxtStrasse.Text.Trim(),
                Plz = TxtPlz.Text.Trim(),
                Ort = TxtOrt.Text.Trim(),
                Telefon = TxtTelefon.Text.Trim(),
                Email = TxtEmail.Text.Trim(),
                VBeginn = DpVBeginn.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                VLaufzeit = (CmbLaufzeit.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "",
                VPreis = TxtVPreis.Text.Trim(),
                Tshirt = GetComboBox(CmbTshirt),
                ErzVorname = TxtErzVorname.Text.Trim(),
                ErzNachname = TxtErzNachname.Text.Trim(),
                FotoEinwilligung = GetComboBox(CmbFoto),
                FotoPfad = _fotoPfad,
                Barcode = TxtBarcode.Text.Trim()
            };
            new MitgliedVertragDruckWindow(m);
        }

        /// <summary>
        /// Selects the first item whose Content equals the value exactly; with no match, including
        /// a null value, the selection is left unchanged.
        /// </summary>
        private void SetComboBox(System.Windows.Controls.ComboBox cmb, string wert)
        {
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                if ((cmb.Items[i] as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() == wert)
                { cmb.SelectedIndex = i; return; }
            }
        }

        /// <summary>
        /// Works like SetComboBox but compares the item's Tag text, which for CmbLaufzeit holds the
        /// term in months.
        /// </summary>
        private void SetComboBoxByTag(System.Windows.Controls.ComboBox cmb, string tag)
        {
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                if ((cmb.Items[i] as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() == tag)
                { cmb.SelectedIndex = i; return; }
            }
        }

        private string GetComboBox(System.Windows.Controls.ComboBox cmb)
        {
            // Falls back to the typed text when no item is selected, which matters for the
            // editable grade box, and to an empty string when both are null.
            return (cmb.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? cmb.Text ?? "";
        }

        private void BtnFoto_Click(object sender, RoutedEventArgs e)
        {
            // A null path means the choice was cancelled, so the previous photo and path stay.
            string pfad = FotoService.FotoAuswaehlen();
            if (pfad != null)
            {
                _fotoPfad = pfad;
                // Bild sofort in der Vorschau anzeigen
                ImgFoto.Source = FotoService.FotoLaden(pfad);
            }
        }

        private void BtnFotoEntfernen_Click(object sender, RoutedEventArgs e)
        {
            // Only the path and preview are cleared; the saved member then gets an empty FotoPfad.
            _fotoPfad = "";
            ImgFoto.Source = null;
        }

        // Bestimmt ob SEPA-Tab sichtbar ist
        private void SepaTabSichtbarkeitSetzen()
        {
            try
            {
                // The tab starts visible from the XAML; a failing query leaves it so, while a
                // missing row or any value other than "1" collapses it.
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT SepaAktiv FROM Schulprofil WHERE Id=1";
                var r = cmd.ExecuteScalar();
                bool sepaAktiv = r != null && r.ToString() == "1";
                if (TabSepa != null)
                    TabSepa.Visibility = sepaAktiv ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        // SEPA-Felder laden
        private void SepaFelder_Laden(int mitgliedId)
        {
            // When the tab is hidden nothing is loaded and the SEPA fields stay empty.
            if (TabSepa == null || TabSepa.Visibility != Visibility.Visible) return;
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                conn.Open();
                var cmd = conn.CreateCommand();
                // If the SEPA columns do not exist yet this query throws and the catch leaves
                // every field empty; SepaFelder_Speichern creates the columns.
                cmd.CommandText = "SELECT SepaIban, SepaBic, SepaKontoinhaber, SepaMandatsRef, SepaMandatsDatum, SepaLastschriftart, SepaBank, SepaMandatVorhanden FROM Mitglieder WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", mitgliedId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    TxtSepaIban.Text = r.IsDBNull(0) ? "" : r.GetString(0);
                    TxtSepaBic.Text = r.IsDBNull(1) ? "" : r.GetString(1);
                    TxtSepaKontoinhaber.Text = r.IsDBNull(2) ? "" : r.GetString(2);
                    TxtSepaMandatsRef.Text = r.IsDBNull(3) ? "" : r.GetString(3);
                    if (!r.IsDBNull(4) && DateTime.TryParse(r.GetString(4), out DateTime md))
                        DpSepaMandatsDatum.SelectedDate = md;
                    // A NULL type counts as FRST; the stored code is matched against the start of
                    // each entry's text, e.g. "RCUR" selects "RCUR (Folgelastschrift)".
                    string lsart = r.IsDBNull(5) ? "FRST" : r.GetString(5);
                    foreach (System.Windows.Controls.ComboBoxItem ci in CmbSepaLastschriftart.Items)
                        if (ci.Content.ToString().StartsWith(lsart)) { CmbSepaLastschriftart.SelectedItem = ci; break; }
                    TxtSepaBank.Text = r.IsDBNull(6) ? "" : r.GetString(6);
                    ChkSepaMandatVorhanden.IsChecked = !r.IsDBNull(7) && r.GetInt32(7) == 1;
                }
                else if (mitgliedId > 0)
                {
                    // Kein Datensatz — Mandatsreferenz automatisch vorschlagen
                    TxtSepaMandatsRef.Text = $"MANDAT-{mitgliedId:D6}-{DateTime.Now:yyyyMMdd}";
                    // Together with the reference above, which is MANDAT-, the Id padded to six
                    // digits and today's date as yyyyMMdd (Id 42 gives MANDAT-000042- and the
                    // date), the mandate date defaults to today.
                    DpSepaMandatsDatum.SelectedDate = DateTime.Today;
                }
            }
            catch { }
        }

        // SEPA-Felder speichern
        private void SepaFelder_Speichern(int mitgliedId)
        {
            // Skipped while the tab is hidden, so the stored SEPA columns keep their values.
            if (TabSepa == null || TabSepa.Visibility != Visibility.Visible) return;
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                conn.Open();
                // Spalten falls noch nicht vorhanden (für bestehende DBs)
                string[] spaltenAnlegen =
                {
                    "ALTER TABLE Mitglieder ADD COLUMN SepaIban TEXT DEFAULT ''",
                    "ALTER TABLE Mitglieder ADD COLUMN SepaBic TEXT DEFAULT ''",
                    "ALTER TABLE Mitglieder ADD COLUMN SepaKontoinhaber TEXT DEFAULT ''",
                    "ALTER TABLE Mitglieder ADD COLUMN SepaMandatsRef TEXT DEFAULT ''",
                    "ALTER TABLE Mitglieder ADD COLUMN SepaMandatsDatum TEXT DEFAULT ''",
                    "ALTER TABLE Mitglieder ADD COLUMN SepaLastschriftart TEXT DEFAULT 'FRST'",
                    "ALTER TABLE Mitglieder ADD COLUMN SepaBank TEXT DEFAULT ''",
                    "ALTER TABLE Mitglieder ADD COLUMN SepaMandatVorhanden INTEGER DEFAULT 0"
                };
                // Each ALTER runs on its own and its error is ignored, so a column that already
                // exists, which SQLite refuses to add again, stops neither the other ALTERs nor
                // the update.
                foreach (string sql in spaltenAnlegen)
                {
                    try { var ac = conn.CreateCommand(); ac.CommandText = sql; ac.ExecuteNonQuery(); } catch { }
                }
                // Keeps only the code before the first space, e.g. "OOFF (Einmallastschrift)"
                // becomes "OOFF"; with nothing selected FRST is written.
                string lsart = (CmbSepaLastschriftart.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()?.Split(' ')[0] ?? "FRST";
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"UPDATE Mitglieder SET
                    SepaIban=$iban, SepaBic=$bic, SepaKontoinhaber=$ki,
                    SepaMandatsRef=$ref, SepaMandatsDatum=$dat,
                    SepaLastschriftart=$ls, SepaBank=$bank, SepaMandatVorhanden=$mv
                    WHERE Id=$id";
                cmd.Parameters.AddWithValue("$iban", TxtSepaIban.Text.Trim());
                cmd.Parameters.AddWithValue("$bic", TxtSepaBic.Text.Trim());
                cmd.Parameters.AddWithValue("$ki", TxtSepaKontoinhaber.Text.Trim());
                cmd.Parameters.AddWithValue("$ref", TxtSepaMandatsRef.Text.Trim());
                // Dates are stored as yyyy-MM-dd text, which the loader parses back; no date is
                // stored as an empty string.
                cmd.Parameters.AddWithValue("$dat", DpSepaMandatsDatum.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
                cmd.Parameters.AddWithValue("$ls", lsart);
                cmd.Parameters.AddWithValue("$bank", TxtSepaBank.Text.Trim());
                cmd.Parameters.AddWithValue("$mv", ChkSepaMandatVorhanden.IsChecked == true ? 1 : 0);
                cmd.Parameters.AddWithValue("$id", mitgliedId);
                // Changes only an existing row with this Id, and any error is swallowed by the
                // catch below.
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first gap with a message, so one
        /// problem is reported per save attempt.
        /// </summary>
        private bool PflichtfelderPruefen()
        {
            if (string.IsNullOrWhiteSpace(TxtVorname.Text) || string.IsNullOrWhiteSpace(TxtNachname.Text))
            {
                System.Windows.MessageBox.Show("Bitte Vor- und Nachname eingeben.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!DpGeburt.SelectedDate.HasValue)
            {
                System.Windows.MessageBox.Show("Bitte das Geburtsdatum angeben.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(TxtStrasse.Text))
            {
                System.Windows.MessageBox.Show("Bitte Straße und Hausnummer angeben.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            string plzPruef = TxtPlz.Text.Trim();
            // The PLZ must be exactly five digits after trimming, so "1234" or "12a45" fail; the
            // same rule gates the town lookup on focus loss.
            if (plzPruef.Length != 5 || !plzPruef.All(char.IsDigit))
            {
                System.Windows.MessageBox.Show("Die PLZ muss genau 5 Ziffern haben.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtPlz.Focus();
                return false;
            }
            if (string.IsNullOrWhiteSpace(TxtOrt.Text))
            {
                System.Windows.MessageBox.Show("Bitte den Ort angeben.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(TxtTelefon.Text))
            {
                System.Windows.MessageBox.Show("Bitte eine Telefonnummer angeben — vertragsrelevant.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtTelefon.Focus();
                return false;
            }
            // Requires only a non-blank text containing "@", so "a@b" passes.
            if (string.IsNullOrWhiteSpace(TxtEmail.Text) || !TxtEmail.Text.Contains("@"))
            {
                System.Windows.MessageBox.Show("Bitte eine gültige E-Mail-Adresse angeben — vertragsrelevant.", "Pflichtfeld", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtEmail.Focus();
                return false;
            }
            return true;
        }

        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is built or saved unless every required field passes.
            if (!PflichtfelderPruefen()) return;
            string gradText = CmbGrad.Text.Trim();
            // A non-empty chosen list entry wins over the typed text; the empty first entry or no
            // selection keeps the typed grade, which may be one the list does not offer.
            if (CmbGrad.SelectedItem is ComboBoxItem gradItem)
            {
                string chosenGrad = gradItem.Content?.ToString() ?? "";
                if (!string.IsNullOrEmpty(chosenGrad))
                    gradText = chosenGrad;
            }
            var m = new Mitglied
            {
                Id = _id,
                Vorname = TxtVorname.Text.Trim(),
                Nachname = TxtNachname.Text.Trim(),
                Geburt = DpGeburt.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                Typ = GetComboBox(CmbTyp),
                Strasse = TxtStrasse.Text.Trim(),
                Plz = TxtPlz.Text.Trim(),
                Ort = TxtOrt.Text.Trim(),
                Telefon = TxtTelefon.Text.Trim(),
                Email = TxtEmail.Text.Trim(),
                Status = GetComboBox(CmbStatus),
                Grad = gradText,
                Funktion = GetComboBox(CmbFunktion),
                VBeginn = DpVBeginn.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                VLaufzeit = (CmbLaufzeit.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "",
                VPreis = TxtVPreis.Text.Trim(),
                Tshirt = GetComboBox(CmbTshirt),
                KuendigungsDatum = DpKuendigung.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                ErzVorname = TxtErzVorname.Text.Trim(),
                ErzNachname = TxtErzNachname.Text.Trim(),
                ErzTelefon = TxtErzTelefon.Text.Trim(),
                ErzEmail = TxtErzEmail.Text.Trim(),
                ErzAdresse = TxtErzAdresse.Text.Trim(),
                Notizen = TxtNotizen.Text.Trim(),
                FotoEinwilligung = GetComboBox(CmbFoto),
                FotoPfad = _fotoPfad,
                Barcode = TxtBarcode.Text.Trim(),
                TrainerBarcode = TxtTrainerBarcode.Text.Trim(),
                Stundensatz = TxtTrainerStundensatz.Text.Trim()
        };
            int mitgliedId;
            try
            {
                // Only LizenzLimitException is handled here; any other exception leaves this
                // handler with the dialog still open.
                mitgliedId = DatenbankService.MitgliedSpeichern(m);
            }
            catch (LizenzLimitException ex)
            {
                System.Windows.MessageBox.Show(ex.Message,
                    "Mitgliederlimit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;  // Dialog offen lassen, damit die Eingaben nicht verloren gehen.
            }
            // The Id returned by the save replaces 0 for a new member, so the sync service and the
            // SEPA save see the stored Id.
            m.Id = mitgliedId;
            LernplattformSyncService.ZugangUndGradMelden(m);

            // A positive Id writes the SEPA fields directly; otherwise the newest row with the
            // same first and last name supplies the Id.
            if (m.Id > 0)
                SepaFelder_Speichern(m.Id);
            else
            {
                // Neues Mitglied — letztes Insert-ID holen
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Id FROM Mitglieder WHERE Vorname=$v AND Nachname=$n ORDER BY Id DESC LIMIT 1";
                cmd.Parameters.AddWithValue("$v", m.Vorname);
                cmd.Parameters.AddWithValue("$n", m.Nachname);
                // Convert.ToInt32 turns a null result, when no row matches, into 0, which skips
                // the SEPA save.
                int newId = Convert.ToInt32(cmd.ExecuteScalar());
                if (newId > 0) SepaFelder_Speichern(newId);
            }
            // Setting DialogResult closes the dialog and returns true to the ShowDialog caller.
            DialogResult = true;
        }

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Closes with false, so the caller sees the edit as cancelled and nothing is written.
            DialogResult = false;
        }

        // ── PLZ → Ort (Autofill) ─────────────────────────────────────────────
        // Nur wenn das Ort-Feld noch leer ist: füllt den Ort vorschlagsweise aus.
        // Vorhandene Eingaben bleiben unangetastet.
        private void TxtPlz_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            string plz = TxtPlz.Text.Trim();
            if (plz.Length != 5 || !plz.All(char.IsDigit)) return;
            if (!string.IsNullOrWhiteSpace(TxtOrt.Text)) return;  // nichts überschreiben

            // An empty answer from PlzService leaves the town field blank.
            string ort = PlzService.OrtFuerPlz(plz);
            if (!string.IsNullOrEmpty(ort)) TxtOrt.Text = ort;
        }
    }
}
