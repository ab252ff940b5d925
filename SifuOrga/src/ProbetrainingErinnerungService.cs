/*
 * Sends reminder mails on a timer for the trial lessons that DatenbankService.ProbetrainingMorgen
 * returns. Starten creates a single thread-pool timer whose callback launches
 * PruefenUndSendenAsync. Each run loads the SMTP settings and the school profile, skips entries
 * already flagged as reminded, sends the mail, then flags the entry. An entry is flagged only
 * after its send returns without an exception, so a failed send is retried on the next run four
 * hours later. All errors are swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace SifuOrga;

/// <summary>
/// Versendet am Tag vor dem Probetraining eine Erinnerungs-Email an alle
/// Probe-Interessenten, die noch keine Erinnerung erhalten haben.
/// Laeuft im Hintergrund, erstmals nach 30 Sekunden, danach alle 4 Stunden.
/// </summary>
public static class ProbetrainingErinnerungService
{
    /// <summary>
    /// The static reference keeps the timer from being collected, and being non-null marks the
    /// service as started.
    /// </summary>
    private static Timer? _timer;

    /// <summary>
    /// Repeat calls are no-ops; the callback hands the run to Task.Run and does not await the
    /// returned task.
    /// </summary>
    public static void Starten()
    {
        if (_timer != null) return;
        // Erster Lauf nach 30 Sekunden, danach alle 4 Stunden
        _timer = new Timer(_ => { Task.Run(PruefenUndSendenAsync); }, null,
            TimeSpan.FromSeconds(30), TimeSpan.FromHours(4));
    }

    public static async Task PruefenUndSendenAsync()
    {
        try
        {
            var smtp = DatenbankService.SmtpEinstellungenLaden();
            // Without SMTP settings the whole run is skipped and nothing is flagged, so the same
            // entries are checked again on the next run.
            if (!smtp.Konfiguriert) return;
            var (schulname, _, _, _, _, telefon, _, _, _, _, _, _, _, _) = DatenbankService.SchulprofilLaden();

            var liste = DatenbankService.ProbetrainingMorgen();
            foreach (var p in liste)
            {
                // The flag keeps repeated runs on the same day to at most one reminder per entry.
                if (DatenbankService.ErinnerungBereitsVersendet(p.Id)) continue;
                try
                {
                    ErinnerungMailSenden(p, smtp, schulname, telefon);
                    // Flagged only after Send returned, so a throwing send leaves the entry open
                    // for the next run.
                    DatenbankService.ErinnerungAlsVersendetMarkieren(p.Id);
                }
                catch { /* tolerant — naechster Lauf versucht es erneut falls fehlgeschlagen */ }
                // The pause follows every attempted entry, failed ones included; flagged entries
                // skip it through the continue above.
                await Task.Delay(500); // kleine Pause zwischen Mails
            }
        }
        catch { /* ignorieren */ }
    }

    /// <summary>
    /// Send errors propagate to the caller on purpose, so the entry stays unflagged.
    /// </summary>
    private static void ErinnerungMailSenden(InteressentProbetraining p, DatenbankService.SmtpEinstellungen smtp, string schulname, string telefon)
    {
        // Falls mehrere Mails eingegeben wurden, nur die erste
        string empf = p.InteressentEmail;
        // The first address-shaped substring is used; with no match the raw text is kept.
        var m = System.Text.RegularExpressions.Regex.Match(empf, @"[\w._%+\-]+@[\w.\-]+\.[a-zA-Z]{2,}");
        if (m.Success) empf = m.Value;
        // Returns without an exception, so the caller flags a blank-address entry and it is never
        // retried.
        if (string.IsNullOrWhiteSpace(empf)) return;

        var body = $"Hallo {p.InteressentVorname},\r\n\r\n" +
            $"wir freuen uns, dich morgen zu deinem Probetraining begrüßen zu dürfen!\r\n\r\n" +
            $"📅 Termin: {p.KursName} am {p.DatumAnzeige} um {p.Zeit}\r\n" +
            $"📍 Ort: Musterstraße 1, 12345 Musterstadt\r\n\r\n" +
            $"Du kannst gerne schon in bequemer, sportlicher Kleidung zu uns kommen, oder dich bei uns umziehen. " +
            $"Bringe auf jeden Fall saubere Turnschuhe zum Training mit. Diese sind erst bei uns anzuziehen.\r\n\r\n" +
            $"Das Probetraining ist kostenlos und unverbindlich.\r\n\r\n" +
            $"Bei Fragen erreichst du uns unter {telefon}.\r\n\r\n" +
            $"Wir freuen uns auf dich!\r\n\r\n" +
            $"Liebe Grüße\r\n{schulname}";

        using var client = new System.Net.Mail.SmtpClient(smtp.Server, smtp.Port);
        client.EnableSsl = true;
        client.Credentials = new System.Net.NetworkCredential(smtp.User, smtp.Passwort);
        using var msg = new System.Net.Mail.MailMessage
        {
            From = new System.Net.Mail.MailAddress(smtp.AbsenderMail, smtp.AbsenderName),
            Subject = "Erinnerung an dein Probetraining morgen 🥋",
            Body = body,
            IsBodyHtml = false,
            SubjectEncoding = System.Text.Encoding.UTF8,
            BodyEncoding = System.Text.Encoding.UTF8,
        };
        msg.To.Add(empf);
        client.Send(msg);
    }
}
