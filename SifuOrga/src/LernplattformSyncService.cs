/*
 * Sends a member's access state, grade number, monthly payment status and learning progress to the
 * learning platform over HTTPS. It also fetches app login data and one day's training
 * cancellations. Every request builds its own HttpClient with an 8 or 10 second timeout and the
 * shared X-Api-Key header. Push methods return at once and run their work as discarded tasks;
 * every failure, HTTP or exception, is appended to a log file next to the database and never
 * reaches the caller. Progress events are debounced per member, and a push that reports a newly
 * created account triggers a throttled welcome e-mail with the temporary password.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SifuOrga
{
    /// <summary>Synchronisiert Mitgliedsdaten per HTTPS an die Lernplattform.</summary>
    public static class LernplattformSyncService
    {
        /// <summary>
        /// Sent as the X-Api-Key header on every request in this class, pushes and fetches alike.
        /// </summary>
        private static string PushUrl => AppConfig.Instanz.LernplattformUrl + "/Mitglieder/api.php?action=push_member";
        private const string PushApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Fetch endpoint for one day's cancellations; TrainingsabsagenFuerDatumAbrufenAsync
        /// appends the date as a datum query parameter.
        /// </summary>
        private static string KrankmeldungenAbrufUrl => AppConfig.Instanz.LernplattformUrl + "/Mitglieder/api.php?action=krankmeldungen_abrufen";
        private static string AppStatusAbrufUrl => AppConfig.Instanz.LernplattformUrl + "/Mitglieder/api.php?action=mitglieder_app_status_abrufen";
        private static string PushAbgleichUrl => AppConfig.Instanz.LernplattformUrl + "/Mitglieder/api.php?action=push_beitragsabgleich";

        /// <summary>
        /// Fetches all members' app status and never throws: a non-success status, a timeout or a
        /// body without a data array gives an empty list.
        /// </summary>
        public static async Task<List<AppStatusItem>> AppStatusAbrufenAsync()
        {
            var liste = new List<AppStatusItem>();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                http.DefaultRequestHeaders.Add("X-Api-Key", PushApiKey);
                using var response = await http.GetAsync(AppStatusAbrufUrl).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    LogSchreiben($"App-Status-Abruf fehlgeschlagen: HTTP {(int)response.StatusCode} - {body}");
                    return liste;
                }

                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in data.EnumerateArray())
                    {
                        // A missing or non-numeric sifuorga_id yields 0, and string fields that
                        // are absent or JSON null yield an empty string. A field present with
                        // another JSON type makes GetString throw; the outer catch logs it, and
                        // the items read before it are still returned.
                        int sifuorga = el.TryGetProperty("sifuorga_id", out var sid) && sid.ValueKind == JsonValueKind.Number ? sid.GetInt32() : 0;
                        string email = el.TryGetProperty("email", out var em) ? (em.GetString() ?? "") : "";
                        string vorname = el.TryGetProperty("vorname", out var vn) ? (vn.GetString() ?? "") : "";
                        string nachname = el.TryGetProperty("nachname", out var nn) ? (nn.GetString() ?? "") : "";
                        string loginStr = el.TryGetProperty("last_login", out var ll) ? (ll.GetString() ?? "") : "";
                        // last_login is parsed with the current culture; an empty or unparseable
                        // value leaves LetzterLogin null instead of dropping the item.
                        DateTime? letzterLogin = DateTime.TryParse(loginStr, out var dtl) ? dtl : null;
                        liste.Add(new AppStatusItem
                        {
                            SifuorgaId = sifuorga,
                            Email = email,
                            Vorname = vorname,
                            Nachname = nachname,
                            LetzterLogin = letzterLogin
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogSchreiben("App-Status-Abruf fehlgeschlagen: " + ex.Message);
            }
            return liste;
        }

        /// <summary>
        /// Same error handling as AppStatusAbrufenAsync: failures are logged and an empty or
        /// partial list is returned.
        /// </summary>
        public static async Task<List<TrainingsabsageItem>> TrainingsabsagenFuerDatumAbrufenAsync(DateTime datum)
        {
            var liste = new List<TrainingsabsageItem>();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                http.DefaultRequestHeaders.Add("X-Api-Key", PushApiKey);
                // Only the calendar date is sent, in yyyy-MM-dd form; the time part of datum is
                // ignored.
                var url = KrankmeldungenAbrufUrl + "&datum=" + datum.ToString("yyyy-MM-dd");
                using var response = await http.GetAsync(url).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    LogSchreiben($"Trainingsabsagen-Abruf fehlgeschlagen: HTTP {(int)response.StatusCode} - {body}");
                    return liste;
                }
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in data.EnumerateArray())
                    {
                        string vorname = el.TryGetProperty("vorname", out var vn) ? (vn.GetString() ?? "") : "";
                        string nachname = el.TryGetProperty("nachname", out var nn) ? (nn.GetString() ?? "") : "";
                        string notiz = el.TryGetProperty("notiz", out var no) ? (no.GetString() ?? "") : "";
                        string zeit = el.TryGetProperty("created_at", out var ca) ? (ca.GetString() ?? "") : "";
                        // ZeitAnzeige keeps only hours and minutes of created_at, or stays empty
                        // when the value does not parse.
                        string zeitAnzeige = DateTime.TryParse(zeit, out var dtZeit) ? dtZeit.ToString("HH:mm") : "";
                        // Name is trimmed so a missing first or last name leaves no stray space; a
                        // row with only a last name shows just that last name.
                        liste.Add(new TrainingsabsageItem
                        {
                            Vorname = vorname,
                            Nachname = nachname,
                            Name = (vorname + " " + nachname).Trim(),
                            Notiz = notiz,
                            ZeitAnzeige = zeitAnzeige
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogSchreiben("Trainingsabsagen-Abruf fehlgeschlagen: " + ex.Message);
            }
            return liste;
        }

        /// <summary>Zugang + aktueller Grad zur Lernplattform melden (fire-and-forget, Fehler nur loggen).</summary>
        public static void ZugangUndGradMelden(Mitglied m)
        {
            // Does nothing unless the Schnittstellen module is licensed, and skips members without
            // an e-mail, since the e-mail is the platform user name shown in the welcome mail.
            if (!LizenzModule.IstFreigeschaltet("Schnittstellen")) return;
            if (string.IsNullOrWhiteSpace(m.Email)) return;

            // Only a Status of aktiv after trimming, in any letter case, counts as active; null,
            // empty or any other status is sent as inactive.
            bool aktiv = string.Equals((m.Status ?? "").Trim(), "aktiv", StringComparison.OrdinalIgnoreCase);
            int? gradId = GradIdBerechnen(m.Grad);
            // The task is discarded, so the caller never waits; ZugangMeldenAsync catches and logs
            // its own errors.
            _ = ZugangMeldenAsync(m, aktiv, gradId);
        }

        /// <summary>
        /// Pending cancellation source per member id; a newer call cancels and replaces the older
        /// one. All reads and writes happen under _fortschrittDebounceLock.
        /// </summary>
        private static readonly Dictionary<int, System.Threading.CancellationTokenSource> _fortschrittDebounce = new();
        private static readonly object _fortschrittDebounceLock = new();

        /// <summary>
        /// Debounces progress pushes per member: each call cancels that member's pending push and
        /// schedules a new one 20 seconds later. Calls at 0 s, 5 s and 12 s for the same member end
        /// in a single push at about 32 s.
        /// </summary>
        public static void FortschrittVerzoegertMelden(int mitgliedId)
        {
            System.Threading.CancellationToken token;
            lock (_fortschrittDebounceLock)
            {
                // Cancelling the older source makes its Task.Delay throw, so only the newest call
                // for this member reaches the push.
                if (_fortschrittDebounce.TryGetValue(mitgliedId, out var altCts))
                    altCts.Cancel();
                var cts = new System.Threading.CancellationTokenSource();
                _fortschrittDebounce[mitgliedId] = cts;
                token = cts.Token;
            }
            // Passing the token to Task.Run also skips the work if it is cancelled before the task
            // starts.
            _ = Task.Run(async () =>
            {
                try
                {
                    // 20s Wartezeit: fasst kurz hintereinander eintreffende Ereignisse zusammen
                    await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                    // The member is reloaded after the wait so the push reflects the state at that
                    // moment, not at the first event; if no member with this id is found, nothing
                    // is sent.
                    var mitgliedNeu = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                        .FirstOrDefault(x => x.Id == mitgliedId);
                    if (mitgliedNeu != null)
                        ZugangUndGradMelden(mitgliedNeu);
                }
                catch (TaskCanceledException) { /* ebenfalls nicht weiter beachten */ }
                catch (System.Exception ex)
                {
                    LogSchreiben("Fortschritt-Sync (entprellt) fehlgeschlagen: " + ex.Message);
                }
            }, token);
        }

        /// <summary>Meldet den letzten Beitragsabgleich an die Lernplattform.</summary>
        public static void LetzterAbgleichMelden()
        {
            // Fire-and-forget like ZugangUndGradMelden; errors end up only in the log.
            _ = LetzterAbgleichMeldenAsync();
        }

        private static async Task LetzterAbgleichMeldenAsync()
        {
            try
            {
                var monat = DatenbankService.LetzterBeitragsAbgleichLesen();
                // No stored reconciliation month means nothing is sent.
                if (string.IsNullOrEmpty(monat)) return;
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                http.DefaultRequestHeaders.Add("X-Api-Key", PushApiKey);
                var json = JsonSerializer.Serialize(new { letzter_beitragsabgleich = monat });
                using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(PushAbgleichUrl, content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LogSchreiben($"Beitragsabgleich-Sync fehlgeschlagen: HTTP {(int)response.StatusCode} - {body}");
                }
            }
            catch (Exception ex)
            {
                LogSchreiben("Beitragsabgleich-Sync fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns a grade text into one running number: SG keeps its number, HG adds 12, KG adds 16.
        /// For example 2. SG gives 2, 3. HG gives 15 and 5.KG gives 21. Any other text, including
        /// lowercase letters or extra characters, gives null, which is sent as a JSON null
        /// grade_id.
        /// </summary>
        private static int? GradIdBerechnen(string grad)
        {
            string g = (grad ?? "").Trim();
            var m = System.Text.RegularExpressions.Regex.Match(g, @"^(\d+)\.\s*(KG|SG|HG)$");
            if (!m.Success) return null;
            int gurt = int.Parse(m.Groups[1].Value);
            string art = m.Groups[2].Value;
            return art switch
            {
                "SG" => gurt,
                "HG" => 12 + gurt,
                "KG" => 16 + gurt,
                _    => null
            };
        }

        /// <summary>Liest direkt aus der DB, ob das Mitglied den Beitrag dieses Monats bezahlt hat. Im Fehlerfall leer (kein Wert).</summary>
        private static string ZahlstatusBerechnen(Microsoft.Data.Sqlite.SqliteConnection con, int mitgliedId, string vpreis)
        {
            // Accepts a comma or a point as decimal mark, so 49,90 and 49.90 both give 49.9;
            // unparseable text leaves v at 0.
            double v; double.TryParse((vpreis ?? "").Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v);
            // Zero, negative or unparseable prices give an empty status, so such members carry no
            // payment state.
            if (v <= 0) return ""; // nicht zahlungspflichtig
            try
            {
                // The local current month in yyyy-MM form, compared as text against the Monat
                // column.
                var monat = DateTime.Now.ToString("yyyy-MM");
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM Beitragszahlungen WHERE MitgliedId=$id AND Monat=$m AND Bezahlt=1";
                cmd.Parameters.AddWithValue("$id", mitgliedId);
                cmd.Parameters.AddWithValue("$m", monat);
                // At least one row marked paid for this member and month gives bezahlt, otherwise
                // offen; any database error gives an empty string.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0 ? "bezahlt" : "offen";
            }
            catch { return ""; }
        }



        /// <summary>
        /// Builds the push payload and posts it. Payment status and progress are best-effort: if
        /// their lookups fail they fall back to an empty string and a new FortschrittGesamt, and
        /// the push still goes out.
        /// </summary>
        private static async Task ZugangMeldenAsync(Mitglied m, bool aktiv, int? gradId)
        {
            try
            {
                // Zahlstatus frisch aus der DB ziehen
                string zahlung = "";
                try
                {
                    // A separate short-lived connection serves only the payment lookup and is
                    // disposed before the HTTP call.
                    using var conZ = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                    conZ.Open();
                    zahlung = ZahlstatusBerechnen(conZ, m.Id, m.VPreis);
                }
                catch { /* wenn es scheitert: kein Wert, Sync laeuft trotzdem weiter */ }
                FortschrittGesamt fg = new FortschrittGesamt();
                try { fg = FortschrittDienst.BloeckeFuerMitgliedBerechnen(m.Id, m.Grad, m.Typ); } catch { }
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.Add("X-Api-Key", PushApiKey);

                // The e-mail is trimmed and lowercased for the platform, while the welcome mail
                // later uses the stored spelling.
                string json = JsonSerializer.Serialize(new
                {
                    email = m.Email.Trim().ToLowerInvariant(),
                    vorname = m.Vorname,
                    nachname = m.Nachname,
                    aktiv,
                    grade_id = gradId,
                    sifuorga_id = m.Id,
                    zahlstatus = zahlung,
                    fortschritt_blended = fg.Blended,
                    fortschritt_bloecke = fg.Bloecke.Select(b => new { name = b.Name, prozent = b.Prozent }).ToList(),
                    fortschritt_schwaeche = fg.SchwaechsterBereich
                });

                using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(PushUrl, content).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // On a non-success status the body is logged and no welcome mail is considered.
                if (!response.IsSuccessStatusCode)
                {
                    LogSchreiben($"Lernplattform-Sync fehlgeschlagen fuer {m.Email}: HTTP {(int)response.StatusCode} - {body}");
                    return;
                }

                // Neues Konto angelegt: Willkommens-Mail mit vorlaeufigem Passwort versenden.
                using var doc = JsonDocument.Parse(body);
                // Only a response whose data.aktion is exactly angelegt and that carries
                // temp_passwort leads to a welcome mail; other responses send nothing. A
                // non-string aktion makes GetString throw, which the outer catch logs.
                if (doc.RootElement.TryGetProperty("data", out var dataEl)
                    && dataEl.TryGetProperty("aktion", out var aktionEl)
                    && aktionEl.GetString() == "angelegt"
                    && dataEl.TryGetProperty("temp_passwort", out var tempEl))
                {
                    // Runs synchronously on the continuation thread, throttle wait included, so
                    // the task finishes only after the mail is sent or has failed.
                    WillkommensMailSenden(m, tempEl.GetString() ?? "");
                }
            }
            catch (Exception ex)
            {
                LogSchreiben("Lernplattform-Sync fehlgeschlagen fuer " + m.Email + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Throttle state shared by all welcome mails: the lock serialises senders and the
        /// timestamp marks the earliest moment the next mail may start.
        /// </summary>
        private static readonly object _mailDrosselLock = new();
        private static DateTime _naechsteErlaubteMailZeit = DateTime.MinValue;

        /// <summary>
        /// An empty temporary password or unconfigured SMTP settings stop the mail; the settings
        /// are loaded anew for every mail.
        /// </summary>
        private static void WillkommensMailSenden(Mitglied m, string tempPasswort)
        {
            if (string.IsNullOrEmpty(tempPasswort)) return;
            try
            {
                var smtp = DatenbankService.SmtpEinstellungenLaden();
                if (!smtp.Konfiguriert)
                {
                    LogSchreiben("Willkommens-Mail an " + m.Email + " NICHT gesendet: SMTP nicht konfiguriert.");
                    return;
                }

                // eigene Drossel (max 1 Mail je 5s)
                lock (_mailDrosselLock)
                {
                    // The first mail sees DateTime.MinValue, a negative wait, and goes out at
                    // once. When two accounts are created together, the second sender blocks here
                    // for about 5 seconds.
                    var wartezeit = _naechsteErlaubteMailZeit - DateTime.Now;
                    if (wartezeit > TimeSpan.Zero)
                        System.Threading.Thread.Sleep(wartezeit);
                    // The next slot is reserved before sending, so the 5 seconds count from the
                    // start of this send; a send taking longer than that lets the next one follow
                    // without waiting.
                    _naechsteErlaubteMailZeit = DateTime.Now.AddSeconds(5);

                    // Sending inside the lock keeps only one SMTP session running at a time.
                    WillkommensMailVersenden(m, tempPasswort, smtp);
                }
            }
            catch (Exception ex)
            {
                LogSchreiben("Willkommens-Mail an " + m.Email + " fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a plain-text UTF-8 mail over an SSL-enabled SMTP connection with the stored
        /// credentials. The user name in the text is the member's e-mail as stored, and errors are
        /// logged, not thrown.
        /// </summary>
        private static void WillkommensMailVersenden(Mitglied m, string tempPasswort, DatenbankService.SmtpEinstellungen smtp)
        {
            try
            {
                using var client = new System.Net.Mail.SmtpClient(smtp.Server, smtp.Port)
                {
                    EnableSsl = true,
                    Credentials = new System.Net.NetworkCredential(smtp.User, smtp.Passwort)
                };
                var body =
                    $"Hallo {m.Vorname},\r\n\r\n" +
                    $"du hast jetzt Zugang zu unserem Online-Lernbereich!\r\n\r\n" +
                    $"Anmelden unter: https://lernplattform.example/app.html\r\n" +
                    $"Benutzername: {m.Email}\r\n" +
                    $"Vorläufiges Passwort: {tempPasswort}\r\n\r\n" +
                    $"Beim ersten Login wirst du automatisch gebeten, ein eigenes Passwort zu vergeben.\r\n\r\n" +
                    $"Viel Freude und Erfolg beim Lernen!\r\n\r\n" +
                    $"Dein Team der Kampfkunstschule Musterstadt";
                var mail = new System.Net.Mail.MailMessage
                {
                    From = new System.Net.Mail.MailAddress(smtp.AbsenderMail, smtp.AbsenderName),
                    Subject = "Dein Zugang zum Lernbereich - Kampfkunstschule Musterstadt",
                    Body = body,
                    IsBodyHtml = false,
                    SubjectEncoding = System.Text.Encoding.UTF8,
                    BodyEncoding = System.Text.Encoding.UTF8
                };
                // The recipient is the stored address with surrounding spaces removed.
                mail.To.Add(m.Email.Trim());
                client.Send(mail);
            }
            catch (Exception ex)
            {
                LogSchreiben("Willkommens-Mail an " + m.Email + " fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends a timestamped line to lernplattform_sync.log in the database's directory,
        /// falling back to "." when no directory is returned. Any I/O error is swallowed so logging
        /// never throws into a sync path.
        /// </summary>
        private static void LogSchreiben(string text)
        {
            try
            {
                string logPfad = Path.Combine(Path.GetDirectoryName(DatenbankService.DbPfad) ?? ".", "lernplattform_sync.log");
                File.AppendAllText(logPfad, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
