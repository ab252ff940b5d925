/*
 * Sends mail over SMTP with settings kept in the Schulprofil row with Id 1. KonfigurationLaden
 * reads that row into an SmtpKonfiguration, keeping defaults for null columns or on any database
 * error. MailSenden sends one message and lets errors reach the caller. MailSendenMehrere sends a
 * personalised template to a list over one SmtpClient and reports progress and errors through a
 * callback. TestMailSenden builds a configuration from raw values and mails the login account
 * itself; every sender enables SSL and logs in with user and password.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    // -------------------------------------------------------
    // SMTP-Konfiguration aus der Datenbank laden/speichern
    // -------------------------------------------------------
    public class SmtpKonfiguration
    {
        public string   Server            { get; set; } = "";
        public int      Port              { get; set; } = 587;
        public string   User              { get; set; } = "";
        public string   Pass              { get; set; } = "";
        public string   AbsenderName      { get; set; } = "";
        public string   AbsenderEmail     { get; set; } = "";
        /// <summary>
        /// Only server and user are checked; port and password are not, so an empty password still
        /// counts as configured.
        /// </summary>
        public bool     IstKonfiguriert   => !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(User);
    }

    // -------------------------------------------------------
    // Mail-Service
    // -------------------------------------------------------
    public static class SmtpService
    {
        // Konfiguration aus DB lesen
        public static SmtpKonfiguration KonfigurationLaden()
        {
            // Returned unchanged if the row is missing or the query throws, so callers then get
            // port 587 and empty strings instead of an exception.
            var cfg = new SmtpKonfiguration();
            try
            {
                using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT SmtpServer, SmtpPort, SmtpUser, SmtpPass, SmtpAbsenderName, SmtpAbsenderEmail FROM Schulprofil WHERE Id=1";
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    cfg.Server          = r.IsDBNull(0) ? "" : r.GetString(0);
                    // A null port column falls back to the same 587 the property defaults to.
                    cfg.Port            = r.IsDBNull(1) ? 587 : r.GetInt32(1);
                    cfg.User            = r.IsDBNull(2) ? "" : r.GetString(2);
                    cfg.Pass            = r.IsDBNull(3) ? "" : r.GetString(3);
                    cfg.AbsenderName    = r.IsDBNull(4) ? "" : r.GetString(4);
                    cfg.AbsenderEmail   = r.IsDBNull(5) ? "" : r.GetString(5);
                }
            }
            catch { }
            return cfg;
        }

        // Einzelne Mail senden
        public static void MailSenden(SmtpKonfiguration cfg, string empfaenger,
                                      string betreff, string body, bool istHtml = true)
        {
            using var smtp = new SmtpClient(cfg.Server, cfg.Port)
            {
                EnableSsl            = true,
                Credentials          = new NetworkCredential(cfg.User, cfg.Pass),
                DeliveryMethod       = SmtpDeliveryMethod.Network,
            };

            // The sender address falls back to the login name and the display name to that
            // address, so with both fields empty From shows the login name twice.
            var von = string.IsNullOrEmpty(cfg.AbsenderEmail) ? cfg.User : cfg.AbsenderEmail;
            var name= string.IsNullOrEmpty(cfg.AbsenderName ) ? von      : cfg.AbsenderName;

            using var msg = new MailMessage
            {
                From       = new MailAddress(von, name),
                Subject    = betreff,
                Body       = body,
                IsBodyHtml = istHtml,
            };
            // The recipient string is parsed here; an invalid address or a failed Send throws to
            // the caller, since this method catches nothing.
            msg.To.Add(empfaenger);
            smtp.Send(msg);
        }

        // Mehrere Mails senden mit Fortschritt-Callback
        public static void MailSendenMehrere(
            SmtpKonfiguration cfg,
            List<(string Email, string Name)> empfaenger,
            string betreff,
            string bodyTemplate,
            bool istHtml = true,
            Action<int, int, string>? fortschritt = null)
        {
            int gesamt = empfaenger.Count;
            int gesendet = 0;

            // One client and one login are reused for every recipient in the list.
            using var smtp = new SmtpClient(cfg.Server, cfg.Port)
            {
                EnableSsl      = true,
                Credentials    = new NetworkCredential(cfg.User, cfg.Pass),
                DeliveryMethod = SmtpDeliveryMethod.Network,
            };

            // Same sender fallbacks as in MailSenden.
            var von  = string.IsNullOrEmpty(cfg.AbsenderEmail) ? cfg.User : cfg.AbsenderEmail;
            var name = string.IsNullOrEmpty(cfg.AbsenderName ) ? von      : cfg.AbsenderName;

            foreach (var (email, empName) in empfaenger)
            {
                // Each recipient has its own try, so one failing address or send does not stop the
                // rest of the list.
                try
                {
                    // Variablen im Body ersetzen
                    var body = bodyTemplate
                        .Replace("{{Name}}", empName)
                        .Replace("{{Vorname}}", empName.Split(' ')[0]);

                    // {{Vorname}} takes the text before the first space of the name, e.g. "Anna
                    // Maria Berg" gives "Anna"; a name without spaces is used whole.
                    using var msg = new MailMessage
                    {
                        From       = new MailAddress(von, name),
                        Subject    = betreff,
                        Body       = body,
                        IsBodyHtml = istHtml,
                    };
                    msg.To.Add(new MailAddress(email, empName));

                    smtp.Send(msg);
                    // gesendet counts only successful sends, e.g. with 5 recipients and the third
                    // failing the callback gets (2, 5, "FEHLER ...") and then (3, 5, address) for
                    // the fourth.
                    gesendet++;
                    fortschritt?.Invoke(gesendet, gesamt, email);

                    // Kleine Pause gegen Spam-Erkennung
                    Thread.Sleep(300);
                }
                catch (Exception ex)
                {
                    // The failure path reports and moves on without the pause that follows a
                    // successful send.
                    fortschritt?.Invoke(gesendet, gesamt, $"FEHLER {email}: {ex.Message}");
                }
            }
        }

        // Test-Mail senden
        public static void TestMailSenden(string server, int port,
                                          string user, string pass,
                                          string absName, string absEmail)
        {
            var cfg = new SmtpKonfiguration
            {
                Server = server, Port = port, User = user, Pass = pass,
                AbsenderName = absName, AbsenderEmail = absEmail
            };
            // The test goes to the login name as recipient, so that name must itself be a mail
            // address; SMTP errors are thrown to the caller.
            MailSenden(cfg, user,
                "Sifu-Orga Test-Mail",
                "<h2>Test erfolgreich!</h2><p>Die SMTP-Konfiguration funktioniert.</p>",
                istHtml: true);
        }
    }
}
