/*
 * Sends mail through SmtpService, GeburtstagService and ProbetrainingErinnerungService to the
 * in-process SmtpTestServer, then reads back what arrived there. Each test first calls
 * Konfiguration, which prepares the database, writes the test server into the stored SMTP settings
 * and loads them again. The server keeps every message for the whole run and is shared by all
 * tests. For that reason, assertions look messages up by a recipient address that only one test
 * uses. Where a test expects nothing, An is called with 0 so it does not wait.
 */
using System.Net.Mail;
using Xunit;

namespace SifuOrga.Tests;

public class MailTests
{
    /// <summary>
    /// The order is needed: the database must exist before Eintragen writes the SMTP columns, and
    /// KonfigurationLaden must run after it so it reads the test server's host and port.
    /// </summary>
    private static SmtpKonfiguration Konfiguration()
    {
        Datenbank.Bereit();
        SmtpTestServer.Instanz.Eintragen();
        return SmtpService.KonfigurationLaden();
    }

    [Fact]
    public void SmtpService_stellt_Empfaenger_Betreff_Html_und_Platzhalter_zu()
    {
        var cfg = Konfiguration();
        var server = SmtpTestServer.Instanz;

        SmtpService.MailSenden(cfg, "einzel@test.example", "Einzel", "<p>Hallo</p>");
        var einzel = Assert.Single(server.An("einzel@test.example"));
        Assert.Equal("Einzel", einzel.Subject);
        Assert.Equal("<p>Hallo</p>", einzel.HtmlBody.Trim());
        // The sender address is the SmtpAbsenderEmail value that Eintragen stored, not the SMTP
        // user name.
        Assert.Equal("info@test.example", einzel.From.Mailboxes.Single().Address);

        var fortschritt = new List<string>();
        SmtpService.MailSendenMehrere(cfg, new() { ("anna@test.example", "Anna Alt"), ("ben@test.example", "Ben Bau") },
            "Rundbrief", "<p>Hallo {{Vorname}} ({{Name}})</p>", true, (n, ges, info) => fortschritt.Add($"{n}/{ges} {info}"));
        Assert.Equal("<p>Hallo Anna (Anna Alt)</p>", Assert.Single(server.An("anna@test.example")).HtmlBody.Trim());
        Assert.Equal("<p>Hallo Ben (Ben Bau)</p>", Assert.Single(server.An("ben@test.example")).HtmlBody.Trim());
        Assert.Equal(new[] { "1/2 anna@test.example", "2/2 ben@test.example" }, fortschritt);

        // TestMailSenden takes server, port, recipient and password as separate values instead of
        // a configuration, and it sets its own subject.
        SmtpService.TestMailSenden(cfg.Server, cfg.Port, "pruef@test.example", cfg.Pass, "", "");
        Assert.Equal("Sifu-Orga Test-Mail", Assert.Single(server.An("pruef@test.example")).Subject);
    }

    [Fact]
    public void SmtpService_meldet_Fehler_wenn_der_Server_ablehnt()
    {
        var cfg = Konfiguration();
        var server = SmtpTestServer.Instanz;
        // This is reset in finally because the same server instance serves every test; a left-over
        // refusal would make later sends fail.
        server.Ablehnen = true;
        var meldungen = new List<(int, string)>();
        try
        {
            Assert.Throws<SmtpException>(() => SmtpService.MailSenden(cfg, "abgelehnt@test.example", "B", "x"));
            Assert.Throws<SmtpException>(() => SmtpService.TestMailSenden(cfg.Server, cfg.Port, "abgelehnt@test.example", cfg.Pass, "", ""));
            // Unlike the two single sends above, MailSendenMehrere does not throw. It reports the
            // refused mail through the callback with a count of 0 and an info text beginning with
            // "FEHLER" and the address.
            SmtpService.MailSendenMehrere(cfg, new() { ("abgelehnt@test.example", "A B") }, "B", "x", true,
                (n, _, info) => meldungen.Add((n, info)));
        }
        finally { server.Ablehnen = false; }

        var (anzahl, info) = Assert.Single(meldungen);
        Assert.Equal(0, anzahl);
        Assert.StartsWith("FEHLER abgelehnt@test.example", info);
        Assert.Empty(server.An("abgelehnt@test.example", 0));
    }

