/*
 * Dialog that creates or edits a member's contract. The member comes from a search dialog or from
 * an existing Vertrag, and the tariff list comes from DatenbankService. Choosing a tariff prefills
 * price and term. Saving writes no Vertrag record: it copies start date, term digits, price,
 * status and notes onto the member row and updates that row. It then builds a Vertrag in memory
 * only to show it in VertragDruckWindow. The window closes with DialogResult true only after that
 * print dialog returns.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SifuOrga
{
    public partial class VertragErstellenWindow : Window
    {
        /// <summary>
        /// Null for a new contract and set only by the edit constructor; TarifeLaden reads it to
        /// preselect the stored tariff.
        /// </summary>
        private readonly Vertrag?  _vertrag;
        /// <summary>
        /// 0 means no member has been chosen yet, and BtnSpeichern refuses to save in that state.
        /// </summary>
        private int    _mitgliedId;
        private string _mitgliedName = "";
        private List<Tarif> _alleTarife = new();

        public VertragErstellenWindow()
        {
            InitializeComponent();
            DpBeginn.SelectedDate = DateTime.Today;
            TarifeLaden();
        }

        public VertragErstellenWindow(Vertrag vertrag)
        {
            InitializeComponent();
            _vertrag              = vertrag;
            TxtTitel.Text         = "Vertrag bearbeiten";
            _mitgliedId           = vertrag.MitgliedId;
            _mitgliedName         = vertrag.MitgliedName;
            TxtMitglied.Text      = vertrag.MitgliedName;
            // An unparsable stored start date falls back to today instead of leaving the picker
            // empty.
            DpBeginn.SelectedDate = DateTime.TryParse(vertrag.Beginn, out DateTime d) ? d : DateTime.Today;
            // Called after _vertrag is set so the stored tariff can be preselected. Term, price
            // and notes are assigned afterwards, so the contract's own values stay in the fields
            // even if preselecting the tariff filled in tariff defaults.
            TarifeLaden();
            TxtLaufzeit.Text      = vertrag.Laufzeit;
            // Two decimals with a comma, e.g. 49.9 becomes "49,90", the same form BtnSpeichern
            // parses back.
            TxtPreis.Text         = vertrag.Preis.ToString("F2").Replace(".", ",");
            TxtNotizen.Text       = vertrag.Notizen;
            // Status vorauswählen
            foreach (System.Windows.Controls.ComboBoxItem item in CmbStatus.Items)
                if (item.Content.ToString() == vertrag.Status)
                { CmbStatus.SelectedItem = item; break; }
        }

        // ── Tarife laden → ComboBox füllen ───────────────────────
        private void TarifeLaden()
        {
            _alleTarife = DatenbankService.TarifeLaden();
            // The items are rebuilt on each call, and index 0 is a placeholder without a Tag, so a
            // tariff's combo index is its list index plus one.
            CmbTarif.Items.Clear();
            // Erster Eintrag: kein Tarif
            CmbTarif.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "— kein Tarif —" });
            foreach (var t in _alleTarife)
                CmbTarif.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = $"{t.Bezeichnung} — {t.Preis:F2} EUR".Replace(".", ","),
                    Tag     = t
                });
            // A new contract, or a stored tariff name with no match, ends on the "kein Tarif"
            // entry.
            CmbTarif.SelectedIndex = 0;

            // Bei Bearbeitung: passenden Tarif vorauswählen
            if (_vertrag != null)
                for (int i = 1; i < CmbTarif.Items.Count; i++)
                {
                    // Matching uses Bezeichnung only, so the first tariff with that name wins.
                    if (CmbTarif.Items[i] is System.Windows.Controls.ComboBoxItem cbi
                     && cbi.Tag is Tarif t
                     && t.Bezeichnung == _vertrag.TarifBezeichnung)
                    { CmbTarif.SelectedIndex = i; break; }
                }
        }

        // ── Tarif-Auswahl → Felder vorausfüllen ──────────────────
        private void CmbTarif_SelectionChanged(object? sender,
                                               System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The placeholder carries no Tarif in its Tag, so choosing it leaves the price and
            // term fields unchanged.
            if (CmbTarif.SelectedItem is System.Windows.Controls.ComboBoxItem cbi
                && cbi.Tag is Tarif t)
            {
                TxtPreis.Text    = t.Preis.ToString("F2").Replace(".", ",");
                TxtLaufzeit.Text = t.Laufzeit;
            }
        }

        private void BtnMitgliedSuchen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MitgliedSucheWindow();
            // Only a confirmed dialog with a selected member changes the choice; cancelling keeps
            // the previous member.
            if (dialog.ShowDialog() == true && dialog.GewaehltesMitglied != null)
            {
                _mitgliedId   = dialog.GewaehltesMitglied.Id;
                _mitgliedName = $"{dialog.GewaehltesMitglied.Vorname} {dialog.GewaehltesMitglied.Nachname}";
                TxtMitglied.Text = _mitgliedName;
            }
        }

        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            if (_mitgliedId == 0)
            {
                MessageBox.Show("Bitte ein Mitglied auswählen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (DpBeginn.SelectedDate == null)
            {
                MessageBox.Show("Bitte ein Startdatum angeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The comma is swapped for a dot and the text parsed invariantly, so "49,90" gives
            // 49.9. A blank field passes this check with preis left at 0 by TryParse, so it is
            // saved as "0,00".
            if (!double.TryParse(TxtPreis.Text.Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double preis)
                && TxtPreis.Text.Trim() != "")
            {
                MessageBox.Show("Bitte einen gültigen Preis angeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Tarifbezeichnung aus ComboBox-Tag holen
            string tarifBez = "";
            if (CmbTarif.SelectedItem is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag is Tarif t)
                tarifBez = t.Bezeichnung;
            
            // Reloads the member by id so the update works on current data and Typ comes from the
            // stored row. A member deleted in the meantime aborts the save here.
            var mitglied = DatenbankService.MitgliederLaden("")
               .FirstOrDefault(m => m.Id == _mitgliedId);   // ← State-ID
            if (mitglied == null)
            {
                MessageBox.Show("Mitglied wurde nicht gefunden (evtl. zwischenzeitlich gelöscht).",
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            mitglied.VBeginn     = DpBeginn.SelectedDate.Value.ToString("yyyy-MM-dd");
            // Keeps only the digits, e.g. "12 Monate" becomes "12", while the Vertrag below still
            // receives the full trimmed text.
            mitglied.VLaufzeit   = new string(TxtLaufzeit.Text.Where(char.IsDigit).ToArray());
            mitglied.VPreis      = preis.ToString("F2").Replace(".", ",");
            // Falls back to "aktiv" when no status item is selected.
            mitglied.Status      = (CmbStatus.SelectedItem 
                  as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "aktiv";
            mitglied.Notizen     = TxtNotizen.Text.Trim();
            DatenbankService.MitgliedSpeichern(mitglied);   // ← Update statt Insert

            var vertrag = new Vertrag
            {
                MitgliedId       = _mitgliedId,
                MitgliedName     = _mitgliedName,
                Typ              = mitglied.Typ,            // ← aktueller Typ aus DB
                TarifBezeichnung = tarifBez,
                Beginn           = mitglied.VBeginn,
                Laufzeit         = TxtLaufzeit.Text.Trim(),
                Preis            = preis,
                Status           = mitglied.Status,
                Notizen          = TxtNotizen.Text.Trim()
            };

            // Modal, with this window as owner, so DialogResult is set only once the print view
            // has been closed.
            new VertragDruckWindow(vertrag) { Owner = this }.ShowDialog();
            DialogResult = true;   // nach Druckfenster schließen
        }

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
