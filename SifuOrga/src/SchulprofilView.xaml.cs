/*
 * Loads the single school-profile row (Id 1) from the SQLite database into the settings controls
 * and writes every field back with one parameterized UPDATE when the user saves. The constructor
 * first creates or migrates the table. It then fills, in order, the profile fields, the
 * certificate layouts for children and adults, the grade-configuration grid and the IMAP settings.
 * Certificate templates are converted to data URIs as soon as a file is picked and are held in
 * three private fields until save; the text boxes show only the chosen paths. Layout text boxes
 * are parsed back into UrkundenLayout objects for saving and for test prints, and photo
 * compression runs off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace SifuOrga;

public partial class SchulprofilView : UserControl
{
    /// <summary>
    /// Open-file filter for certificate templates. The first entry, used by default, accepts PDFs
    /// and images together, followed by a PDF-only and an image-only choice.
    /// </summary>
    private const string VorlagenFilter = "PDF oder Bild|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif|PDF-Dateien|*.pdf|Bilddateien|*.png;*.jpg;*.jpeg;*.bmp;*.gif";

    /// <summary>
    /// Data URIs of the chosen template files. Laden fills them from the *Bild columns, the browse
    /// buttons replace them, the remove buttons clear them, and only BtnSpeichern_Click writes them
    /// back. An empty string means no template.
    /// </summary>
    private string _urkKindBild = "";
    private string _urkErwBild = "";
    private string _urkEmblemBild = "";

    public SchulprofilView()
    {
        // Must run before the loaders below, because they write into the named controls that this
        // call creates.
        InitializeComponent();
        // Runs before Laden so that every column the SELECT names exists, even in a database
        // created by an older schema.
        TabelleAnlegen();
        Laden();
        LayoutLaden();
        GradKonfigLaden();
        ImapLaden();
    }

    /// <summary>
    /// Creates the Schulprofil table if it is missing and inserts row 1 with INSERT OR IGNORE. That
    /// row is the only one ever read or updated, so the UPDATE ... WHERE Id=1 in BtnSpeichern_Click
    /// always has a target. Running the method again leaves stored data untouched. It is static and
    /// internal, so it needs no view instance.
    /// </summary>
    internal static void TabelleAnlegen()
    {
        // Each method opens its own short-lived connection to the file at DatenbankService.DbPfad,
        // and the using disposes it when the method ends.
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Schulprofil (
                    Id INTEGER PRIMARY KEY DEFAULT 1,
                    Schulname TEXT DEFAULT '',
                    Inhaber TEXT DEFAULT '',
                    Strasse TEXT DEFAULT '',
                    Plz TEXT DEFAULT '',
                    Ort TEXT DEFAULT '',
                    Telefon TEXT DEFAULT '',
                    Email TEXT DEFAULT '',
                    Website TEXT DEFAULT '',
                    Logo TEXT DEFAULT '',
                    Steuernummer TEXT DEFAULT '',
                    UstId TEXT DEFAULT '',
                    Bank TEXT DEFAULT '',
                    Iban TEXT DEFAULT '',
                    Bic TEXT DEFAULT '',
                    Anmeldegebuehr TEXT DEFAULT '25,00',
                    Verwendungszweck TEXT DEFAULT 'Beitrag + Name des Mitglieds',
                    Agb TEXT DEFAULT '',
                    Datenschutz TEXT DEFAULT '',
                    UrkKind TEXT DEFAULT '',
                    UrkErw TEXT DEFAULT '',
                    UrkEmblem TEXT DEFAULT '',
                    UrkKindBild TEXT DEFAULT '',
                    UrkErwBild TEXT DEFAULT '',
                    UrkEmblemBild TEXT DEFAULT '',
                    SepaAktiv INTEGER DEFAULT 0,
                    SepaGlaeubigerID TEXT DEFAULT '',
                    HbciAktiv INTEGER DEFAULT 0,
                    HbciBLZ TEXT DEFAULT '',
                    HbciKonto TEXT DEFAULT '',
                    HbciUrl TEXT DEFAULT '',
                    Finanzamt TEXT DEFAULT ''
                );
                INSERT OR IGNORE INTO Schulprofil (Id) VALUES (1);";
        // Executes both statements of the batch: the create and the insert of row 1.
        cmd.ExecuteNonQuery();

        // Fehlende Spalten hinzufügen (Migration)
        var migrationen = new[]
        {
            "ALTER TABLE Schulprofil ADD COLUMN Logo TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN Steuernummer TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN UstId TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN Bank TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN Iban TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN Bic TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN Anmeldegebuehr TEXT DEFAULT '25,00'",
            "ALTER TABLE Schulprofil ADD COLUMN Verwendungszweck TEXT DEFAULT 'Beitrag + Name des Mitglieds'",
            "ALTER TABLE Schulprofil ADD COLUMN Agb TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN Datenschutz TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN UrkKind TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN UrkErw TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN UrkEmblem TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN UrkKindBild TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN UrkErwBild TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN UrkEmblemBild TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN SepaAktiv INTEGER DEFAULT 0",
            "ALTER TABLE Schulprofil ADD COLUMN SepaGlaeubigerID TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN HbciAktiv INTEGER DEFAULT 0",
            "ALTER TABLE Schulprofil ADD COLUMN HbciBLZ TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN HbciKonto TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN HbciUrl TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN Finanzamt TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN SmtpServer TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN SmtpPort INTEGER DEFAULT 587",
            "ALTER TABLE Schulprofil ADD COLUMN SmtpUser TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN SmtpPass TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN SmtpAbsenderName TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN SmtpAbsenderEmail TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN ImapAktiv INTEGER DEFAULT 0",
            "ALTER TABLE Schulprofil ADD COLUMN ImapHost TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN ImapPort INTEGER DEFAULT 993",
            "ALTER TABLE Schulprofil ADD COLUMN ImapUser TEXT DEFAULT ''",
            "ALTER TABLE Schulprofil ADD COLUMN ImapPasswort TEXT DEFAULT ''"
        };
        // SQLite's ALTER TABLE ADD COLUMN throws when the column already exists, so each statement
        // runs in its own command and its exception is swallowed, which lets the whole list run on
        // every start. The SMTP and IMAP columns appear only in this list and not in CREATE TABLE,
        // so a fresh database gets them here too.
        foreach (var sql in migrationen)
        {
            try { var m = conn.CreateCommand(); m.CommandText = sql; m.ExecuteNonQuery(); } catch { }
        }
    }

    /// <summary>
    /// Copies each selected column of row 1 into its control by position. The order in the SELECT
    /// must match the reader indexes below; inserting a column in the middle shifts every later
    /// index.
    /// </summary>
    private void Laden()
    {
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT Schulname, Inhaber, Strasse, Plz, Ort, Telefon, Email,
                                Website, Logo, Steuernummer, UstId, Bank, Iban, Bic,
                                Anmeldegebuehr, Verwendungszweck, Agb, Datenschutz,
                                UrkKind, UrkErw, UrkEmblem,
                                SepaAktiv, SepaGlaeubigerID,
                                HbciAktiv, HbciBLZ, HbciKonto, HbciUrl, Finanzamt,
                                SmtpServer, SmtpPort, SmtpUser, SmtpPass,
                                SmtpAbsenderName, SmtpAbsenderEmail,
                                UrkKindBild, UrkErwBild, UrkEmblemBild
                                FROM Schulprofil WHERE Id=1";
        using var r = cmd.ExecuteReader();
        // Without a row, the controls keep their XAML defaults. NULL text columns become empty
        // text, and SepaAktiv and HbciAktiv count as enabled only when they hold exactly 1.
        if (r.Read())
        {
            TxtSchulname.Text = r.IsDBNull(0) ? "" : r.GetString(0);
            TxtInhaber.Text = r.IsDBNull(1) ? "" : r.GetString(1);
            TxtStrasse.Text = r.IsDBNull(2) ? "" : r.GetString(2);
            TxtPlz.Text = r.IsDBNull(3) ? "" : r.GetString(3);
            TxtOrt.Text = r.IsDBNull(4) ? "" : r.GetString(4);
            TxtTelefon.Text = r.IsDBNull(5) ? "" : r.GetString(5);
            TxtEmail.Text = r.IsDBNull(6) ? "" : r.GetString(6);
            TxtWebsite.Text = r.IsDBNull(7) ? "" : r.GetString(7);
            TxtLogo.Text = r.IsDBNull(8) ? "" : r.GetString(8);
            TxtSteuernummer.Text = r.IsDBNull(9) ? "" : r.GetString(9);
            TxtUstId.Text = r.IsDBNull(10) ? "" : r.GetString(10);
            TxtBank.Text = r.IsDBNull(11) ? "" : r.GetString(11);
            TxtIban.Text = r.IsDBNull(12) ? "" : r.GetString(12);
            TxtBic.Text = r.IsDBNull(13) ? "" : r.GetString(13);
            TxtAnmeldegebuehr.Text = r.IsDBNull(14) ? "" : r.GetString(14);
            TxtVerwendungszweck.Text = r.IsDBNull(15) ? "" : r.GetString(15);
            TxtAgb.Text = r.IsDBNull(16) ? "" : r.GetString(16);
            TxtDatenschutz.Text = r.IsDBNull(17) ? "" : r.GetString(17);
            TxtUrkKind.Text = r.IsDBNull(18) ? "" : r.GetString(18);
            TxtUrkErw.Text = r.IsDBNull(19) ? "" : r.GetString(19);
            TxtUrkEmblem.Text = r.IsDBNull(20) ? "" : r.GetString(20);
            ChkSepaAktiv.IsChecked = !r.IsDBNull(21) && r.GetInt32(21) == 1;
            TxtSepaGlaeubigerID.Text = r.IsDBNull(22) ? "" : r.GetString(22);
            ChkHbciAktiv.IsChecked = !r.IsDBNull(23) && r.GetInt32(23) == 1;
            TxtHbciBLZ.Text = r.IsDBNull(24) ? "" : r.GetString(24);
            TxtHbciKonto.Text = r.IsDBNull(25) ? "" : r.GetString(25);
            TxtHbciUrl.Text = r.IsDBNull(26) ? "" : r.GetString(26);
            TxtFinanzamt.Text = r.IsDBNull(27) ? "" : r.GetString(27);
            TxtSmtpServer.Text = r.IsDBNull(28) ? "" : r.GetString(28);
            // SmtpPort is stored as an integer. NULL shows 587, the same value as the column
            // default and the fallback used when saving.
            TxtSmtpPort.Text = r.IsDBNull(29) ? "587" : r.GetInt32(29).ToString();
            TxtSmtpUser.Text = r.IsDBNull(30) ? "" : r.GetString(30);
            // Only the PasswordBox is filled; the plain-text box gets the value only when the eye
            // button is pressed.
            TxtSmtpPass.Password = r.IsDBNull(31) ? "" : r.GetString(31);
            TxtSmtpAbsName.Text = r.IsDBNull(32) ? "" : r.GetString(32);
            TxtSmtpAbsEmail.Text = r.IsDBNull(33) ? "" : r.GetString(33);
            // The template data URIs are not shown anywhere; they stay in the fields so that
            // saving without choosing a new file writes them back unchanged.
            _urkKindBild = r.IsDBNull(34) ? "" : r.GetString(34);
            _urkErwBild = r.IsDBNull(35) ? "" : r.GetString(35);
            _urkEmblemBild = r.IsDBNull(36) ? "" : r.GetString(36);
        }
        // Passwort-Textbox immer verstecken beim Laden
        TxtSmtpPassKlartext.Visibility = Visibility.Collapsed;
        TxtSmtpPass.Visibility = Visibility.Visible;
        // Explicit refresh so the panels match the loaded flags even when setting IsChecked raised
        // no Checked or Unchecked event because the value did not change.
        SepaBereichAktualisieren();
        HbciBereichAktualisieren();
    }

    /// <summary>
    /// Binds the list from DatenbankService to the grid, which generates its columns from the item
    /// properties. If loading throws, the grid stays empty or keeps its previous items.
    /// </summary>
    private void GradKonfigLaden()
    {
        try
        {
            var liste = DatenbankService.GradKonfigurationLaden();
            DgGradKonfig.ItemsSource = liste;
        }
        catch { }
    }

    private void BtnGradSpeichern_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Cell edits in the DataGrid write straight into the bound objects, so saving walks
            // the same list instance. If ItemsSource is not a List<GradKonfiguration>, for example
            // after a failed load, nothing is saved and no message appears.
            if (DgGradKonfig.ItemsSource is List<GradKonfiguration> liste)
            {
                foreach (var g in liste)
                    DatenbankService.GradKonfigurationSpeichern(g);
                MessageBox.Show($"{liste.Count} Grad-Konfigurationen gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloads from the database so the grid shows what was actually stored.
                GradKonfigLaden();
            }
        }
        catch (Exception ex) { MessageBox.Show("Fehler: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void ChkSepaAktiv_Changed(object sender, RoutedEventArgs e)
    {
        SepaBereichAktualisieren();
    }

    private void ChkHbciAktiv_Changed(object sender, RoutedEventArgs e)
    {
        HbciBereichAktualisieren();
    }

    private void SepaBereichAktualisieren()
    {
        // Returns early if the panel field is not yet assigned, which can happen when a Checked
        // handler runs while InitializeComponent is still building the tree.
        if (PnlSepaDetails == null) return;
        PnlSepaDetails.Visibility = ChkSepaAktiv.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HbciBereichAktualisieren()
    {
        if (PnlHbciDetails == null) return;
        PnlHbciDetails.Visibility = ChkHbciAktiv.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Switches between the PasswordBox and the plain TextBox by copying the value into whichever
    /// control becomes visible. The two match only at the moment of switching; later edits exist
    /// only in the visible control.
    /// </summary>
    private void BtnSmtpPassAuge_Click(object sender, RoutedEventArgs e)
    {
        if (TxtSmtpPassKlartext.Visibility != Visibility.Visible)
        {
            // Anzeigen
            TxtSmtpPassKlartext.Text = TxtSmtpPass.Password;
            TxtSmtpPassKlartext.Visibility = Visibility.Visible;
            TxtSmtpPass.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Verstecken
            TxtSmtpPass.Password = TxtSmtpPassKlartext.Text;
            TxtSmtpPass.Visibility = Visibility.Visible;
            TxtSmtpPassKlartext.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reads the password from whichever control is visible, because only that one holds the latest
    /// edits. Saving and the test mail both use this method.
    /// </summary>
    private string SmtpPasswortAktuell()
    {
        return TxtSmtpPassKlartext.Visibility == Visibility.Visible
            ? TxtSmtpPassKlartext.Text
            : TxtSmtpPass.Password;
    }

    /// <summary>
    /// The same toggle as for SMTP, applied to the IMAP password controls.
    /// </summary>
    private void BtnImapPassAuge_Click(object sender, RoutedEventArgs e)
    {
        if (TxtImapPasswortKlartext.Visibility != Visibility.Visible)
        {
            TxtImapPasswortKlartext.Text = TxtImapPasswort.Password;
            TxtImapPasswortKlartext.Visibility = Visibility.Visible;
            TxtImapPasswort.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtImapPasswort.Password = TxtImapPasswortKlartext.Text;
            TxtImapPasswort.Visibility = Visibility.Visible;
            TxtImapPasswortKlartext.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Counterpart of SmtpPasswortAktuell for IMAP: it returns the value of the visible control.
    /// </summary>
    private string ImapPasswortAktuell()
    {
        return TxtImapPasswortKlartext.Visibility == Visibility.Visible
            ? TxtImapPasswortKlartext.Text
            : TxtImapPasswort.Password;
    }

    /// <summary>
    /// Writes all profile, bank, SEPA, HBCI, SMTP and IMAP values into row 1 with one UPDATE, then
    /// saves the certificate layouts. The grade configuration is saved only by its own button. Text
    /// is trimmed; passwords are taken untrimmed from the visible control.
    /// </summary>
    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE Schulprofil SET
                Schulname=$sn, Inhaber=$ih, Strasse=$st, Plz=$plz, Ort=$ot,
                Telefon=$tel, Email=$em, Website=$web, Logo=$logo,
                Steuernummer=$steu, UstId=$ust, Bank=$bank, Iban=$iban, Bic=$bic,
                Anmeldegebuehr=$ang, Verwendungszweck=$vwz, Agb=$agb,
                Datenschutz=$ds, UrkKind=$uk, UrkErw=$ue, UrkEmblem=$uemb,
                UrkKindBild=$ukb, UrkErwBild=$ueb, UrkEmblemBild=$uembb,
                SepaAktiv=$sepa, SepaGlaeubigerID=$sgid,
                HbciAktiv=$hbci, HbciBLZ=$blz, HbciKonto=$kto, HbciUrl=$url,
                Finanzamt=$fa,
                SmtpServer=$smtp, SmtpPort=$smtpp, SmtpUser=$smtpu,
                SmtpPass=$smtpw, SmtpAbsenderName=$smtpn, SmtpAbsenderEmail=$smtpe,
                ImapAktiv=$imapAktiv, ImapHost=$imapHost, ImapPort=$imapPort,
                ImapUser=$imapUser, ImapPasswort=$imapPw
                WHERE Id=1";
        cmd.Parameters.AddWithValue("$sn", TxtSchulname.Text.Trim());
        cmd.Parameters.AddWithValue("$ih", TxtInhaber.Text.Trim());
        cmd.Parameters.AddWithValue("$st", TxtStrasse.Text.Trim());
        cmd.Parameters.AddWithValue("$plz", TxtPlz.Text.Trim());
        cmd.Parameters.AddWithValue("$ot", TxtOrt.Text.Trim());
        cmd.Parameters.AddWithValue("$tel", TxtTelefon.Text.Trim());
        cmd.Parameters.AddWithValue("$em", TxtEmail.Text.Trim());
        cmd.Parameters.AddWithValue("$web", TxtWebsite.Text.Trim());
        cmd.Parameters.AddWithValue("$logo", TxtLogo.Text.Trim());
        cmd.Parameters.AddWithValue("$steu", TxtSteuernummer.Text.Trim());
        cmd.Parameters.AddWithValue("$ust", TxtUstId.Text.Trim());
        cmd.Parameters.AddWithValue("$bank", TxtBank.Text.Trim());
        cmd.Parameters.AddWithValue("$iban", TxtIban.Text.Trim());
        cmd.Parameters.AddWithValue("$bic", TxtBic.Text.Trim());
        cmd.Parameters.AddWithValue("$ang", TxtAnmeldegebuehr.Text.Trim());
        cmd.Parameters.AddWithValue("$vwz", TxtVerwendungszweck.Text.Trim());
        cmd.Parameters.AddWithValue("$agb", TxtAgb.Text.Trim());
        cmd.Parameters.AddWithValue("$ds", TxtDatenschutz.Text.Trim());
        cmd.Parameters.AddWithValue("$uk", TxtUrkKind.Text.Trim());
        cmd.Parameters.AddWithValue("$ue", TxtUrkErw.Text.Trim());
        cmd.Parameters.AddWithValue("$uemb", TxtUrkEmblem.Text.Trim());
        // The template values come from the fields, not from the text boxes, because the boxes
        // hold file paths while the columns store the data URIs.
        cmd.Parameters.AddWithValue("$ukb", _urkKindBild);
        cmd.Parameters.AddWithValue("$ueb", _urkErwBild);
        cmd.Parameters.AddWithValue("$uembb", _urkEmblemBild);
        cmd.Parameters.AddWithValue("$sepa", ChkSepaAktiv.IsChecked == true ? 1 : 0);
        cmd.Parameters.AddWithValue("$sgid", TxtSepaGlaeubigerID.Text.Trim());
        cmd.Parameters.AddWithValue("$hbci", ChkHbciAktiv.IsChecked == true ? 1 : 0);
        cmd.Parameters.AddWithValue("$blz", TxtHbciBLZ.Text.Trim());
        cmd.Parameters.AddWithValue("$kto", TxtHbciKonto.Text.Trim());
        cmd.Parameters.AddWithValue("$url", TxtHbciUrl.Text.Trim());
        cmd.Parameters.AddWithValue("$fa", TxtFinanzamt.Text.Trim());
        cmd.Parameters.AddWithValue("$smtp", TxtSmtpServer.Text.Trim());
        // TryParse sets port to 0 on failure, so empty text, non-numeric text and a literal 0 all
        // store 587. For example, "abc" gives 587 and "465" gives 465, and a negative number is
        // stored as typed.
        int port;
        int.TryParse(TxtSmtpPort.Text.Trim(), out port);
        cmd.Parameters.AddWithValue("$smtpp", port == 0 ? 587 : port);
        cmd.Parameters.AddWithValue("$smtpu", TxtSmtpUser.Text.Trim());
        cmd.Parameters.AddWithValue("$smtpw", SmtpPasswortAktuell());
        cmd.Parameters.AddWithValue("$smtpn", TxtSmtpAbsName.Text.Trim());
        cmd.Parameters.AddWithValue("$smtpe", TxtSmtpAbsEmail.Text.Trim());
        cmd.Parameters.AddWithValue("$imapAktiv", ChkImapAktiv.IsChecked == true ? 1 : 0);
        cmd.Parameters.AddWithValue("$imapHost", TxtImapHost.Text.Trim());
        // Same rule for IMAP, with 993 as the fallback: "" gives 993 and "143" gives 143.
        int imapPort;
        int.TryParse(TxtImapPort.Text.Trim(), out imapPort);
        cmd.Parameters.AddWithValue("$imapPort", imapPort == 0 ? 993 : imapPort);
        cmd.Parameters.AddWithValue("$imapUser", TxtImapUser.Text.Trim());
        cmd.Parameters.AddWithValue("$imapPw", ImapPasswortAktuell());
        // If this UPDATE throws, the handler ends here, and neither the layout save nor the
        // success message below is reached.
        cmd.ExecuteNonQuery();

        // Urkunden-Layout (Position/Größe je Urkunde) zusammen mit dem Profil sichern.
        try { LayoutSpeichern(); }
        catch (Exception ex)
        {
            // A layout failure only shows a warning. The profile UPDATE has already been written,
            // and the success message below is still shown.
            MessageBox.Show("Urkunden-Layout konnte nicht gespeichert werden:\n" + ex.Message,
                "Schulprofil", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        MessageBox.Show("Schulprofil gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The logo is stored as a plain file path, unlike the certificate templates, whose content is
    /// embedded as a data URI.
    /// </summary>
    private void BtnLogoDurchsuchen_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Logo auswählen", Filter = "Bilddateien|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dlg.ShowDialog() == true)
            TxtLogo.Text = dlg.FileName;
    }

    // ── Urkunden-Vorlagen (PDF oder Bild als Data-URI) ───────────────────────
    private bool VorlageWaehlen(string titel, TextBox feld, out string dataUri)
    {
        // Returns false and leaves the text box unchanged when the dialog is cancelled, the
        // conversion throws, or the result is empty. Only on success is the box set to the chosen
        // path; the caller then stores dataUri in its field.
        dataUri = "";
        var dlg = new OpenFileDialog { Title = titel, Filter = VorlagenFilter };
        if (dlg.ShowDialog() != true) return false;
        try
        {
            // The conversion runs on the UI thread, so a wait cursor is shown. The finally block
            // resets it on every path, including the early error return.
            Mouse.OverrideCursor = Cursors.Wait;
            dataUri = UrkundenVorlagen.DateiAlsDataUri(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Die Datei konnte nicht übernommen werden:\n" + ex.Message +
                "\n\nBitte eine andere PDF (nicht passwortgeschützt) oder ein PNG/JPG wählen.",
                "Urkunden-Vorlage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        // An empty conversion result counts as failure without any message, so the previous
        // template stays in use.
        if (dataUri.Length == 0) return false;
        feld.Text = dlg.FileName;
        return true;
    }

    private void BtnUrkKindDurchsuchen_Click(object sender, RoutedEventArgs e)
    {
        // The stored URI is replaced only on success, so cancelling the dialog keeps the previous
        // template.
        if (VorlageWaehlen("Hintergrund Kinder-Urkunde (PDF oder Bild)", TxtUrkKind, out var uri))
            _urkKindBild = uri;
    }

    private void BtnUrkErwDurchsuchen_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern for the adult template and its field.
        if (VorlageWaehlen("Hintergrund Erwachsenen-Urkunde (PDF oder Bild)", TxtUrkErw, out var uri))
            _urkErwBild = uri;
    }

    private void BtnUrkEmblemDurchsuchen_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern for the emblem and its field.
        if (VorlageWaehlen("Emblem / Logo für Urkunden (PDF oder Bild)", TxtUrkEmblem, out var uri))
            _urkEmblemBild = uri;
    }

    private void BtnUrkKindEntfernen_Click(object sender, RoutedEventArgs e)
    {
        // Clears both the displayed path and the data URI; the empty values reach the database on
        // the next save.
        TxtUrkKind.Text = "";
        _urkKindBild = "";
    }

    private void BtnUrkErwEntfernen_Click(object sender, RoutedEventArgs e)
    {
        TxtUrkErw.Text = "";
        _urkErwBild = "";
    }

    private void BtnUrkEmblemEntfernen_Click(object sender, RoutedEventArgs e)
    {
        TxtUrkEmblem.Text = "";
        _urkEmblemBild = "";
    }

    // ── Urkunden-Layout: Position/Größe je Urkunde ────────────────
    private static string Mm(double v) => v.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));

    /// <summary>
    /// Accepts both comma and point decimals by replacing ',' with '.' and parsing with the
    /// invariant culture. Unparseable text returns the fallback: "12,5" gives 12.5, "" gives the
    /// fallback, and "1.234,5" becomes "1.234.5", which fails. It is the counterpart of Mm, which
    /// writes values with a German comma and up to two decimals, for example 3.456 as "3,46".
    /// </summary>
    private static double ZahlLesen(TextBox feld, double fallback)
        => double.TryParse(feld.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    // Anzeige füllen: kind=true → K-Felder, sonst E-Felder
    private void LayoutLaden()
    {
        // Order matters: each call also sets the shared labels, so the adult layout, loaded
        // second, decides which Ort/Datum and Prüfer labels are shown.
        LayoutInFelder(UrkundenLayout.Laden(true));
        LayoutInFelder(UrkundenLayout.Laden(false));
    }

    private void LayoutInFelder(UrkundenLayout l)
    {
        // Only Typ "kind" selects the children's fields; any other value fills the adult fields.
        bool k = l.Typ == "kind";
        (k ? TxtLKEmblemTop : TxtLEEmblemTop).Text = Mm(l.EmblemTop);
        (k ? TxtLKEmblemHoehe : TxtLEEmblemHoehe).Text = Mm(l.EmblemHoehe);
        (k ? TxtLKNameTop : TxtLENameTop).Text = Mm(l.NameTop);
        (k ? TxtLKNameGroesse : TxtLENameGroesse).Text = Mm(l.NameGroesse);
        (k ? ChkLKNameAn : ChkLENameAn).IsChecked = l.NameAn;
        (k ? TxtLKGradTop : TxtLEGradTop).Text = Mm(l.GradTop);
        (k ? TxtLKGradGroesse : TxtLEGradGroesse).Text = Mm(l.GradGroesse);
        (k ? ChkLKGradAn : ChkLEGradAn).IsChecked = l.GradAn;
        (k ? TxtLKBestTop : TxtLEBestTop).Text = Mm(l.BestTop);
        (k ? TxtLKBestGroesse : TxtLEBestGroesse).Text = Mm(l.BestGroesse);
        (k ? ChkLKBestAn : ChkLEBestAn).IsChecked = l.BestAn;
        (k ? TxtLKTabelleTop : TxtLETabelleTop).Text = Mm(l.TabelleTop);
        (k ? ChkLKTabelleAn : ChkLETabelleAn).IsChecked = l.TabelleAn;
        (k ? TxtLKSigTop : TxtLESigTop).Text = Mm(l.SigTop);
        (k ? TxtLKSigRand : TxtLESigRand).Text = Mm(l.SigRand);
        (k ? ChkLKSigAn : ChkLESigAn).IsChecked = l.SigAn;
        (k ? TxtLKAdrTop : TxtLEAdrTop).Text = Mm(l.AdrTop);
        (k ? ChkLKAdrAn : ChkLEAdrAn).IsChecked = l.AdrAn;
        (k ? TxtLKHatDen : TxtLEHatDen).Text = l.HatDenText;
        (k ? TxtLKBestText : TxtLEBestText).Text = l.BestText;
        (k ? TxtLKAdrText : TxtLEAdrText).Text = l.AdrText;
        // Beschriftungen gelten für beide Urkunden gleich
        TxtLOrtDatumLabel.Text = l.OrtDatumLabel;
        TxtLPrueferLabel.Text = l.PrueferLabel;
    }

    // Eine UrkundenLayout aus einem Feld-Satz bauen
    private UrkundenLayout LayoutAusFeldern(bool k)
    {
        // The standard layout supplies Typ and the fallback for every number field that fails to
        // parse. Checkboxes and texts are taken as they stand. The shared labels are written into
        // both layouts, so saving always stores the same labels for both.
        var basis = UrkundenLayout.Standard(k);
        return new UrkundenLayout
        {
            Typ = basis.Typ,
            EmblemTop = ZahlLesen(k ? TxtLKEmblemTop : TxtLEEmblemTop, basis.EmblemTop),
            EmblemHoehe = ZahlLesen(k ? TxtLKEmblemHoehe : TxtLEEmblemHoehe, basis.EmblemHoehe),
            NameTop = ZahlLesen(k ? TxtLKNameTop : TxtLENameTop, basis.NameTop),
            NameGroesse = ZahlLesen(k ? TxtLKNameGroesse : TxtLENameGroesse, basis.NameGroesse),
            NameAn = (k ? ChkLKNameAn : ChkLENameAn).IsChecked == true,
            GradTop = ZahlLesen(k ? TxtLKGradTop : TxtLEGradTop, basis.GradTop),
            GradGroesse = ZahlLesen(k ? TxtLKGradGroesse : TxtLEGradGroesse, basis.GradGroesse),
            GradAn = (k ? ChkLKGradAn : ChkLEGradAn).IsChecked == true,
            BestTop = ZahlLesen(k ? TxtLKBestTop : TxtLEBestTop, basis.BestTop),
            BestGroesse = ZahlLesen(k ? TxtLKBestGroesse : TxtLEBestGroesse, basis.BestGroesse),
            BestAn = (k ? ChkLKBestAn : ChkLEBestAn).IsChecked == true,
            TabelleTop = ZahlLesen(k ? TxtLKTabelleTop : TxtLETabelleTop, basis.TabelleTop),
            TabelleAn = (k ? ChkLKTabelleAn : ChkLETabelleAn).IsChecked == true,
            SigTop = ZahlLesen(k ? TxtLKSigTop : TxtLESigTop, basis.SigTop),
            SigRand = ZahlLesen(k ? TxtLKSigRand : TxtLESigRand, basis.SigRand),
            SigAn = (k ? ChkLKSigAn : ChkLESigAn).IsChecked == true,
            AdrTop = ZahlLesen(k ? TxtLKAdrTop : TxtLEAdrTop, basis.AdrTop),
            AdrAn = (k ? ChkLKAdrAn : ChkLEAdrAn).IsChecked == true,
            HatDenText = (k ? TxtLKHatDen : TxtLEHatDen).Text.Trim(),
            BestText = (k ? TxtLKBestText : TxtLEBestText).Text.Trim(),
            AdrText = (k ? TxtLKAdrText : TxtLEAdrText).Text.Trim(),
            OrtDatumLabel = TxtLOrtDatumLabel.Text.Trim(),
            PrueferLabel = TxtLPrueferLabel.Text.Trim()
        };
    }

    // Im Speichern-Button mitgesichert
    private void LayoutSpeichern()
    {
        // If the children's layout throws, the adult layout is not saved, and BtnSpeichern_Click
        // turns the exception into a warning.
        LayoutAusFeldern(true).Speichern();
        LayoutAusFeldern(false).Speichern();
    }

    // Testdruck mit Beispielname – genau wie der spätere Ausdruck (Einzelurkunde).
    private void LayoutTestdruck(bool istKind)
    {
        // Uses the current, unsaved layout fields and the owner name from its text box, but the
        // address parts come from the stored profile. Layout changes can therefore be previewed
        // before saving, whereas address edits show only after saving.
        try
        {
            var profil = DatenbankService.SchulprofilLaden();
            // Builds "Strasse – PLZ Ort" and strips spaces and dashes at both ends so missing
            // parts leave no dangling separator. For example, Strasse "A" with the others empty
            // gives "A –  ", which trims to "A"; all three empty give "".
            string schulAdresse = $"{profil.Strasse} – {profil.PLZ} {profil.Ort}".Trim(' ', '–').Trim();
            string bsp = istKind ? "Mia Mustermann" : "Max Mustermann";
            string bspGrad = istKind ? "3.KG" : "5.SG";
            var layout = LayoutAusFeldern(istKind);
            string html = UrkundenService.EinzelUrkundeHtml(bsp, bspGrad, DateTime.Today.ToString("yyyy-MM-dd"),
                TxtInhaber.Text.Trim(), istKind, profil.Ort, schulAdresse, layout);
            // Ticks make each file name unique, so a preview that is still open is not
            // overwritten. The file stays in the temp folder, and shell execute opens it with the
            // default handler for .html.
            string datei = Path.Combine(Path.GetTempPath(), $"urkunde_test_{DateTime.Now.Ticks}.html");
            File.WriteAllText(datei, html, Encoding.UTF8);
            Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Testdruck fehlgeschlagen:\n" + ex.Message, "Urkunden-Layout",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnLayoutTestKind_Click(object sender, RoutedEventArgs e) => LayoutTestdruck(true);
    private void BtnLayoutTestErw_Click(object sender, RoutedEventArgs e) => LayoutTestdruck(false);

    private void BtnLayoutStandard_Click(object sender, RoutedEventArgs e)
    {
        // Resets only the fields; the stored layout changes only when Speichern is pressed.
        if (MessageBox.Show("Alle Layout-Felder auf die Standardwerte zurücksetzen?\n(Wird erst mit „Speichern“ übernommen.)",
            "Urkunden-Layout", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        LayoutInFelder(UrkundenLayout.Standard(true));
        LayoutInFelder(UrkundenLayout.Standard(false));
    }

    /// <summary>
    /// Sends with the values currently in the fields, not the saved ones, so the settings can be
    /// tested before saving. The port uses the same fallback to 587 as saving does.
    /// </summary>
    private void BtnTestMail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string server = TxtSmtpServer.Text.Trim();
            int port;
            int.TryParse(TxtSmtpPort.Text.Trim(), out port);
            string user = TxtSmtpUser.Text.Trim();
            string pass = SmtpPasswortAktuell();
            string absName = TxtSmtpAbsName.Text.Trim();
            string absEmail = TxtSmtpAbsEmail.Text.Trim();

            // Only server and user are required; an empty password and empty sender fields are
            // passed on as they are.
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(user))
            {
                MessageBox.Show("Bitte SMTP-Server und Benutzername eingeben.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SmtpService.TestMailSenden(server, port == 0 ? 587 : port, user, pass, absName, absEmail);
            MessageBox.Show("Test-Mail erfolgreich gesendet!", "Erfolg", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler beim Senden:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs the compression on a thread-pool thread so the UI stays responsive. The button stays
    /// disabled meanwhile so a second run cannot start, and the finally block re-enables it on
    /// success or error.
    /// </summary>
    private async void BtnFotosKomprimieren_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
            "Alle bereits vorhandenen Mitgliederfotos werden geprüft und, falls nötig, verkleinert " +
            "und neu komprimiert (überschreibt die Originaldatei). Bereits kleine Fotos werden übersprungen.\n\n" +
            "Das kann bei vielen Fotos einen Moment dauern. Fortfahren?",
            "Fotos komprimieren", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        BtnFotosKomprimieren.IsEnabled = false;
        TxtFotosKomprimierenStatus.Text = "Läuft …";
        try
        {
            var ergebnis = await System.Threading.Tasks.Task.Run(() => FotoKomprimierungsService.AlleFotosKomprimieren());
            // Percentage saved, rounded to whole numbers. For example, 10,000,000 bytes before and
            // 4,000,000 after give 1 − 0.4 = 0.6, which shows as 60. The guard yields 0 instead of
            // dividing by zero when no bytes were counted.
            double ersparnis = ergebnis.BytesVorher > 0
                ? Math.Round(100.0 * (1 - (double)ergebnis.BytesNachher / ergebnis.BytesVorher), 0) : 0;

            // After the await, execution returns to the UI thread, so the status text and brush
            // can be set directly. Success and failure use different brushes.
            TxtFotosKomprimierenStatus.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
            TxtFotosKomprimierenStatus.Text =
                $"✓ Fertig: {ergebnis.GeprueftGesamt} geprüft, {ergebnis.Komprimiert} verkleinert " +
                $"({ersparnis:0}% kleiner), {ergebnis.Uebersprungen} bereits klein genug" +
                (ergebnis.Fehler > 0 ? $", {ergebnis.Fehler} Fehler (übersprungen)." : ".");
        }
        catch (Exception ex)
        {
            TxtFotosKomprimierenStatus.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            TxtFotosKomprimierenStatus.Text = "❌ Fehler: " + ex.Message;
        }
        finally
        {
            BtnFotosKomprimieren.IsEnabled = true;
        }
    }

    // ── IMAP (Posteingang holen) ──────────────────────────────────────────────

    private void ImapLaden()
    {
        // Reads through DatenbankService rather than through the SELECT in Laden. If that call
        // throws, the IMAP controls keep their XAML defaults and the panel stays collapsed.
        try
        {
            var i = DatenbankService.ImapEinstellungenLaden();
            ChkImapAktiv.IsChecked = i.Aktiv;
            TxtImapHost.Text = i.Host;
            TxtImapPort.Text = i.Port.ToString();
            TxtImapUser.Text = i.User;
            TxtImapPasswort.Password = i.Passwort;
            TxtImapPasswortKlartext.Visibility = Visibility.Collapsed;
            TxtImapPasswort.Visibility = Visibility.Visible;
            // The panel visibility is also set directly, because assigning an unchanged IsChecked
            // value raises no Checked or Unchecked event.
            PnlImapFelder.Visibility = i.Aktiv ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private void ChkImapAktiv_Changed(object sender, RoutedEventArgs e)
    {
        // Null check for the same reason as in SepaBereichAktualisieren: the handler may run
        // before the panel field is assigned.
        if (PnlImapFelder is not null)
            PnlImapFelder.Visibility = ChkImapAktiv.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ImapSpeichern()
    {
        try
        {
            // Saves through DatenbankService with the visible password. The port text is not
            // trimmed here, and 993 applies only when parsing fails, so a parsed 0 is kept. Any
            // exception is swallowed without a message.
            DatenbankService.ImapEinstellungenSpeichern(new DatenbankService.ImapEinstellungen
            {
                Aktiv = ChkImapAktiv.IsChecked == true,
                Host = TxtImapHost.Text.Trim(),
                Port = int.TryParse(TxtImapPort.Text, out var port) ? port : 993,
                User = TxtImapUser.Text.Trim(),
                Passwort = ImapPasswortAktuell(),
            });
        }
        catch { }
    }
}
