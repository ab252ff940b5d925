/*
 * Polls an IMAP inbox on a timer and turns unread messages into database records. AbrufenAsync
 * connects with the stored settings, searches unseen mail and sorts each message by subject:
 * confirmation mails confirm a trial booking by token, feedback mails go to
 * SchuelerFeedbackVerarbeiten, and trial requests pass through ParsenEmail and a duplicate check
 * before the prospect and an optional trial session are saved. Only handled mails are flagged
 * Seen; other subjects, unparsable requests and mails whose processing threw are left unflagged. A
 * lock-guarded flag keeps runs from overlapping, events are raised on the UI dispatcher, and every
 * step is logged to a file.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;


namespace SifuOrga;

public static class ImapService
{
    /// <summary>
    /// Passed to Connect, so the connection is encrypted from the start rather than upgraded later.
    /// </summary>
    private const bool UseSsl = true;
    private const int IntervalMinutes = 5;
    /// <summary>
    /// Kept so Stoppen can dispose it.
    /// </summary>
    private static System.Threading.Timer? _timer;
    /// <summary>
    /// Read and written only under _lock; true while a run is active, so a tick or manual call
    /// arriving meanwhile returns at once.
    /// </summary>
    private static bool     _laeuft = false;
    private static readonly object _lock = new();
    /// <summary>
    /// Handlers receive either the new prospect's name or a confirmation text, always on the UI
    /// thread.
    /// </summary>
    public static event       Action<string>? NeueAnfrageEingegangen;

    public static void Starten()
    {
        // First poll after 10 seconds, then every IntervalMinutes; the callback only starts
        // AbrufenAsync on the thread pool and does not wait for it.
        _timer = new System.Threading.Timer(_ => Task.Run(() => AbrufenAsync()), null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(IntervalMinutes));
    }

    public static void Stoppen()
    {
        // A run already in progress is not cancelled and finishes on its own.
        _timer?.Dispose();
    }

    public static async Task AbrufenAsync()
    {
        // Check and set share one lock, so two concurrent calls cannot both pass; the finally
        // block clears the flag, including after the early return below.
        lock (_lock) { if (_laeuft) return; _laeuft = true; }
        try
        {
            var cfg = DatenbankService.ImapEinstellungenLaden();
            // A deactivated configuration or a missing user or password ends the run without
            // connecting.
            if (!cfg.Aktiv || string.IsNullOrEmpty(cfg.User) || string.IsNullOrEmpty(cfg.Passwort))
            {
                LogSchreiben("IMAP nicht konfiguriert oder deaktiviert.");
                return;
            }

            LogSchreiben($"Verbinde mit {cfg.Host}:{cfg.Port} als {cfg.User}");

            using var client = new ImapClient();
            client.Connect(cfg.Host, cfg.Port, UseSsl);
            LogSchreiben("Verbunden - authentifiziere...");

            client.Authenticate(cfg.User, cfg.Passwort);
            LogSchreiben("Authentifiziert!");


            var inbox = client.Inbox;
            // Write access is needed to set the Seen flags below.
            inbox.Open(FolderAccess.ReadWrite);

            var uids = inbox.Search(SearchQuery.NotSeen);

            foreach (var uid in uids)
            {
                try
                {
                    // Each message has its own try, so one failing mail is logged and the loop
                    // continues; that mail keeps its unseen state and is searched again on the
                    // next poll.
                    var mail = inbox.GetMessage(uid);

                    // Bestaetigungs-Mail verarbeiten (Doppel-Opt-In)
                    if (mail.Subject?.StartsWith("BESTAETIGUNG:") == true)
                    {
                        // Everything after the prefix, trimmed, is the token, e.g. "BESTAETIGUNG:
                        // abc" gives "abc".
                        var token = mail.Subject.Replace("BESTAETIGUNG:", "").Trim();
                        if (DatenbankService.ProbetrainingTokenBestaetigen(token))
                        {
                            LogSchreiben("Probetraining bestätigt via Token: " + token);
                            Application.Current?.Dispatcher.Invoke(() =>
                            NeueAnfrageEingegangen?.Invoke("Probetraining bestätigt!"));
                        }
                        // Flagged whether or not the token was accepted, so an unknown token is
                        // not retried.
                        inbox.AddFlags(uid, MessageFlags.Seen, true);
                        continue;
                    }

                    // Schüler-Feedback: Sternebewertung + optionaler Kommentar.
                    if (mail.Subject?.StartsWith("Schüler-Feedback:") == true ||
                        mail.Subject?.Contains("Schüler-Feedback:") == true)
                    {
                        // Plain text is preferred, HTML is the fallback, and an empty string is
                        // used when neither exists.
                        var feedbackBody = mail.TextBody ?? mail.HtmlBody ?? "";
                        SchuelerFeedbackVerarbeiten(feedbackBody);
                        // Flagged even when the feedback is rejected, because
                        // SchuelerFeedbackVerarbeiten handles its own errors and returns normally.
                        inbox.AddFlags(uid, MessageFlags.Seen, true);
                        continue;
                    }



                    // Subjects that match none of the three kinds are skipped without setting a
                    // flag.
                    if (mail.Subject?.Contains("Probetraining-Anfrage") != true)
                    continue;

                    var body = mail.TextBody ?? mail.HtmlBody ?? "";
                    var anfrage = ParsenEmail(mail, body);
                    // A null result (no usable name, or a parse error) leaves the mail unflagged.
                    if (anfrage == null) continue;
                    var interessent = anfrage.Item1;
                    var probetraining = anfrage.Item2;

                    // Duplikat-Check: Name + E-Mail bereits vorhanden?
                    var bestehende = DatenbankService.InteressentenLaden("", "Alle", "Alle");
                    // A duplicate needs first name, last name and email all equal, ignoring case;
                    // it is still flagged so it is not checked again.
                    if (bestehende.Any(x =>
                        x.Vorname.Equals(interessent.Vorname, StringComparison.OrdinalIgnoreCase) &&
                        x.Nachname.Equals(interessent.Nachname, StringComparison.OrdinalIgnoreCase) &&
                        x.Email.Equals(interessent.Email, StringComparison.OrdinalIgnoreCase)))
                    {
                        inbox.AddFlags(uid, MessageFlags.Seen, true);
                        LogSchreiben("Duplikat übersprungen: " + interessent.Vorname + " " + interessent.Nachname);
                        continue;
                    }

                    // The returned Id links the trial session to the prospect, so the prospect
                    // must be saved first.
                    var newId = DatenbankService.InteressentSpeichern(interessent);

                    // Probetraining automatisch anlegen
                    if (probetraining != null)
                    {
                        probetraining.InteressentId = newId;
                        DatenbankService.ProbetrainingSpeichern(probetraining);
                    }

                    // Reached only after both saves succeeded; if one throws, the mail stays
                    // unseen.
                    inbox.AddFlags(uid, MessageFlags.Seen, true);

                    var name = interessent.Vorname + " " + interessent.Nachname;
                    // Invoke blocks this worker until the handlers have run on the UI thread;
                    // without an Application nothing is raised.
                    Application.Current?.Dispatcher.Invoke(() =>
                        NeueAnfrageEingegangen?.Invoke(name));
                    LogSchreiben("Neue Anfrage: " + name);
                }
                catch (Exception ex)
                {
                    LogSchreiben($"Fehler bei E-Mail {uid}: {ex.Message}");
                }
            }

            // Skipped when an exception escapes; the using declaration still disposes the client.
            client.Disconnect(true);
        }
        catch (Exception ex)
        {
            LogSchreiben("IMAP-Fehler: " + ex.Message);
            if (ex.InnerException != null)
                LogSchreiben("IMAP-Detail: " + ex.InnerException.Message);
        }
        finally { lock (_lock) { _laeuft = false; } }
    }

    // ------------------------------------------------------------------ Schüler-Feedback

    private static void SchuelerFeedbackVerarbeiten(string body)
    {
        try
        {
            string Feld(string key)
            {
                // Takes the first case-insensitive "key:" anywhere in the body and returns the
                // rest of that line, trimmed, e.g. "Bewertung: 4 / 5" gives "4 / 5"; a missing key
                // gives an empty string. The local function reads body when called, so it sees the
                // cleaned text assigned below.
                var m = Regex.Match(body, key + @":\s*(.+?)(\r?\n|$)", RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value.Trim() : "";
            }

            // HTML-Reste entfernen, falls nur HTML ankam
            body = Regex.Replace(body, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            // Line breaks are inserted before the other tags are stripped, so fields from HTML
            // mails stay on separate lines.
            body = Regex.Replace(body, @"<[^>]+>", "");
            body = body.Replace("\r\n", "\n").Replace("\r", "\n");

            var token = Feld("Token");
            // A token starting with "(" is treated as no token at all.
            if (token.StartsWith('(')) token = ""; // Platzhalter statt Token

            var bewertungTxt = Feld("Bewertung");
            // Only a single digit before "/5" counts: "(4/5)" gives 4, while "10/5" matches just
            // "0/5", gives 0 and is rejected below.
            var m1 = Regex.Match(bewertungTxt, @"(\d)\s*/\s*5");
            int? bewertung = m1.Success ? int.Parse(m1.Groups[1].Value) : null;

            var weitermachen = Feld("Weitermachen");
            var kommentar = Feld("Kommentar");

            if (bewertung is null || bewertung < 1 || bewertung > 5)
            {
                LogSchreiben("Schüler-Feedback: ungültige Sternebewertung, übersprungen.");
                return;
            }

            // Without a token no lookup happens; a missing or unresolved Id is stored as 0.
            int? interessentId = string.IsNullOrEmpty(token)
                ? null
                : DatenbankService.ProbetrainingFeedbackInteressentIdAufloesen(token);

            DatenbankService.ProbetrainingFeedbackSpeichern(
                interessentId ?? 0, bewertung.Value, weitermachen, kommentar);

            LogSchreiben($"Schüler-Feedback gespeichert: {bewertung}/5, InteressentId={(interessentId?.ToString() ?? "unbekannt")}");
        }
        catch (Exception ex)
        {
            LogSchreiben("Fehler beim Verarbeiten des Schüler-Feedbacks: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Returns the prospect and an optional trial session, or null when no first and last name
    /// could be found or when anything throws.
    /// </summary>
    private static Tuple<Interessent, InteressentProbetraining?>? ParsenEmail(MimeMessage mail, string body)
    {
        try
        {
            string Feld(string key)
            {
            var m = Regex.Match(body, key + @":\s*(.+?)(\r?\n|$)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "";
            }

            // HTML-E-Mails: <br>/<br/> und </p> vor der Feldsuche in Zeilenumbrueche
            // umwandeln, sonst greift die Feldsuche quer ueber alle Felder.
            body = Regex.Replace(body, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            // Closing paragraph tags count as line ends too, since a form may put each field in
            // its own paragraph.
            body = Regex.Replace(body, @"<\s*/\s*p\s*>", "\n", RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<[^>]+>", "");
            body = body.Replace("\r\n", "\n").Replace("\r", "\n");

            // Robustheit auch im Klartext: steht ein Feld nicht am Zeilenanfang,
            // wird vor jedem bekannten Feldnamen ein Umbruch erzwungen.
            foreach (var fld in new[] { "Typ", "Vorname", "Nachname", "Name Kind", "E-Mail", "Telefon",
                                         "Termin", "Herkunft", "UTM Quelle", "UTM Medium",
                                         "UTM Kampagne", "Nachricht", "Name" })
            {
                // Puts a line break before each known label that is not already at a line start,
                // so "Vorname: A Nachname: B" becomes two lines and Feld stops at the next label;
                // the word boundary and the whitespace required after the colon keep labels inside
                // other words from matching.
                body = Regex.Replace(body, @"(?<!^|\n)(?=\b" + Regex.Escape(fld) + @":\s)",
                    "\n", RegexOptions.IgnoreCase);
            }

            // Vorname / Nachname: aus Betreff (ASCII-Bindestrich ODER Gedankenstrich, je nach Textformat).
            var vorname = ""; var nachname = "";
            // Captures the text between the prefix and the first en dash or space-separated hyphen,
            // e.g. "Probetraining-Anfrage: A B C – X" gives first name "A" and last name "B C".
            var betreffMatch = Regex.Match(mail.Subject ?? "",
                @"Probetraining-Anfrage:\s*(.+?)\s*(?:–|\s-(?=\s|$))");
            if (betreffMatch.Success)
            {
                var teile = betreffMatch.Groups[1].Value.Trim().Split(' ');
                // A one-word name is ignored here, which sends the code on to the Name field.
                if (teile.Length >= 2)
                {
                    vorname = teile[0];
                    nachname = string.Join(" ", teile.Skip(1));
                }
            }

            // Fallback: Name-Feld
            if (string.IsNullOrEmpty(vorname))
            {
                var nameTeile = Feld(@"\bName").Split(' ');
                if (nameTeile.Length >= 2)
                {
                    vorname = nameTeile[0];
                    nachname = string.Join(" ", nameTeile.Skip(1));
                }
                else
                {
                    vorname = Feld("Vorname");
                    nachname = Feld("Nachname");
                }
            }

            // Without both names the mail is not imported.
            if (string.IsNullOrEmpty(vorname) || string.IsNullOrEmpty(nachname))
                return null;

            // Kind: eigener Name? Das ist der eigentliche Interessent,
            // vorname/nachname davor waren die des Elternteils.
            var kindFeld = Feld("Name Kind");
            // When this field is non-empty and has two or more words, it replaces the names found
            // above.
            if (!string.IsNullOrEmpty(kindFeld))
            {
                var kindTeile = kindFeld.Split(' ');
                if (kindTeile.Length >= 2)
                {
                    vorname    = kindTeile[0];
                    nachname   = string.Join(" ", kindTeile.Skip(1));
                }
            }

            // Missing fields come back as empty strings.
            var email      = Feld("E-Mail");
            var telefon    = Feld("Telefon");
            var typRaw     = Feld("Typ");
            var termin     = Feld("Termin");
            var herkunft   = Feld("Herkunft");
            var nachricht  = Feld("Nachricht");
            var utmQuelle  = Feld("UTM Quelle");
            var utmMedium  = Feld("UTM Medium");
            var utmKamp    = Feld("UTM Kampagne");

            // Typ normalisieren
            var typ = NormalisiereTyp(typRaw);

            // Interessent objekt
            var interessent = new Interessent
            {
                Vorname    = vorname,
                Nachname   = nachname,
                Email      = email,
                Telefon    = telefon   == "–" ? "" : telefon,
                Typ        = typ,
                Herkunft   = herkunft  == "–" ? "" : herkunft,
                UtmQuelle  = utmQuelle == "–" ? "" : utmQuelle,
                UtmMedium  = utmMedium == "–" ? "" : utmMedium,
                UtmKampagne= utmKamp   == "–" ? "" : utmKamp,
                Status     = "neu",
                Notizen    = string.IsNullOrEmpty(nachricht) || nachricht == "–" ? "" : "Online-Anfrage: " + nachricht,
            };

            // Probetraining aus Termin ableiten (wenn vorhanden)
            InteressentProbetraining? probetraining = null;
            // Without a usable Termin, no trial session is created and the prospect is still
            // saved.
            if (!string.IsNullOrEmpty(termin) && termin != "–")
            {
                // Format: "Samstag · Kids ab 5 J. · 11:00 Uhr"
                var terminTeile = termin.Split('·');
                // For the format above this gives weekday "Samstag", course "Kids ab 5 J." and
                // time "11:00 Uhr"; without a separator the whole text is both course and weekday,
                // and the time stays empty.
                var kursName    = terminTeile.Length > 1 ? terminTeile[1].Trim() : termin;
                var uhrzeit     = terminTeile.Length > 2 ? terminTeile[2].Trim() : "";
                var wochentag   = terminTeile[0].Trim();

                // Naechsten Vorkommen des Wochentags berechnen
                var naechsterTermin = NaechsterWochentag(wochentag);

                probetraining = new InteressentProbetraining
                {
                    Nummer  = 1,
                    Datum   = naechsterTermin.ToString("yyyy-MM-dd"),
                    Zeit    = uhrzeit,
                    KursName= kursName,
                    Status  = "geplant",
                    Notiz   = $"Online-Anfrage vom {DateTime.Now:dd.MM.yyyy}",
                };
            }

            return Tuple.Create(interessent, probetraining);
        }
        catch (Exception ex)
        {
            LogSchreiben("Parse-Fehler: " + ex.Message);
            return null;
        }
    }

    private static string NormalisiereTyp(string typ)
    {
        // Checked in order, so a value containing both "kind" and "teen" becomes "kind"; anything
        // else, including empty, becomes "erwachsen".
        typ = typ.ToLower();
        if (typ.Contains("kind") || typ.Contains("kids")) return "kind";
        if (typ.Contains("teen")) return "teen";
        return "erwachsen";
    }

    private static DateTime NaechsterWochentag(string tagName)
    {
        // German weekday names, matched ignoring case.
        var tage = new Dictionary<string, DayOfWeek>(StringComparer.OrdinalIgnoreCase)
        {
            ["Montag"]=DayOfWeek.Monday,   ["Dienstag"]=DayOfWeek.Tuesday,
            ["Mittwoch"]=DayOfWeek.Wednesday, ["Donnerstag"]=DayOfWeek.Thursday,
            ["Freitag"]=DayOfWeek.Friday,  ["Samstag"]=DayOfWeek.Saturday,
            ["Sonntag"]=DayOfWeek.Sunday
        };
        if (!tage.TryGetValue(tagName, out var dow))
            return DateTime.Today.AddDays(7);

        int aktuell = (int)DateTime.Today.DayOfWeek;
        int ziel    = (int)dow;
        // Days until the target weekday, wrapped into 0 to 6: today Wednesday (3) and target
        // Saturday (6) gives 3; today Saturday and target Monday gives (1 - 6 + 7) % 7 = 2.
        int diff    = (ziel - aktuell + 7) % 7;
        // The same weekday means next week, not today.
        if (diff == 0) diff = 7;
        return DateTime.Today.AddDays(diff);
    }

    private static void LogSchreiben(string msg)
    {
        try
        {
            // Written under the machine-wide application data folder, which is created if missing.
            var dir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SifuOrga");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "imap.log");
            // Any logging failure is swallowed, so logging never interrupts polling.
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
        }
        catch { }
    }
}
