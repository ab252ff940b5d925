/*
 * Manages login accounts in the SQLite table Benutzer: it creates the table and seeds an admin row
 * when the table is empty, lists the accounts in a grid, and adds, edits and deletes them; it also
 * lets the logged-in user change their own password. Each database step opens its own connection
 * to DatenbankService.DbPfad. The form state rests on _aktuellerBenutzer: null means a save
 * inserts a new row, otherwise it updates that row's Id. Five password inputs each pair a
 * PasswordBox with a plain TextBox, and a flag per pair records which control currently holds the
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    /// <summary>
    /// One row of the Benutzer table as the grid shows it; the password hash is never read into it.
    /// </summary>
    public class Benutzer
    {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string Anzeigename { get; set; } = "";
        public string Rolle { get; set; } = "";
        public bool Aktiv { get; set; } = true;
        public string AktivAnzeige => Aktiv ? "✓" : "✕";
    }

    public partial class EinstellungenView : UserControl
    {
        /// <summary>
        /// The account being edited, or null in new-user mode, which turns a save into an INSERT
        /// instead of an UPDATE.
        /// </summary>
        private Benutzer? _aktuellerBenutzer;

        // Augen-Zustände
        private bool _auge1 = false, _auge2 = false, _auge3 = false, _auge4 = false, _auge5 = false;

        public EinstellungenView()
        {
            InitializeComponent();
            TabelleAnlegen();
            BenutzerLaden();
            // Delete stays hidden until a grid row is selected, because it acts on
            // _aktuellerBenutzer.
            BtnBenutzerLoeschen.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Repeatable: CREATE TABLE IF NOT EXISTS leaves an existing table alone, and the seed
        /// below only runs on an empty table, so calls after the first add nothing.
        /// </summary>
        internal static void TabelleAnlegen()
        {
            using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Benutzer (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Username TEXT UNIQUE NOT NULL,
                Anzeigename TEXT DEFAULT '',
                PasswordHash TEXT NOT NULL,
                Rolle TEXT DEFAULT 'Empfang',
                Aktiv INTEGER DEFAULT 1,
                ErstelltAm TEXT DEFAULT (datetime('now','localtime')),
                LetzterLogin TEXT DEFAULT '')";
            cmd.ExecuteNonQuery();

            // Standard-Admin anlegen falls Tabelle leer
            var countCmd = conn.CreateCommand();
            countCmd.CommandText = "SELECT COUNT(*) FROM Benutzer";
            // SQLite returns COUNT(*) as a 64-bit integer, so the boxed scalar must be unboxed as
            // long; unboxing it as int would throw.
            if ((long)countCmd.ExecuteScalar()! == 0)
            {
                var insertCmd = conn.CreateCommand();
                insertCmd.CommandText = @"INSERT INTO Benutzer (Username, Anzeigename, PasswordHash, Rolle)
                                    VALUES ('admin', 'Administrator', $hash, 'Admin')";
                // Only the hash is bound; Aktiv, ErstelltAm and LetzterLogin take their column
                // defaults.
                insertCmd.Parameters.AddWithValue("$hash", HashPasswort("admin123"));
                insertCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The seed, the save and the password change all hash through this method, so every stored
        /// value uses the same scheme.
        /// </summary>
        private static string HashPasswort(string passwort) => PasswortHash.Erzeugen(passwort);

        /// <summary>
        /// The flag is passed by ref so the matching _augeN field itself flips. The text is copied
        /// into the control about to be shown before the swap, so characters typed in either
        /// control survive each toggle.
        /// </summary>
        private void TogglePasswort(ref bool sichtbar, PasswordBox box, TextBox klar, Button btn)
        {
            sichtbar = !sichtbar;
            if (sichtbar)
            {
                klar.Text = box.Password;
                klar.Visibility = Visibility.Visible;
                box.Visibility = Visibility.Collapsed;
                btn.Content = "🙈";
            }
            else
            {
                box.Password = klar.Text;
                box.Visibility = Visibility.Visible;
                klar.Visibility = Visibility.Collapsed;
                btn.Content = "👁";
            }
        }

        /// <summary>
        /// Reads whichever control is visible; the hidden one can hold stale text, because edits
        /// are only copied across on the next toggle.
        /// </summary>
        private string PwdWert(bool sichtbar, PasswordBox box, TextBox klar) =>
            sichtbar ? klar.Text : box.Password;

        /// <summary>
        /// Each eye button drives one password pair and its own flag; the sender is cast so its
        /// icon can change.
        /// </summary>
        private void BtnAuge1_Click(object sender, RoutedEventArgs e)
            => TogglePasswort(ref _auge1, PwdPasswort, PwdPasswortKlar, (Button)sender);
        private void BtnAuge2_Click(object sender, RoutedEventArgs e)
            => TogglePasswort(ref _auge2, PwdPasswort2, PwdPasswort2Klar, (Button)sender);
        private void BtnAuge3_Click(object sender, RoutedEventArgs e)
            => TogglePasswort(ref _auge3, PwdAlt, PwdAltKlar, (Button)sender);
        private void BtnAuge4_Click(object sender, RoutedEventArgs e)
            => TogglePasswort(ref _auge4, PwdNeu, PwdNeuKlar, (Button)sender);
        private void BtnAuge5_Click(object sender, RoutedEventArgs e)
            => TogglePasswort(ref _auge5, PwdNeu2, PwdNeu2Klar, (Button)sender);

        /// <summary>
        /// NULL text columns become empty strings, and Aktiv counts as true only when the stored
        /// value is exactly 1.
        /// </summary>
        private void BenutzerLaden()
        {
            using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, Username, Anzeigename, Rolle, Aktiv FROM Benutzer ORDER BY Rolle, Username";
            var liste = new List<Benutzer>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                liste.Add(new Benutzer
                {
                    Id = r.GetInt32(0),
                    Username = r.IsDBNull(1) ? "" : r.GetString(1),
                    Anzeigename = r.IsDBNull(2) ? "" : r.GetString(2),
                    Rolle = r.IsDBNull(3) ? "" : r.GetString(3),
                    Aktiv = r.GetInt32(4) == 1
                });
            BenutzerGrid.ItemsSource = liste;
        }

        private void BenutzerGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedItem to null, as the new and cancel handlers do, also raises this
            // event; returning early leaves the form as those handlers set it.
            if (BenutzerGrid.SelectedItem is not Benutzer b) return;
            _aktuellerBenutzer = b;
            TxtBenutzerTitel.Text = "Benutzer bearbeiten";
            TxtUsername.Text = b.Username;
            TxtAnzeigename.Text = b.Anzeigename;
            SetComboBox(CmbRolle, b.Rolle);
            ChkAktiv.IsChecked = b.Aktiv;
            // Password fields start empty because saving an existing user with no password keeps
            // the stored hash.
            PwdPasswort.Password = "";
            PwdPasswort2.Password = "";
            PwdPasswortKlar.Text = "";
            PwdPasswort2Klar.Text = "";
            BtnBenutzerLoeschen.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Selects the first item whose content text equals wert; if none matches, the previous
        /// selection stays.
        /// </summary>
        private void SetComboBox(ComboBox cmb, string wert)
        {
            for (int i = 0; i < cmb.Items.Count; i++)
                if ((cmb.Items[i] as ComboBoxItem)?.Content?.ToString() == wert)
                { cmb.SelectedIndex = i; break; }
        }

        private void BtnNeuerBenutzer_Click(object sender, RoutedEventArgs e)
        {
            _aktuellerBenutzer = null;
            BenutzerGrid.SelectedItem = null;
            TxtBenutzerTitel.Text = "Neuer Benutzer";
            TxtUsername.Text = "";
            TxtAnzeigename.Text = "";
            // A new account starts on the third role item.
            CmbRolle.SelectedIndex = 2;
            ChkAktiv.IsChecked = true;
            PwdPasswort.Password = "";
            PwdPasswort2.Password = "";
            PwdPasswortKlar.Text = "";
            PwdPasswort2Klar.Text = "";
            BtnBenutzerLoeschen.Visibility = Visibility.Collapsed;
            TxtUsername.Focus();
        }

        /// <summary>
        /// Checks run in order: the username is required; a typed password must match its repeat
        /// and have at least 6 characters before it is hashed; an empty password is accepted only
        /// when editing. Example: editing with both password fields empty runs the UPDATE that
        /// leaves PasswordHash unchanged.
        /// </summary>
        private void BtnBenutzerSpeichern_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtUsername.Text))
            {
                MessageBox.Show("Bitte einen Benutzernamen eingeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string pw1 = PwdWert(_auge1, PwdPasswort, PwdPasswortKlar);
            string pw2 = PwdWert(_auge2, PwdPasswort2, PwdPasswort2Klar);

            string? hashedPw = null;
            if (!string.IsNullOrEmpty(pw1))
            {
                if (pw1 != pw2)
                {
                    MessageBox.Show("Die Passwörter stimmen nicht überein.", "Fehler",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (pw1.Length < 6)
                {
                    MessageBox.Show("Das Passwort muss mindestens 6 Zeichen lang sein.", "Hinweis",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                hashedPw = HashPasswort(pw1);
            }
            else if (_aktuellerBenutzer == null)
            {
                MessageBox.Show("Bitte ein Passwort für den neuen Benutzer eingeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Without a selected ComboBoxItem the role falls back to Empfang, the same value as
            // the column default.
            string rolle = (CmbRolle.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Empfang";

            using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();

            try
            {
                // The three cases differ only in SQL text and in the $pw and $id parameters; the
                // shared parameters are added after the branch, which works because binding
                // happens at execution.
                if (_aktuellerBenutzer == null)
                {
                    // Neuer Benutzer
                    cmd.CommandText = @"INSERT INTO Benutzer (Username, Anzeigename, PasswordHash, Rolle, Aktiv)
                                        VALUES ($u, $an, $pw, $r, $a)";
                    // Not null here, since a new user without a password already returned earlier.
                    cmd.Parameters.AddWithValue("$pw", hashedPw!);
                }
                else
                {
                    if (hashedPw != null)
                    {
                        cmd.CommandText = @"UPDATE Benutzer SET Username=$u, Anzeigename=$an,
                                            PasswordHash=$pw, Rolle=$r, Aktiv=$a WHERE Id=$id";
                        cmd.Parameters.AddWithValue("$pw", hashedPw);
                    }
                    else
                    {
                        cmd.CommandText = @"UPDATE Benutzer SET Username=$u, Anzeigename=$an,
                                            Rolle=$r, Aktiv=$a WHERE Id=$id";
                    }
                    cmd.Parameters.AddWithValue("$id", _aktuellerBenutzer.Id);
                }

                // Usernames are stored trimmed and lower-cased, so "Anna " and "anna" collide on
                // the UNIQUE column.
                cmd.Parameters.AddWithValue("$u", TxtUsername.Text.Trim().ToLower());
                cmd.Parameters.AddWithValue("$an", TxtAnzeigename.Text.Trim());
                cmd.Parameters.AddWithValue("$r", rolle);
                cmd.Parameters.AddWithValue("$a", ChkAktiv.IsChecked == true ? 1 : 0);
                cmd.ExecuteNonQuery();

                BenutzerLaden();
                MessageBox.Show("Benutzer gespeichert.", "Gespeichert",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A duplicate username breaks the UNIQUE constraint, which is detected by that
                // word in the error text; any other error is shown verbatim.
                if (ex.Message.Contains("UNIQUE"))
                    MessageBox.Show("Dieser Benutzername ist bereits vergeben.", "Fehler",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show("Fehler: " + ex.Message, "Fehler",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBenutzerAbbrechen_Click(object sender, RoutedEventArgs e)
        {
            _aktuellerBenutzer = null;
            BenutzerGrid.SelectedItem = null;
            TxtBenutzerTitel.Text = "Neuer Benutzer";
            TxtUsername.Text = "";
            TxtAnzeigename.Text = "";
            // Cancel resets the role to the first item, while the new-user button picks the third.
            CmbRolle.SelectedIndex = 0;
            ChkAktiv.IsChecked = true;
            PwdPasswort.Password = "";
            PwdPasswort2.Password = "";
            PwdPasswortKlar.Text = "";
            PwdPasswort2Klar.Text = "";
            BtnBenutzerLoeschen.Visibility = Visibility.Collapsed;
        }

        private void BtnBenutzerLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if (_aktuellerBenutzer == null) return;
            // Compared with App.AktuellerBenutzer so the logged-in account cannot remove its own
            // row.
            if (_aktuellerBenutzer.Username == App.AktuellerBenutzer)
            {
                MessageBox.Show("Sie können sich nicht selbst löschen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show($"Benutzer '{_aktuellerBenutzer.Username}' wirklich löschen?",
                "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Benutzer WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", _aktuellerBenutzer.Id);
            cmd.ExecuteNonQuery();
            // Reusing the cancel handler returns the form to new-user mode, so _aktuellerBenutzer
            // no longer points at the deleted row.
            BtnBenutzerAbbrechen_Click(sender, e);
            BenutzerLaden();
        }

        /// <summary>
        /// Acts on the logged-in account named by App.AktuellerBenutzer, not on the grid selection.
        /// It runs the empty, match and length checks first, then verifies the old password, and
        /// only then stores a hash of the new one.
        /// </summary>
        private void BtnPasswortAendern_Click(object sender, RoutedEventArgs e)
        {
            string altPw  = PwdWert(_auge3, PwdAlt,  PwdAltKlar);
            string neuPw  = PwdWert(_auge4, PwdNeu,  PwdNeuKlar);
            string neuPw2 = PwdWert(_auge5, PwdNeu2, PwdNeu2Klar);

            if (string.IsNullOrEmpty(altPw) || string.IsNullOrEmpty(neuPw) || string.IsNullOrEmpty(neuPw2))
            {
                MessageBox.Show("Bitte alle Felder ausfüllen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (neuPw != neuPw2)
            {
                MessageBox.Show("Die neuen Passwörter stimmen nicht überein.", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (neuPw.Length < 6)
            {
                MessageBox.Show("Das Passwort muss mindestens 6 Zeichen lang sein.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            conn.Open();

            // Aktuelles Passwort prüfen
            var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = "SELECT Id FROM Benutzer WHERE Username=$u AND PasswordHash=$h";
            checkCmd.Parameters.AddWithValue("$u", App.AktuellerBenutzer);
            // The database matches the stored hash against PasswortHash.Vergleichswert, computed
            // from the connection, the username and the typed old password; a mismatch yields no
            // row, so ExecuteScalar returns null.
            checkCmd.Parameters.AddWithValue("$h", PasswortHash.Vergleichswert(conn, App.AktuellerBenutzer, altPw));
            var id = checkCmd.ExecuteScalar();

            if (id == null)
            {
                MessageBox.Show("Das aktuelle Passwort ist falsch.", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var updateCmd = conn.CreateCommand();
            updateCmd.CommandText = "UPDATE Benutzer SET PasswordHash=$h WHERE Id=$id";
            updateCmd.Parameters.AddWithValue("$h", HashPasswort(neuPw));
            // Reusing the Id found by the check makes the update hit exactly the verified row.
            updateCmd.Parameters.AddWithValue("$id", id);
            updateCmd.ExecuteNonQuery();

            // Both controls of each pair are cleared, since either one may hold the typed text.
            PwdAlt.Password = ""; PwdNeu.Password = ""; PwdNeu2.Password = "";
            PwdAltKlar.Text = ""; PwdNeuKlar.Text = ""; PwdNeu2Klar.Text = "";
            MessageBox.Show("Passwort erfolgreich geändert.", "Erfolg",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
