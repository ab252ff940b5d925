/*
 * Tests der Finanzen: Beitragszahlungen mit der 26er-Regel, Rechnungen mit Nummern und Datumsfilter,
 * Artikel und das Gedächtnis der Überweisungs-Aufteilung.
 */
using Xunit;

namespace SifuOrga.Tests;

public class FinanzenTests
{
    [Fact]
    public void Beitrag_ab_dem_26_zaehlt_fuer_den_Folgemonat_und_wird_gespeichert()
    {
        Datenbank.Bereit();
        Assert.Equal("2031-05", DatenbankService.MonatFuerZahlungsdatum("25.05.2031"));
        Assert.Equal("2031-06", DatenbankService.MonatFuerZahlungsdatum("26.05.2031"));
        Assert.Equal("2032-01", DatenbankService.MonatFuerZahlungsdatum("31.12.2031"));
        Assert.Equal("", DatenbankService.MonatFuerZahlungsdatum("5.1.2031"));
        var h = DateTime.Today.Day >= 26 ? DateTime.Today.AddMonths(1) : DateTime.Today;
        Assert.Equal((h.Year, h.Month), DatenbankService.AktuellerBeitragsMonat());

        const int mid = 970001;
        var monat = DatenbankService.MonatFuerZahlungsdatum("27.12.2031");
        Assert.Null(DatenbankService.BeitragszahlungSpeichern(mid, "Test, Finanz", monat, 49.9, false, ""));
        Assert.Null(DatenbankService.BeitragszahlungSpeichern(mid, "Test, Finanz", monat, 49.9, true, "bar"));
        var z = Assert.Single(DatenbankService.BeitragszahlungenFuerMitglied(mid));
        Assert.Equal(("2032-01", true, "49,90", "bar"), (z.Monat, z.Bezahlt, z.BetragText, z.Notiz));
    }

    [Fact]
    public void Rechnung_mit_Positionen_Nummer_und_Datumsfilter()
    {
        Datenbank.Bereit();
        var nr = DatenbankService.NaechsteRechnungsNr();
        var re = new Rechnung { RechnungsNr = nr, EmpfaengerName = "FinanzTest Rechnung", Datum = "2031-03-02", FaelligAm = "2031-03-16",
            Positionen = { new RechnungsPosition { Pos = 1, Bezeichnung = "Kurs", Menge = 2, Einzelpreis = 617.25 } } };
        DatenbankService.RechnungSpeichern(re);
        var spaeter = new Rechnung { RechnungsNr = "FT" + nr, EmpfaengerName = "FinanzTest Rechnung", Datum = "2031-03-30" };
        DatenbankService.RechnungSpeichern(spaeter);

        Assert.Equal(int.Parse(nr[^4..]) + 1, int.Parse(DatenbankService.NaechsteRechnungsNr()[^4..]));
        var geladen = DatenbankService.RechnungLaden(re.Id)!;
        Assert.Equal(("2031-03-02", "2031-03-16"), (geladen.Datum, geladen.FaelligAm));
        Assert.Equal(1234.5, Assert.Single(geladen.Positionen).Gesamtpreis);

        var maerz = DatenbankService.RechnungenLaden("Rechnung", "FinanzTest", "2031-03-01", "2031-03-31");
        Assert.Equal(new[] { spaeter.Id, re.Id }, maerz.Select(r => r.Id));
        Assert.Empty(DatenbankService.RechnungenLaden("Rechnung", "FinanzTest", "2031-04-01", "2031-04-30"));
        Assert.Equal("1234,50 €", new RechnungListItem { Brutto = 1234.5 }.BruttoAnzeige);
    }

    [Fact]
    public void Artikel_speichern_filtern_loeschen()
    {
        Datenbank.Bereit();
        DatenbankService.ArtikelSpeichern(new Artikel { Bezeichnung = "FinanzTest Gürtel", Preis = 1499.9, Kategorie = "FinanzTestKat" });
        DatenbankService.ArtikelSpeichern(new Artikel { Bezeichnung = "FinanzTest Shirt", Kategorie = "Andere" });

        var a = Assert.Single(DatenbankService.ArtikelLaden("FinanzTest", "FinanzTestKat"));
        Assert.Equal(("FinanzTest Gürtel", "1499,90 €", true), (a.Bezeichnung, a.PreisAnzeige, a.Aktiv));
        Assert.Contains("FinanzTestKat", DatenbankService.ArtikelKategorienLaden());

        DatenbankService.ArtikelLoeschen(a.Id);
        Assert.Empty(DatenbankService.ArtikelLaden("FinanzTest", "FinanzTestKat"));
    }

    [Fact]
    public void Aufteilung_einer_Ueberweisung_wird_gemerkt()
    {
        Datenbank.Bereit();
        DatenbankService.ZahlungsTabellenAnlegen();
        Assert.Contains(DatenbankService.ZahlungskategorienLaden(), k => k.Name == "Shirts");

        DatenbankService.SonderzahlungSpeichern(new Sonderzahlung { TransaktionId = 1, Kategorie = "Shirts", Betrag = 1025, Notiz = "FinanzTest", Datum = "14.07.2031" });
        var s = Assert.Single(DatenbankService.SonderzahlungenLaden("07.2031"), x => x.Notiz == "FinanzTest");
        Assert.Equal((null, 1025.0, "1025,00 EUR"), (s.MitgliedId, s.Betrag, s.BetragAnzeige));

        DatenbankService.KombinationSpeichern("  FinanzTest Familie ", new()
        {
            new KombinationsEintrag { MitgliedId = 5, MitgliedName = "Kind A", Betrag = 40 },
            new KombinationsEintrag { Typ = "Kategorie", Kategorie = "Shirts", Betrag = 10 },
        });
        var k = DatenbankService.KombinationLaden("finanztest familie");
        Assert.Equal(new[] { ("Beitrag", (int?)5, 40.0), ("Kategorie", null, 10.0) }, k.Select(e => (e.Typ, e.MitgliedId, e.Betrag)));

        DatenbankService.KombinationSpeichern("FinanzTest Familie", new());
        Assert.Empty(DatenbankService.KombinationLaden("FinanzTest Familie"));
    }
}
