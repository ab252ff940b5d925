/*
 * Tests: members (save, filter, delete), the addressee of letters and a prospect's trial token.
 */
using Xunit;

namespace SifuOrga.Tests;

/// <summary>
/// Each test deletes the members, prospects and trials it creates in finally, so its search names
/// stay unique in the shared database.
/// </summary>
public class MitgliederTests
{
    [Fact]
    public void Mitglied_speichern_filtern_loeschen()
    {
        Datenbank.Bereit();
        int id = DatenbankService.MitgliedSpeichern(new Mitglied { Vorname = "Filter", Nachname = "Kindmitglied", Typ = "kind", Status = "pausiert" });
        try
        {
            // MitgliederLaden filters by search text, status and type, where "Alle" matches every
            // value.
            var m = Assert.Single(DatenbankService.MitgliederLaden("Kindmitglied", "pausiert", "kind"));
            // A member saved without a barcode gets its own Id as barcode.
            Assert.Equal(id.ToString(), m.Barcode);
            Assert.Empty(DatenbankService.MitgliederLaden("Kindmitglied", "aktiv", "kind"));
            Assert.Empty(DatenbankService.MitgliederLaden("Kindmitglied", "Alle", "erwachsen"));

            m.Status = "gekündigt";
            // Saving the loaded member, whose Id is set, updates the row and returns the same Id
            // instead of inserting a new one.
            Assert.Equal(id, DatenbankService.MitgliedSpeichern(m));
            Assert.Single(DatenbankService.MitgliederLaden("Kindmitglied", "gekündigt", "Alle"));
        }
        finally { DatenbankService.MitgliedLoeschen(id); }
        Assert.Empty(DatenbankService.MitgliederLaden("Kindmitglied"));
    }

    [Fact]
    public void Adressat_ist_bei_Kindern_der_Erziehungsberechtigte()
    {
        var kind = new Mitglied
        {
            Vorname = "Max", Nachname = "Kind", Typ = "kind", Strasse = "Kindweg 2", Plz = "22222", Ort = "X",
            ErzVorname = "Eva", ErzNachname = "Eltern", ErzAdresse = "Weg 1, 11111 Ober Dorf", ErzEmail = "eva@example.org"
        };
        // For Typ "kind", the addressee is the guardian. "Weg 1, 11111 Ober Dorf" is split at the
        // comma into street and the rest, and the rest is split at its first space into PLZ and
        // place, so "Ober Dorf" stays whole.
        var a = AdressatHelper.ErmittleAdressat(kind);
        Assert.Equal("Eva Eltern", a.VollerName);
        Assert.Equal(("Weg 1", "11111", "Ober Dorf", "eva@example.org"), (a.Strasse, a.Plz, a.Ort, a.Email));

        // As an adult, the member's own name and address are used.
        kind.Typ = "erwachsen";
        a = AdressatHelper.ErmittleAdressat(kind);
        Assert.Equal(("Max Kind", "Kindweg 2"), (a.VollerName, a.Strasse));
    }

    [Fact]
    public void Probetraining_Token_bestaetigt_einmal()
    {
        Datenbank.Bereit();
        int iid = DatenbankService.InteressentSpeichern(new Interessent { Vorname = "Token", Nachname = "Interessent" });
        try
        {
            DatenbankService.ProbetrainingSpeichern(new InteressentProbetraining { InteressentId = iid, Datum = "2030-01-05" });
            var p = Assert.Single(DatenbankService.ProbetrainingLaden(iid));
            string token = DatenbankService.ProbetrainingTokenErstellen(iid, p.Id);

            // An unknown token confirms nothing and returns false.
            Assert.False(DatenbankService.ProbetrainingTokenBestaetigen("unbekannt"));
            // A valid token sets the prospect's status to "probetraining". It works only once: the
            // second attempt returns false.
            Assert.True(DatenbankService.ProbetrainingTokenBestaetigen(token));
            Assert.Equal("probetraining", DatenbankService.InteressentLaden(iid)!.Status);
            Assert.False(DatenbankService.ProbetrainingTokenBestaetigen(token));
        }
        finally
        {
            // The trials are deleted before the prospect they belong to.
            DatenbankService.ProbetrainingLaden(iid).ForEach(p => DatenbankService.ProbetrainingLoeschen(p.Id));
            DatenbankService.InteressentLoeschen(iid);
        }
    }
}
