/*
 * Lists active members' birthdays, filterable by month, and manages the automatic birthday e-mail.
 * The view edits the on/off flag and up to six greeting templates, while GeburtstagService sends
 * the mails. Both sides read the same settings and share one send log keyed by member id and
 * today's date as yyyy-MM-dd, so the view's "Gruß heute" column shows what the service has already
 * sent. Laden builds the full list once, and Filtern only filters and reorders that cached list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SifuOrga;

public class GeburtstagEintragNeu
{
    public int    Id           { get; set; }
    public string Vorname      { get; set; } = "";
    public string Nachname     { get; set; } = "";
    public string Email        { get; set; } = "";
    public string Typ          { get; set; } = "";
    public int    Tag          { get; set; }
    public int    Monat        { get; set; }
    public int    Geburtsjahr  { get; set; }
    public string MonatName    => new[]{"","Januar","Februar","März","April","Mai","Juni",
                                         "Juli","August","September","Oktober","November","Dezember"}[Monat];
    /// <summary>
    /// Age is the year difference, minus one while this year's birthday is still ahead. For
    /// example, with Tag 15, Monat 8 and today in month 3, a year difference of 15 gives "14
    /// Jahre".
    /// </summary>
    public string AlterText    { get { int alter = DateTime.Today.Year - Geburtsjahr; if (DateTime.Today.Month < Monat || (DateTime.Today.Month == Monat && DateTime.Today.Day < Tag)) alter--; return $"{alter} Jahre"; } }
    public string GrussHeute   { get; set; } = "";
}

public partial class GeburtstageView : UserControl
{
    /// <summary>
    /// Holds the unfiltered rows from the last Laden; Filtern always works on this list, so
    /// changing the month needs no database access.
    /// </summary>
    private List<GeburtstagEintragNeu> _alle = new();

    public GeburtstageView()
    {
        InitializeComponent();
        Loaded += (_, _) => Initialisieren();
    }

    private void Initialisieren()
    {
        // Setting IsChecked raises Checked or Unchecked, so ChkAutoGruss_Changed writes the
        // just-loaded value straight back.
        bool autoGruss = DatenbankService.GeburtstagAutoGrussLaden();
        ChkAutoGruss.IsChecked = autoGruss;

        var vorlagen = DatenbankService.GeburtstagVorlagenLaden();
        // Only the first six stored templates fit the six boxes, and any missing template leaves
        // its box empty.
        TxtVorlage1.Text = vorlagen.Count > 0 ? vorlagen[0] : "";
        TxtVorlage2.Text = vorlagen.Count > 1 ? vorlagen[1] : "";
        TxtVorlage3.Text = vorlagen.Count > 2 ? vorlagen[2] : "";
        TxtVorlage4.Text = vorlagen.Count > 3 ? vorlagen[3] : "";
        TxtVorlage5.Text = vorlagen.Count > 4 ? vorlagen[4] : "";
        TxtVorlage6.Text = vorlagen.Count > 5 ? vorlagen[5] : "";

        Laden();
    }

    private void Laden()
    {
        _alle = new List<GeburtstagEintragNeu>();
        // Must use the same format as the date GeburtstagService logs with, or sent greetings
        // would never show as sent.
        string heute = DateTime.Today.ToString("yyyy-MM-dd");

        foreach (var m in DatenbankService.MitgliederLaden("", "aktiv", "Alle"))
        {
            // Members without a parseable birth date are left out of the list entirely.
            if (string.IsNullOrEmpty(m.Geburt) || !DateTime.TryParse(m.Geburt, out var geb)) continue;
            // This is queried for every member, although the answer is only shown for today's
            // birthdays.
            bool gruessVerschickt = DatenbankService.GeburtstagGrussVerschickt(m.Id, heute);
            _alle.Add(new GeburtstagEintragNeu
            {
                Id          = m.Id,
                Vorname     = m.Vorname,
                Nachname    = m.Nachname,
                Email       = m.Email,
                Typ         = m.Typ,
                Tag         = geb.Day,
                Monat       = geb.Month,
                Geburtsjahr = geb.Year,
                GrussHeute  = geb.Day == DateTime.Today.Day && geb.Month == DateTime.Today.Month
                              ? (gruessVerschickt ? "✓ gesendet" : "—") : ""
            });
        }
        Filtern();
    }

    private void Filtern()
    {
        // SelectionChanged already fires while InitializeComponent applies SelectedIndex="0",
        // before the DataGrid declared below it exists.
        if (DgGeburtstage == null || CmbMonat == null) return;
        int monatFilter = CmbMonat.SelectedIndex;
        // Index 0 is "Alle" and is sorted by month, then day; indexes 1 to 12 equal month numbers
        // because the items are in calendar order.
        var gefiltert = monatFilter == 0
            ? _alle.OrderBy(g => g.Monat).ThenBy(g => g.Tag).ToList()
            : _alle.Where(g => g.Monat == monatFilter).OrderBy(g => g.Tag).ToList();
        DgGeburtstage.ItemsSource = gefiltert;
        TxtAnzahl.Text = $"{gefiltert.Count} Mitglieder";
    }

    private void CmbMonat_Changed(object sender, SelectionChangedEventArgs e) { if (DgGeburtstage != null) Filtern(); }

    private void ChkAutoGruss_Changed(object sender, RoutedEventArgs e)
    {
        bool aktiv = ChkAutoGruss.IsChecked == true;
        // The flag is saved immediately on every toggle, with no separate save step.
        DatenbankService.GeburtstagAutoGrussSpeichern(aktiv);
    }

    private void BtnVorlagenSpeichern_Click(object sender, RoutedEventArgs e)
    {
        // Empty boxes are dropped, so the remaining templates move up: text only in the third box
        // comes back in the first box on the next load.
        var vorlagen = new List<string>
        {
            TxtVorlage1.Text.Trim(), TxtVorlage2.Text.Trim(), TxtVorlage3.Text.Trim(),
            TxtVorlage4.Text.Trim(), TxtVorlage5.Text.Trim(), TxtVorlage6.Text.Trim()
        }.Where(v => !string.IsNullOrEmpty(v)).ToList();

        if (vorlagen.Count == 0)
        {
            MessageBox.Show("Bitte mindestens eine Vorlage eingeben.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DatenbankService.GeburtstagVorlagenSpeichern(vorlagen);
        TxtSpeicherStatus.Text = "✓ Gespeichert";
        // Clears the status after three seconds; each click starts its own timer.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (s, _) => { TxtSpeicherStatus.Text = ""; timer.Stop(); };
        timer.Start();
    }
}

/// <summary>
/// Can be called repeatedly: the send log gives each member at most one greeting per day, and every
/// exception is swallowed so nothing reaches the caller.
/// </summary>
public static class GeburtstagService
{
    // Sendet Grüße an alle aktiven Mitglieder, die heute Geburtstag haben und noch keinen Gruß erhalten haben
    public static void PrüfenUndSenden()
    {
        try
        {
            // Returns quietly unless auto-greeting is on, SMTP is configured and at least one
            // non-blank template exists.
            if (!DatenbankService.GeburtstagAutoGrussLaden()) return;
            var smtp = SmtpService.KonfigurationLaden();
            if (!smtp.IstKonfiguriert) return;

            var vorlagen = DatenbankService.GeburtstagVorlagenLaden().Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
            if (vorlagen.Count == 0) return;

            var schulname  = DatenbankService.SchulprofilLaden().Schulname;
            string heute   = DateTime.Today.ToString("yyyy-MM-dd");
            int tagHeute   = DateTime.Today.Day;
            int monatHeute = DateTime.Today.Month;

            var geburtstagsKinder = DatenbankService.MitgliederLaden("", "aktiv", "Alle")
                .Where(m => !string.IsNullOrEmpty(m.Geburt) &&
                            DateTime.TryParse(m.Geburt, out var g) &&
                            g.Day == tagHeute && g.Month == monatHeute)
                .ToList();

            if (geburtstagsKinder.Count == 0) return;

            var rnd = new Random();

            foreach (var m in geburtstagsKinder)
            {
                if (DatenbankService.GeburtstagGrussVerschickt(m.Id, heute)) continue;
                // Members without an address are skipped without logging, so they are checked
                // again on every call.
                if (string.IsNullOrWhiteSpace(m.Email)) continue;

                // Each member gets an independently chosen random template.
                string vorlage = vorlagen[rnd.Next(vorlagen.Count)];
                // The placeholders {Name} and {Schulname} become the first name and the school
                // name; all other text stays as written.
                string personalisiert = vorlage
                    .Replace("{Name}",     m.Vorname)
                    .Replace("{Schulname}", schulname);

                string betreff = "🎂 Herzlichen Glückwunsch zum Geburtstag!";
                string html    = $"""
                    <html><body style='font-family:Arial,sans-serif;font-size:14px;'>
                    <p>{personalisiert.Replace("\n", "<br/>")}</p>
                    <br/>
                    <p style='color:#9E9E9E;font-size:12px;'>-- {schulname}</p>
                    </body></html>
                    """;

                try
                {
                    SmtpService.MailSenden(smtp, m.Email, betreff, html, istHtml: true);
                    // The greeting is logged only after a successful send, so a failed mail is
                    // retried on the next call that day. The empty catch lets the remaining
                    // members still be mailed.
                    DatenbankService.GeburtstagGrussLoggen(m.Id, heute);
                }
                catch { }
            }
        }
        catch { }
    }
}
