/*
 * Shows a login dialog that takes its title, subtitle and logo from the stored school profile. It
 * checks the entered name and password against active rows of the Benutzer table in the SQLite
 * database. On a match it fills AktuellerBenutzer and AktuelleRolle, stamps the login time and
 * closes with DialogResult true. The password can be typed into either a masked box or a plain
 * text box, and AktuellesPasswort reads whichever one is showing.
 */
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SifuOrga
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Stays empty until a successful login, which sets it together with AktuellerBenutzer just
        /// before DialogResult becomes true, so callers should read both only after a true dialog
        /// result.
        /// </summary>
        public string AktuelleRolle { get; private set; } = "";
        public string AktuellerBenutzer { get; private set; } = "";
        /// <summary>
        /// Says which of the two password boxes is visible and so holds the current text;
        /// AktuellesPasswort and BtnAuge_Click both depend on it.
        /// </summary>
        private bool _passwortSichtbar = false;

        public LoginWindow()
        {
            InitializeComponent();
            // Logo nach Render laden
            this.Loaded += (_, _) => { LogoUndNameLaden(); };
            TxtVersion.Text = $"Version {UpdateService.AktuelleVersion}";
        }

        /// <summary>
        /// Empty profile values keep the texts set in XAML, and any exception leaves the window as
        /// it is.
        /// </summary>
        private void LogoUndNameLaden()
        {
            try
            {
                var profil = DatenbankService.SchulprofilLaden();
                var Name = profil.Schulname;
                var Untertitel = profil.Inhaber;
                var logoPfad = profil.Logo;
                if (!string.IsNullOrEmpty(Name)) TxtSchulname.Text = Name;
                if (!string.IsNullOrEmpty(Untertitel)) TxtSchulUntertitel.Text = Untertitel;
                if (!string.IsNullOrEmpty(logoPfad) && System.IO.File.Exists(logoPfad))
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri(logoPfad, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file is not kept open
                    // after loading.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                    ImgLogo.Source = img;
                    PnlLogo.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each toggle copies the text into the box that is about to appear, so the typed password
        /// carries over in both directions.
        /// </summary>
        private void BtnAuge_Click(object sender, RoutedEventArgs e)
        {
            _passwortSichtbar = !_passwortSichtbar;
            if (_passwortSichtbar)
            {
                TxtPasswortKlar.Text = TxtPasswort.Password;
                TxtPasswortKlar.Visibility = Visibility.Visible;
                TxtPasswort.Visibility = Visibility.Collapsed;
                BtnAuge.Content = "🙈";
                BtnAuge.ToolTip = "Passwort verbergen";
            }
            else
            {
                TxtPasswort.Password = TxtPasswortKlar.Text;
                TxtPasswort.Visibility = Visibility.Visible;
                TxtPasswortKlar.Visibility = Visibility.Collapsed;
                BtnAuge.Content = "👁";
                BtnAuge.ToolTip = "Passwort anzeigen";
            }
        }

        private string AktuellesPasswort =>
            _passwortSichtbar ? TxtPasswortKlar.Text : TxtPasswort.Password;

        private void BtnAnmelden_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed and lowercased and is used that way for the lookup and the
            // update, so " Admin " is looked up as "admin". The password is not trimmed.
            string benutzerInput = TxtBenutzername.Text.Trim().ToLower();
            string passwortInput = AktuellesPasswort;

            if (string.IsNullOrEmpty(benutzerInput) || string.IsNullOrEmpty(passwortInput))
            {
                TxtFehler.Text = "Bitte Benutzername und Passwort eingeben.";
                TxtFehler.Visibility = Visibility.Visible;
                return;
            }

            // 1) Zuerst Datenbank prüfen
            bool dbHatBenutzer = false;
            try
            {
                using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
                conn.Open();
                var cnt = conn.CreateCommand();
                cnt.CommandText = "SELECT COUNT(*) FROM Benutzer WHERE Aktiv=1";
                // This count decides further down whether the fixed accounts are checked at all.
                dbHatBenutzer = Convert.ToInt64(cnt.ExecuteScalar()) > 0;
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Username, Rolle FROM Benutzer WHERE Username=$u AND PasswordHash=$h AND Aktiv=1";
                cmd.Parameters.AddWithValue("$u", benutzerInput);
                // The stored hash is not read back. The value from PasswortHash.Vergleichswert,
                // built from the open connection, the name and the password, must equal
                // PasswordHash exactly in SQL.
                cmd.Parameters.AddWithValue("$h", PasswortHash.Vergleichswert(conn, benutzerInput, passwortInput));
                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                {
                    // The column indexes follow the SELECT order: 0 is Username and 1 is Rolle.
                    AktuellerBenutzer = rd.GetString(0);
                    AktuelleRolle = rd.GetString(1);
                    // LetzterLogin aktualisieren
                    var upd = conn.CreateCommand();
                    // datetime with 'localtime' stores the local wall-clock time, not UTC.
                    upd.CommandText = "UPDATE Benutzer SET LetzterLogin=datetime('now','localtime') WHERE Username=$u";
                    upd.Parameters.AddWithValue("$u", benutzerInput);
                    upd.ExecuteNonQuery();
                    // Setting DialogResult closes the modal window, and the return skips every
                    // later check.
                    DialogResult = true;
                    return;
                }
            }
            catch { }

            // 2) Fallback: Hardcodierte Standardkonten (nur solange keine aktiven Benutzer in der Datenbank existieren)
            if (!dbHatBenutzer && benutzerInput == "admin" && passwortInput == "admin123")
            { AktuelleRolle = "Admin"; AktuellerBenutzer = "admin"; DialogResult = true; return; }
            if (!dbHatBenutzer && benutzerInput == "trainer" && passwortInput == "trainer123")
            { AktuelleRolle = "Trainer"; AktuellerBenutzer = "trainer"; DialogResult = true; return; }
            if (!dbHatBenutzer && benutzerInput == "empfang" && passwortInput == "empfang123")
            { AktuelleRolle = "Empfang"; AktuellerBenutzer = "empfang"; DialogResult = true; return; }

            // Reached when no check matched. The message stays shown until the window closes.
            TxtFehler.Text = "Benutzername oder Passwort falsch.";
            TxtFehler.Visibility = Visibility.Visible;
        }
    }
}
