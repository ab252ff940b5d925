/*
 * Handles one trial-training request for a prospective member. The constructor loads the first
 * stored trial record and the active courses, then fills the info fields and the course list. Each
 * change of the radio buttons, course or date rebuilds the mail preview. BtnAusfuehren_Click saves
 * the chosen action and then sends the preview text as the mail body. In the alternative-date
 * path, the confirmation token is created only after the new record is saved, and the preview is
 * rebuilt before sending so that the link appears in the mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SifuOrga;

public partial class AnfrageBestaetigenWindow : System.Windows.Window
{
    private Interessent _interessent;
    /// <summary>
    /// Null when the prospective member has no trial record; both the preview and the confirm path
    /// check for this.
    /// </summary>
    private InteressentProbetraining? _probetraining;
    /// <summary>
    /// Only active courses, used both for the combo box and to look up the time of the alternative
    /// course.
    /// </summary>
    private List<Kurs> _kurse = new();
    /// <summary>
    /// Stays empty until the alternative path creates a token; while it is empty the preview leaves
    /// out the confirmation link.
    /// </summary>
    private string _alternativToken = "";

    public AnfrageBestaetigenWindow(Interessent interessent)
    {
        InitializeComponent();
        _interessent = interessent;
        // Only the first returned record is shown and edited; any further records are left alone.
        _probetraining = DatenbankService.ProbetrainingLaden(interessent.Id).FirstOrDefault();
        _kurse = DatenbankService.KurseLaden().Where(k => k.Aktiv).ToList();

        // Header und Infos befüllen
        TxtHeaderName.Text = $"{interessent.Vorname} {interessent.Nachname} · {interessent.TypAnzeige}";
        TxtName.Text = interessent.Vorname + " " + interessent.Nachname;
        TxtTyp.Text = interessent.TypAnzeige;
        TxtTelefon.Text = string.IsNullOrEmpty(interessent.Telefon) ? "–" : interessent.Telefon;
        TxtEmail.Text = string.IsNullOrEmpty(interessent.Email) ? "–" : interessent.Email;
        TxtHerkunft.Text = string.IsNullOrEmpty(interessent.Herkunft) ? "–" : interessent.Herkunft;

        if (_probetraining != null)
            TxtGewuenschterTermin.Text = $"{_probetraining.KursName} · {_probetraining.DatumAnzeige} · {_probetraining.Zeit}";
        else
            TxtGewuenschterTermin.Text = "Kein Termin angegeben";

        // Kurse für Alternativtermin laden
        CmbAlternativKurs.Items.Clear();
        foreach (var k in _kurse)
        {
            // Tag holds the course Id as an int, which the click handler reads back with a type
            // pattern.
            CmbAlternativKurs.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = $"{k.Name} · {k.Tag} · {k.Zeit}",
                Tag = k.Id
            });
        }
        // Selects the first course so that the alternative path has a course, unless no course is
        // active.
        if (CmbAlternativKurs.Items.Count > 0) CmbAlternativKurs.SelectedIndex = 0;

        // In einer Woche als Default
        DpAlternativDatum.SelectedDate = DateTime.Today.AddDays(7);

        // Mail-Vorschau initial
        MailVorschauAktualisieren();

        // PnlAlternativTermin zeigen/verstecken je nach Auswahl
        RbBestaetigen.Checked += (_, _) => { PnlAlternativTermin.Visibility = System.Windows.Visibility.Collapsed; MailVorschauAktualisieren(); };
        // The handlers are attached after the initial preview call. Because of this, setting
        // SelectedIndex and SelectedDate above does not rebuild the preview more than once.
        RbAlternativ.Checked  += (_, _) => { PnlAlternativTermin.Visibility = System.Windows.Visibility.Visible;   MailVorschauAktualisieren(); };
        RbAbweisen.Checked    += (_, _) => { PnlAlternativTermin.Visibility = System.Windows.Visibility.Collapsed; MailVorschauAktualisieren(); };

        // Mail-Vorschau bei Änderung aktualisieren
        CmbAlternativKurs.SelectionChanged += (_, _) => MailVorschauAktualisieren();
        DpAlternativDatum.SelectedDateChanged += (_, _) => MailVorschauAktualisieren();
    }

    /// <summary>
    /// Clicking anywhere on the panel checks its radio button, and its Checked handler then updates
    /// the panel visibility and the preview.
    /// </summary>
    private void PnlBestaetigen_Click(object sender, MouseButtonEventArgs e) => RbBestaetigen.IsChecked = true;
    private void PnlAlternativ_Click(object sender, MouseButtonEventArgs e) => RbAlternativ.IsChecked   = true;
    private void PnlAbweisen_Click(object sender, MouseButtonEventArgs e) => RbAbweisen.IsChecked    = true;

    /// <summary>
    /// Each call rebuilds the whole preview and overwrites any manual edits. It also reloads the
    /// school profile through DatenbankService every time.
    /// </summary>
    private void MailVorschauAktualisieren()
    {
        var profil = SifuOrga.DatenbankService.SchulprofilLaden();
        string schulname = profil.Schulname;
        string telefon   = profil.Telefon;

        if (RbBestaetigen.IsChecked == true)
        {
            string termin = _probetraining != null
                ? $"{_probetraining.KursName} am {_probetraining.DatumAnzeige} um {_probetraining.Zeit}"
                : "dem vereinbarten Termin";

            TxtMailVorschau.Text =
$"Hallo {_interessent.Vorname},\r\n\r\n" +
"wir freuen uns, dein Probetraining zu bestätigen!\r\n\r\n" +
$"📅 Termin: {termin}\r\n" +
$"📍 Ort: Musterweg 12, 12345 Musterstadt\r\n\r\n" +
"Bitte bringe bequeme Sportkleidung und saubere Turnschuhe mit.\r\n" +
"Das Probetraining ist kostenlos und unverbindlich.\r\n\r\n" +
$"Bei Fragen erreichst du uns unter {telefon}.\r\n\r\n" +
"Wir freuen uns auf dich!\r\n\r\n" +
$"Liebe Grüße\r\n{schulname}";
        }
        else if (RbAlternativ.IsChecked == true)
        {
            // The whole combo text, for example "Kurs A · Mo · 18:00", so the mail shows course,
            // weekday and time.
            string alternativKurs = (CmbAlternativKurs.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            // Date shown in the mail as dd.MM.yyyy; the stored value is yyyy-MM-dd.
            string datum = DpAlternativDatum.SelectedDate?.ToString("dd.MM.yyyy") ?? "";
            string bestaetigungsLink = string.IsNullOrEmpty(_alternativToken)
                ? ""
                : $"\r\n\r\n✔ Termin jetzt online bestätigen:\r\nhttps://www.kampfsportschule-musterstadt.example/probetraining-bestaetigung.php?token={_alternativToken}";
            TxtMailVorschau.Text =
$"Hallo {_interessent.Vorname},\r\n\r\n" +
"vielen Dank für deine Probetraining-Anfrage!\r\n\r\n" +
$"Leider ist der von dir gewünschte Termin bereits ausgebucht. " +
"Wir würden dir gerne folgenden Alternativtermin anbieten:\r\n\r\n" +
$"Alternativtermin: {alternativKurs} am {datum}\r\n" +
$"Ort: Musterweg 12, 12345 Musterstadt" +
bestaetigungsLink +
$"\r\n\r\nDu erreichst uns auch unter {telefon}.\r\n\r\n" +
$"Liebe Grüße\r\n{schulname}";
        }
        else
        {
            TxtMailVorschau.Text =
$"Hallo {_interessent.Vorname},\r\n\r\n" +
$"vielen Dank für deine Anfrage beim {schulname}.\r\n\r\n" +
$"Leider können wir deinen Wunschtermin aktuell nicht anbieten. " +
$"Wir hoffen, dich zu einem späteren Zeitpunkt begrüßen zu dürfen.\r\n\r\n" +
$"Bei Fragen stehen wir gerne zur Verfügung: {telefon}\r\n\r\n" +
$"Liebe Grüße\r\n{schulname}";
        }
    }

    private void BtnAusfuehren_Click(object sender, RoutedEventArgs e)
    {
        // Without an address the user may go on: the status and notes are still saved, and
        // MailSenden returns without sending.
        if (string.IsNullOrEmpty(_interessent.Email))
        {
            var conf = System.Windows.MessageBox.Show(
                "Keine E-Mail-Adresse vorhanden. Trotzdem fortfahren?",
                "Kein E-Mail", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (conf != System.Windows.MessageBoxResult.Yes) return;
        }

        try
        {
            // The button stays disabled when the action succeeds, because the dialog then closes.
            // It is enabled again only in the catch block.
            BtnAusfuehren.IsEnabled = false;
            BtnAusfuehren.Content   = "Wird gesendet...";

            if (RbBestaetigen.IsChecked == true)
            {
                // Termin bestätigt → Probetraining aktiv
                DatenbankService.InteressentStatusSetzen(_interessent.Id, "probetraining", 0);
                _interessent.Status = "probetraining";
                // Without a stored record, only the prospective member's status changes.
                if (_probetraining != null)
                {
                    _probetraining.Status = "bestaetigt";
                    DatenbankService.ProbetrainingSpeichern(_probetraining);
                }
                if (!string.IsNullOrEmpty(TxtNotiz.Text))
                {
                    // Appends a dated line to the existing notes instead of replacing them, for
                    // example "\n05.03.2025: Ruft zurück".
                    _interessent.Notizen += $"\n{DateTime.Now:dd.MM.yyyy}: {TxtNotiz.Text}";
                    DatenbankService.InteressentSpeichern(_interessent);
                }
                MailSenden("Probetraining Bestaetigung Kampfsportschule Musterstadt");
            }
            else if (RbAlternativ.IsChecked == true)
            {
                // Alternativtermin anbieten — neuen Probetraining-Eintrag anlegen
                var altKursItem = CmbAlternativKurs.SelectedItem as System.Windows.Controls.ComboBoxItem;
                // The full combo text; KursName below keeps only the part before the first '·'.
                string altKurs = altKursItem?.Content?.ToString() ?? "";
                // Falls back to 0 when no course is selected, so the Zeit lookup finds nothing and
                // stays empty.
                int    altKursId = altKursItem?.Tag is int id ? id : 0;
                // Stored in ISO format, unlike the dd.MM.yyyy used in the preview.
                string altDatum = DpAlternativDatum.SelectedDate?.ToString("yyyy-MM-dd") ?? "";

                // Alten Probetraining-Eintrag bereinigen (falls vorhanden)
                if (_probetraining != null && _probetraining.Id > 0)
                    SifuOrga.DatenbankService.ProbetrainingLoeschen(_probetraining.Id);

                // Replaces the deleted record, so the new entry again gets Nummer 1.
                var neuerProbetraining = new SifuOrga.InteressentProbetraining
                {
                    InteressentId = _interessent.Id,
                    Nummer        = 1,
                    Datum         = altDatum,
                    Zeit          = _kurse.FirstOrDefault(k => k.Id == altKursId)?.Zeit ?? "",
                    KursId        = altKursId,
                    KursName      = altKurs.Split('·')[0].Trim(),
                    Status        = "geplant",
                    Notiz         = "Alternativtermin angeboten"
                };
                // The record must be saved before the token is created, because the token needs
                // its Id.
                SifuOrga.DatenbankService.ProbetrainingSpeichern(neuerProbetraining);

                // Token für den Bestätigungslink erstellen
                int frischeId = SifuOrga.DatenbankService.ProbetrainingLaden(_interessent.Id)
                                                         .MaxBy(p => p.Id)?.Id ?? 0;
                // The list is sorted by Nummer, so the new record is the one with the highest Id.
                // If none is found, the Id passed is 0.
                _alternativToken = SifuOrga.DatenbankService.ProbetrainingTokenErstellen(
                                        _interessent.Id, frischeId);

                if (!string.IsNullOrEmpty(TxtNotiz.Text))
                {
                    _interessent.Notizen += $"\n{DateTime.Now:dd.MM.yyyy}: Alternativtermin angeboten. {TxtNotiz.Text}";
                    SifuOrga.DatenbankService.InteressentSpeichern(_interessent);
                }

                // Mail mit neuem Link aktualisieren (Link war beim ersten Öffnen noch leer)
                MailVorschauAktualisieren();
                // Sent only after the preview has been rebuilt, so the body includes the link
                // built from the new token.
                MailSenden("Alternativtermin Probetraining Kampfsportschule Musterstadt");
            }
            else
            {
                // Abgelehnt
                DatenbankService.InteressentStatusSetzen(_interessent.Id, "kein_interesse", 0);
                _interessent.Status = "kein_interesse";
                if (!string.IsNullOrEmpty(TxtNotiz.Text))
                {
                    _interessent.Notizen += $"\n{DateTime.Now:dd.MM.yyyy}: Abgelehnt. {TxtNotiz.Text}";
                    DatenbankService.InteressentSpeichern(_interessent);
                }
                MailSenden("Anfrage Kampfsportschule Musterstadt");
            }

            // Closes the dialog with a positive result. If sending throws, the catch block runs
            // instead; the database changes already written stay, and clicking again runs the
            // whole branch once more.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Fehler: {ex.Message}", "Fehler",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            BtnAusfuehren.IsEnabled = true;
            BtnAusfuehren.Content   = "✓ Ausführen & Mail senden";
        }
    }

    /// <summary>
    /// Sends the current preview text as plain UTF-8 mail. Send errors are not caught here and go
    /// up to the caller's error box.
    /// </summary>
    private void MailSenden(string betreff)
    {
        if (string.IsNullOrEmpty(_interessent.Email)) return;
        string email = _interessent.Email;
        var match = System.Text.RegularExpressions.Regex.Match(email,
            @"[\w._%+\-]+@[\w.\-]+\.[a-zA-Z]{2,}");
        if (match.Success) email = match.Value;

        var smtp = SifuOrga.DatenbankService.SmtpEinstellungenLaden();
        // Returns without throwing, so the caller still counts the action as done and closes the
        // dialog.
        if (!smtp.Konfiguriert)
        {
            System.Windows.MessageBox.Show("SMTP nicht konfiguriert. Bitte unter Schulprofil → E-Mail einrichten.",
                "SMTP fehlt", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // TLS is always on. The using disposes the client after the synchronous Send.
        using var client = new System.Net.Mail.SmtpClient(smtp.Server, smtp.Port)
        {
            EnableSsl   = true,
            Credentials = new System.Net.NetworkCredential(smtp.User, smtp.Passwort)
        };
        var msg = new System.Net.Mail.MailMessage
        {
            From            = new System.Net.Mail.MailAddress(smtp.AbsenderMail, smtp.AbsenderName),
            Subject         = betreff,
            Body            = TxtMailVorschau.Text,
            IsBodyHtml      = false,
            SubjectEncoding = System.Text.Encoding.UTF8,
            BodyEncoding    = System.Text.Encoding.UTF8
        };
        msg.To.Add(email);
        client.Send(msg);
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