    [Fact]
    public void Geburtstagsgruss_einmal_am_Tag_an_aktive_Mitglieder_mit_Adresse_und_nur_wenn_eingeschaltet()
    {
        Konfiguration();
        var server = SmtpTestServer.Instanz;
        // A birth date exactly 30 years before today makes the greeting due on the day the test
        // runs.
        string geburt = DateTime.Today.AddYears(-30).ToString("yyyy-MM-dd");
        int aktiv = DatenbankService.MitgliedSpeichern(new Mitglied { Vorname = "Gabi", Nachname = "Gruss", Email = "gabi@test.example", Status = "aktiv", Geburt = geburt, Barcode = "gruss-gabi" });
        int ehemalig = DatenbankService.MitgliedSpeichern(new Mitglied { Vorname = "Emil", Nachname = "Gruss", Email = "emil@test.example", Status = "gekündigt", Geburt = geburt, Barcode = "gruss-emil" });
        try
        {
            // With the automatic greeting switched off, nothing is sent even though a birthday is
            // due.
            DatenbankService.GeburtstagAutoGrussSpeichern(false);
            GeburtstagService.PrüfenUndSenden();
            Assert.Empty(server.An("gabi@test.example", 0));

            DatenbankService.GeburtstagAutoGrussSpeichern(true);
            GeburtstagService.PrüfenUndSenden();
            // The second call on the same day must not send again. GeburtstagGrussVerschickt
            // records the sending per member and date, as checked below.
            GeburtstagService.PrüfenUndSenden();

            var gruss = Assert.Single(server.An("gabi@test.example"));
            Assert.Contains("Gabi", gruss.HtmlBody);
            Assert.Contains("<br/><br/>", gruss.HtmlBody); // the templates' "\n\n" paragraphs
            Assert.True(DatenbankService.GeburtstagGrussVerschickt(aktiv, DateTime.Today.ToString("yyyy-MM-dd")));
            // The member with status "gekündigt" has the same birthday and an address, yet gets no
            // greeting.
            Assert.Empty(server.An("emil@test.example", 0));
        }
        finally
        {
            // The setting is switched off again and both members are deleted, so later checks in
            // other tests find no due greeting.
            DatenbankService.GeburtstagAutoGrussSpeichern(false);
            DatenbankService.MitgliedLoeschen(aktiv);
            DatenbankService.MitgliedLoeschen(ehemalig);
        }
    }

    [Fact]
    public async Task Probetraining_Erinnerung_am_Vortag_einmal()
    {
        Konfiguration();
        int id = DatenbankService.InteressentSpeichern(new Interessent { Vorname = "Paula", Nachname = "Probe", Email = "paula@test.example" });
        // One trial is booked for tomorrow (Kurs1) and one for the day after (Kurs2).
        foreach (var tage in new[] { 1, 2 })
            DatenbankService.ProbetrainingSpeichern(new InteressentProbetraining
            { InteressentId = id, Datum = DateTime.Today.AddDays(tage).ToString("yyyy-MM-dd"), Zeit = "18:00", KursName = $"Kurs{tage}" });

        await ProbetrainingErinnerungService.PruefenUndSendenAsync();
        // Two runs still give a single mail that names Kurs1: only the trial on the next day is
        // reminded, and only once.
        await ProbetrainingErinnerungService.PruefenUndSendenAsync();

        var erinnerung = Assert.Single(SmtpTestServer.Instanz.An("paula@test.example"));
        Assert.Contains("Paula", erinnerung.TextBody);
        Assert.Contains("Kurs1", erinnerung.TextBody);
    }
}
