/*
 * Dialog that creates or edits a VtUebung. BloeckeLaden fills the block combo from the VtBloecke
 * table, and the constructor preselects a block. BtnSpeichern then inserts a new row or updates
 * the existing one in VtUebungen over its own SQLite connection.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    public partial class VtUebungBearbeitenWindow : Window
    {
        private List<VtBlock> _bloecke = new();
        private readonly VtUebung? _uebung;
        /// <summary>
        /// Used only when creating, to preselect the block passed in; when editing, the exercise's
        /// own BlockId decides.
        /// </summary>
        private readonly int _blockId;

        public VtUebungBearbeitenWindow(VtUebung? uebung, int blockId)
        {
            InitializeComponent();
            _uebung = uebung;
            _blockId = blockId;
            BloeckeLaden();

            if (uebung != null)
            {
                TxtTitel.Text = "Übung bearbeiten";
                TxtUebungTitel.Text = uebung.Titel;
                TxtBeschreibung.Text = uebung.Beschreibung;
                TxtSortierung.Text = uebung.Sortierung.ToString();
                // Index i in _bloecke equals the combo index because the list is the ItemsSource.
                // With no matching block, the first block chosen by BloeckeLaden stays selected.
                for (int i = 0; i < _bloecke.Count; i++)
                    if (_bloecke[i].Id == uebung.BlockId) { CmbBlock.SelectedIndex = i; break; }
            }
            else
            {
                for (int i = 0; i < _bloecke.Count; i++)
                    if (_bloecke[i].Id == blockId) { CmbBlock.SelectedIndex = i; break; }
            }
        }

        private void BloeckeLaden()
        {
            using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Sorted by Sortierung, then Name, which is also the order shown in the combo.
            cmd.CommandText = "SELECT Id, Name, Farbe FROM VtBloecke ORDER BY Sortierung, Name";
            _bloecke = new List<VtBlock>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                _bloecke.Add(new VtBlock
                {
                    Id = r.GetInt32(0),
                    Name = r.IsDBNull(1) ? "" : r.GetString(1),
                    Farbe = r.IsDBNull(2) ? "#4CAF82" : r.GetString(2)
                });
            CmbBlock.ItemsSource = _bloecke;
            // An empty table leaves no selection, and saving then stops at the block check.
            if (_bloecke.Count > 0) CmbBlock.SelectedIndex = 0;
        }

        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtUebungTitel.Text))
            {
                MessageBox.Show("Bitte einen Titel eingeben.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var block = CmbBlock.SelectedItem as VtBlock;
            if (block == null)
            {
                MessageBox.Show("Bitte einen Block auswählen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Non-numeric text leaves sortierung at 0, so "abc" is saved as 0.
            int.TryParse(TxtSortierung.Text, out int sortierung);

            using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            if (_uebung == null)
            {
                // New exercises always start with Aktiv 1, while the update below leaves Aktiv as
                // it is.
                cmd.CommandText = @"INSERT INTO VtUebungen (BlockId, Titel, Beschreibung, Sortierung, Aktiv)
                                    VALUES ($bid, $t, $b, $s, 1)";
            }
            else
            {
                cmd.CommandText = @"UPDATE VtUebungen SET BlockId=$bid, Titel=$t,
                                    Beschreibung=$b, Sortierung=$s WHERE Id=$id";
                // $id is bound only for the update; the parameters shared by both statements
                // follow.
                cmd.Parameters.AddWithValue("$id", _uebung.Id);
            }
            cmd.Parameters.AddWithValue("$bid", block.Id);
            cmd.Parameters.AddWithValue("$t", TxtUebungTitel.Text.Trim());
            cmd.Parameters.AddWithValue("$b", TxtBeschreibung.Text.Trim());
            cmd.Parameters.AddWithValue("$s", sortierung);
            cmd.ExecuteNonQuery();
            DialogResult = true;
        }

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
