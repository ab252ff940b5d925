/*
 * Tests what SifuOrga reports to the learning platform and the marketing service, with
 * Ersatzdienst answering at the address Basis. The Basis field is static, so the service starts
 * once per run. Each constructor prepares the database and the licence, then points both URLs at
 * Basis; Dispose sets them back from a fresh AppConfig. ZugangUndGradMelden and KonversionMelden
 * return before their request arrives, so those tests poll with SpinWait.
 */
using Lernplattform;
using Xunit;

namespace SifuOrga.Tests;

/// <summary>Each test points the platform setting at the stand-in and back to the default afterwards.</summary>
public class SyncTests : IDisposable
{
    private static readonly string Basis = Ersatzdienst.Start();

    public SyncTests()
    {
        Datenbank.Bereit();
        // The licence is initialised here so that the Schnittstellen module counts as unlocked,
        // which the first test checks.
        LizenzService.Initialisieren();
        AppConfig.Instanz.LernplattformUrl = AppConfig.Instanz.MarketingUrl = Basis;
    }

    public void Dispose()
    {
        var standard = new AppConfig();
        AppConfig.Instanz.LernplattformUrl = standard.LernplattformUrl;
        AppConfig.Instanz.MarketingUrl = standard.MarketingUrl;
    }

    [Fact]
    public void Neues_Mitglied_bekommt_Zugang_und_Willkommensmail_mit_vorlaeufigem_Passwort()
    {
        SmtpTestServer.Instanz.Eintragen();
        Assert.True(LizenzModule.IstFreigeschaltet(LizenzModule.Schnittstellen));
        // Saving an active member with an email address is what creates the platform account and
        // sends the welcome mail; no separate call is made.
        int id = DatenbankService.MitgliedSpeichern(new Mitglied
        { Vorname = "Lena", Nachname = "Lern", Email = "Lena@Test.example", Status = "aktiv", Grad = "3. HG", Barcode = "sync-lena" });
        try
        {
            var mail = Assert.Single(SmtpTestServer.Instanz.An("Lena@Test.example"));
            // Konten is keyed by the lower-cased address, while the mail goes to the address as
            // typed.
            var konto = Ersatzdienst.Konten["lena@test.example"];
            Assert.Contains("Vorläufiges Passwort: " + (string)konto["temp_passwort"]!, mail.TextBody);
            // Grad "3. HG" is sent to the platform as grade_id 15.
            Assert.Equal(15, (int?)konto["grade_id"]);
            Assert.True((bool?)konto["aktiv"]);
        }
        finally { DatenbankService.MitgliedLoeschen(id); }
    }

    [Fact]
    public async Task AppStatus_liefert_die_gemeldeten_Mitglieder()
    {
        LernplattformSyncService.ZugangUndGradMelden(new Mitglied { Id = 900001, Vorname = "Arne", Nachname = "App", Email = "arne@test.example" });
        // This waits up to 10 seconds for the account, because the report is sent in the
        // background.
        Assert.True(SpinWait.SpinUntil(() => Ersatzdienst.Konten.ContainsKey("arne@test.example"), 10000));

        var arne = Assert.Single(await LernplattformSyncService.AppStatusAbrufenAsync(), a => a.SifuorgaId == 900001);
        // A member who never logged in comes back with LetzterLogin null.
        Assert.Equal(("arne@test.example", "Arne", "App", null), (arne.Email, arne.Vorname, arne.Nachname, arne.LetzterLogin));
    }

    [Fact]
    public async Task Trainingsabsagen_des_Tages_und_leere_Liste_bei_Fehler()
    {
        var datum = new DateTime(2031, 5, 6, 17, 0, 0);
        Ersatzdienst.Absagen["2031-05-06"] = new() { new("Kim", "Krank", "Fieber", "2031-05-06 16:45:00") };

        // Absagen is keyed by the date. The name joins first and last name, and the time
        // "16:45:00" in the timestamp is shown as "16:45".
        var absage = Assert.Single(await LernplattformSyncService.TrainingsabsagenFuerDatumAbrufenAsync(datum));
        Assert.Equal(("Kim Krank", "Fieber", "16:45"), (absage.Name, absage.Notiz, absage.ZeitAnzeige));

        // An address that answers with an error must give an empty list, not an exception. Dispose
        // restores the URL afterwards.
        AppConfig.Instanz.LernplattformUrl = Basis + "/gibtsnicht";
        Assert.Empty(await LernplattformSyncService.TrainingsabsagenFuerDatumAbrufenAsync(datum));
    }

    [Fact]
    public void Konversion_eines_Interessenten_wird_gemeldet()
    {
        MarketingSyncService.KonversionMelden(new Interessent
        { Vorname = "Iris", Nachname = "Ins", Email = "iris@test.example", UtmQuelle = "google", UtmKampagne = "fruehjahr" }, 4711);

        // 4711 is the member id passed to KonversionMelden. The UTM fields arrive as utm_source
        // and utm_campaign.
        Assert.True(SpinWait.SpinUntil(() => Ersatzdienst.Konversionen.Any(k => (int?)k["mitglied_id"] == 4711), 10000));
        var konversion = Ersatzdienst.Konversionen.Single(k => (int?)k["mitglied_id"] == 4711);
        Assert.Equal(("iris@test.example", "google", "fruehjahr"),
            ((string?)konversion["email"], (string?)konversion["utm_source"], (string?)konversion["utm_campaign"]));
    }
}
