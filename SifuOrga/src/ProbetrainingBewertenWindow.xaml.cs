/*
 * Lets a trainer rate one trial lesson, writes the rating into the passed InteressentProbetraining
 * object, stores it and sends mails. The constructor fills the header and presets the follow-up
 * date, and the change handlers keep panel visibility, hint text and slider labels in step with
 * the controls. On save, BtnSpeichern_Click copies the control values into the object and calls
 * DatenbankService.ProbetrainingBewertungSpeichern. It then sends an HTML analysis to the school
 * and, only for attendees with an address, a plain-text feedback request containing a token link.
 * Each mail method loads the SMTP settings itself, returns silently when they are unconfigured and
 * swallows send errors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
namespace SifuOrga;

/// <summary>
/// Bewertungs-Dialog nach einem Probetraining:
///  - Anwesend ja/nein
///  - 4 Bewertungs-Kategorien 1-5 (Teilnahme, Aufgeschlossenheit, Fitness, Technik)
///  - Tendenz (Anmeldung / Folgetermin / Unentschlossen / Keine Anmeldung)
///  - optional Folge-Probetraining (Nummer + Termin)
///  - Bemerkung des Trainers
///
/// Beim Speichern werden automatisch zwei Mails versendet:
///  1) Analyse-Mail an die Schule
///  2) Feedback-Bitte an den Probeschüler, mit Link auf die Feedback-Umfrage
/// </summary>
public partial class ProbetrainingBewertenWindow : Window
{
    /// <summary>
    /// Changed in place: fields are set before the save, so the caller's object holds the new
    /// values even if storing fails.
    /// </summary>
    private readonly InteressentProbetraining _p;

    public ProbetrainingBewertenWindow(InteressentProbetraining probetraining)
    {
        InitializeComponent();
        _p = probetraining;

        TxtHeaderName.Text = $"{_p.InteressentVorname} {_p.InteressentNachname} · {_p.KursName} · {_p.DatumAnzeige}";
        // Preset one week ahead; it is only used when the follow-up box is ticked.
        DpWeitereTermin.SelectedDate = DateTime.Today.AddDays(7);
    }

    // Anwesenheit umschalten — Bewertungs-Panel ein-/ausblenden
    private void RbAnwesend_Changed(object sender, RoutedEventArgs e)
    {
        // Checked fires while InitializeComponent applies IsChecked="True", before the panel
        // declared further down exists.
        if (PnlBewertung == null) return;
        bool anwesend = RbAnwesendJa.IsChecked == true;
        PnlBewertung.Visibility = anwesend ? Visibility.Visible : Visibility.Collapsed;
        // The hint follows which mails the save will actually send.
        TxtHinweisMails.Text = anwesend
            ? "Beim Speichern werden automatisch zwei E-Mails versendet: eine Analyse an info@dojo-beispiel.example sowie eine freundliche Nachricht mit Feedback-Bitte an den Probeschüler."
            : "Beim Speichern wird eine kurze Analyse an info@dojo-beispiel.example versendet. Da der Interessent nicht erschienen ist, wird keine Feedback-Anfrage an ihn verschickt.";
    }

    private void ChkWeiteresProbe_Changed(object sender, RoutedEventArgs e)
    {
        if (PnlWeiteresProbe == null) return;
        PnlWeiteresProbe.Visibility = ChkWeiteresProbe.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not Slider s) return;
        // Snapping keeps Value on whole numbers, so 3.0 rounds to 3 and shows "3 / 5".
        int wert = (int)Math.Round(s.Value);
        string anzeige = $"{wert} / 5";
        // Matching by reference picks the label; the null checks cover ValueChanged raised during
        // construction, when Value="3" is applied before the labels exist.
        if (ReferenceEquals(s, SlTeilnahme) && TxtTeilnahme != null) TxtTeilnahme.Text = anzeige;
        else if (ReferenceEquals(s, SlAufgeschlossenheit) && TxtAufgeschlossenheit != null) TxtAufgeschlossenheit.Text = anzeige;
        else if (ReferenceEquals(s, SlFitness) && TxtFitness != null) TxtFitness.Text = anzeige;
        else if (ReferenceEquals(s, SlTechnik) && TxtTechnik != null) TxtTechnik.Text = anzeige;
    }

    private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnSpeichern.IsEnabled = false;
            BtnSpeichern.Content = "Wird gespeichert...";

            // Daten in das Objekt schreiben
            bool anwesend = RbAnwesendJa.IsChecked == true;
            _p.Anwesend = anwesend;

            if (anwesend)
            {
                _p.BewTeilnahme = (int)Math.Round(SlTeilnahme.Value);
                _p.BewAufgeschlossenheit = (int)Math.Round(SlAufgeschlossenheit.Value);
                _p.BewFitness = (int)Math.Round(SlFitness.Value);
                _p.BewTechnik = (int)Math.Round(SlTechnik.Value);
                // Stores the shown item text, e.g. "Folgetermin"; empty if nothing is selected.
                _p.Tendenz = (CmbTendenz.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            }
            else
            {
                // Absent prospects get 0 in all four ratings and a fixed Tendenz, whatever the
                // hidden controls show.
                _p.BewTeilnahme = _p.BewAufgeschlossenheit = _p.BewFitness = _p.BewTechnik = 0;
                _p.Tendenz = "Nicht erschienen";
            }

            // Produces "<Nummer> am dd.MM.yyyy"; without a picked date the text ends after "am",
            // and an unticked box stores "Nein".
            if (ChkWeiteresProbe.IsChecked == true)
            {
                var nr = (CmbWeitereNummer.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
                var datum = DpWeitereTermin.SelectedDate?.ToString("dd.MM.yyyy") ?? "";
                _p.NaechsterTerminGeplant = $"{nr} am {datum}";
            }
            else _p.NaechsterTerminGeplant = "Nein";

            // This is the last field set before the save that follows, which runs before any mail,
            // so the stored rating does not depend on delivery.
            _p.TrainerNotiz = TxtNotiz.Text ?? "";

            // In DB speichern
            DatenbankService.ProbetrainingBewertungSpeichern(_p);

            // Mails versenden
            AnalyseMailSenden();
            // Feedback-Anfrage nach Probetraining an den Teilnehmer
            if (anwesend && !string.IsNullOrWhiteSpace(_p.InteressentEmail))
                FeedbackAnfrageMailSenden();

            // Reached only after storing and both mail calls return; setting DialogResult closes
            // the modal dialog and reports success.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Send errors are swallowed inside the mail methods, so this reports failures from
            // storing or from preparing mails (settings, profile, token), and the button is
            // restored for another try.
            MessageBox.Show($"Fehler beim Speichern: {ex.Message}", "Fehler",
                MessageBoxButton.OK, MessageBoxImage.Error);
            BtnSpeichern.IsEnabled = true;
            BtnSpeichern.Content = "✓ Speichern & Mails senden";
        }
    }

    private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
    {
        // Nothing has been written to the object or the database at this point.
        DialogResult = false;
    }

    // === MAIL-VERSAND ===

    private void AnalyseMailSenden()
    {
        var smtp = DatenbankService.SmtpEinstellungenLaden();
        // Unconfigured SMTP means no mail and no error.
        if (!smtp.Konfiguriert) return;

        // Built outside the try, so an error here reaches the save handler's message box.
        var body = AnalyseMailHtml();
        try
        {
            using var client = new System.Net.Mail.SmtpClient(smtp.Server, smtp.Port);
            client.EnableSsl = true;
            client.Credentials = new System.Net.NetworkCredential(smtp.User, smtp.Passwort);

            var msg = new System.Net.Mail.MailMessage
            {
                From = new System.Net.Mail.MailAddress(smtp.AbsenderMail, smtp.AbsenderName),
                Subject = $"Probetraining-Analyse: {_p.InteressentVorname} {_p.InteressentNachname} ({_p.DatumAnzeige})",
                Body = body,
                IsBodyHtml = true,
                SubjectEncoding = System.Text.Encoding.UTF8,
                BodyEncoding = System.Text.Encoding.UTF8,
            };
            msg.To.Add("info@dojo-beispiel.example");
            // Send is synchronous and blocks the UI thread until the server answers.
            client.Send(msg);
        }
        catch
        {
            // Mail-Fehler sollen das Speichern nicht blockieren
        }
    }

    private string AnalyseMailHtml()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<div style=\"font-family:Arial,sans-serif;max-width:520px;color:#212121\">");
        sb.Append($"<h2 style=\"color:#6A1B9A;margin:0 0 4px\">🎯 Probetraining-Analyse</h2>");
        // All free text is HTML-encoded before it is inserted.
        sb.Append($"<p style=\"margin:0 0 16px;color:#616161\">{System.Net.WebUtility.HtmlEncode($"{_p.InteressentVorname} {_p.InteressentNachname} · {_p.InteressentTyp} · {_p.KursName} · {_p.DatumAnzeige}")}</p>");

        if (_p.Anwesend == false)
        {
            sb.Append("<p style=\"background:#FFEBEE;color:#C62828;padding:12px 16px;border-radius:6px;font-weight:bold\">❌ Nicht erschienen</p>");
        }
        else
        {
            sb.Append("<p style=\"background:#E8F5E9;color:#2E7D32;padding:8px 16px;border-radius:6px;display:inline-block;font-weight:bold\">✅ Anwesend</p>");
            sb.Append("<table style=\"width:100%;border-collapse:collapse;margin:16px 0\">");
            sb.Append(BalkenZeile("Teilnahme an den Übungen", _p.BewTeilnahme));
            sb.Append(BalkenZeile("Aufgeschlossenheit ggü. anderen", _p.BewAufgeschlossenheit));
            sb.Append(BalkenZeile("Fitness", _p.BewFitness));
            sb.Append(BalkenZeile("Technisches Verständnis", _p.BewTechnik));
            sb.Append("</table>");
            // Zero ratings are left out, e.g. 4, 3, 5, 2 gives 3.5, and all zeros fall back to 0;
            // the invariant culture prints "3.5" with a dot.
            double avg = new[] { _p.BewTeilnahme, _p.BewAufgeschlossenheit, _p.BewFitness, _p.BewTechnik }
                         .Where(w => w > 0).DefaultIfEmpty(0).Average();
            sb.Append($"<p style=\"color:#424242\"><b>Durchschnitt:</b> {avg.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} / 5</p>");
        }

        sb.Append($"<p style=\"color:#424242\"><b>Tendenz:</b> {System.Net.WebUtility.HtmlEncode(_p.Tendenz)}</p>");
        sb.Append($"<p style=\"color:#424242\"><b>Weiteres Probetraining:</b> {System.Net.WebUtility.HtmlEncode(_p.NaechsterTerminGeplant)}</p>");
        if (!string.IsNullOrWhiteSpace(_p.TrainerNotiz))
        {
            // Encoding first and then turning newlines into <br> keeps typed markup as text while
            // preserving line breaks.
            sb.Append($"<p style=\"color:#424242\"><b>Notiz des Trainers:</b><br>{System.Net.WebUtility.HtmlEncode(_p.TrainerNotiz).Replace("\n", "<br>")}</p>");
        }
        sb.Append("<hr style=\"border:none;border-top:1px solid #E0E0E0;margin:16px 0\">");
        sb.Append($"<p style=\"color:#757575;font-size:12px\">Kontakt: {System.Net.WebUtility.HtmlEncode(_p.InteressentEmail)}</p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds one table row: label, five blocks of which the first wert are coloured, and "wert/5".
    /// For example 3 gives three purple and two grey blocks, and 0 gives all grey.
    /// </summary>
    private static string BalkenZeile(string label, int wert)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<tr>");
        sb.Append($"<td style=\"padding:4px 8px 4px 0;font-size:13px;color:#424242;white-space:nowrap\">{System.Net.WebUtility.HtmlEncode(label)}</td>");
        sb.Append("<td style=\"width:100%;padding:4px 0\"><div style=\"display:flex\">");
        for (int i = 1; i <= 5; i++)
        {
            string bg = i <= wert ? "#6A1B9A" : "#E0E0E0";
            sb.Append($"<div style=\"flex:1;height:14px;margin-right:2px;background:{bg};border-radius:3px\"></div>");
        }
        sb.Append("</div></td>");
        sb.Append($"<td style=\"padding:4px 0 4px 8px;font-size:13px;color:#6A1B9A;font-weight:bold\">{wert}/5</td>");
        sb.Append("</tr>");
        return sb.ToString();
    }

    private void FeedbackAnfrageMailSenden()
    {
        var smtp = DatenbankService.SmtpEinstellungenLaden();
        if (!smtp.Konfiguriert) return;
        string empf = _p.InteressentEmail;
        // Keeps only the first address-shaped substring, e.g. the first of two comma-separated
        // entries; with no match the raw text is used unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(empf, @"[\w._%+\-]+@[\w.\-]+\.[a-zA-Z]{2,}");
        if (m.Success) empf = m.Value;

        // Only the first and sixth elements of the profile tuple are used.
        var (schulname, _, _, _, _, telefon, _, _, _, _, _, _, _, _) = DatenbankService.SchulprofilLaden();
        // A token is requested on every call, before the send, whether or not delivery later
        // succeeds. Without a stored token no mail is sent.
        var token = DatenbankService.ProbetrainingFeedbackTokenErstellen(_p.InteressentId, _p.Id);
        if (token == null) return;
        var link = $"https://dojo-beispiel.example/probetraining-feedback.html?token={token}";

        // Plain text with CRLF breaks, matching IsBodyHtml = false below.
        var body = $"Hallo {_p.InteressentVorname},\r\n\r\n" +
            $"vielen Dank für deinen Besuch beim Probetraining bei {schulname}!\r\n\r\n" +
            $"Wir wollen uns stetig verbessern und würden uns daher sehr über dein kurzes Feedback freuen " +
            $"— es dauert nur eine Minute:\r\n\r\n" +
            $"👉 {link}\r\n\r\n" +
            $"Falls du Fragen hast oder direkt ein weiteres Training vereinbaren möchtest, melde dich gerne bei uns: {telefon}\r\n\r\n" +
            $"Wir würden uns freuen, dich bald wieder bei uns zu begrüßen!\r\n\r\n" +
            $"Liebe Grüße\r\n{schulname}";

        try
        {
            using var client = new System.Net.Mail.SmtpClient(smtp.Server, smtp.Port);
            client.EnableSsl = true;
            client.Credentials = new System.Net.NetworkCredential(smtp.User, smtp.Passwort);
            var msg = new System.Net.Mail.MailMessage
            {
                From = new System.Net.Mail.MailAddress(smtp.AbsenderMail, smtp.AbsenderName),
                Subject = "Wie war dein Probetraining bei uns? 🥋",
                Body = body,
                IsBodyHtml = false,
                SubjectEncoding = System.Text.Encoding.UTF8,
                BodyEncoding = System.Text.Encoding.UTF8,
            };
            msg.To.Add(empf);
            client.Send(msg);
        }
        catch { /* Mail-Fehler nicht blockierend */ }
    }
}
