/*
 * Training: check-in with ratings, the default rating of old check-ins, passed grades and trainer
 * assignments (member trainers stored as -Id, external trainers as their Trainer Id).
 */
using Xunit;

namespace SifuOrga.Tests;

/// <summary>
/// Each test uses its own course id, 990001 to 990003, so its attendance and trainer rows do not
/// mix with those of other tests.
/// </summary>
public class TrainingTests
{
    // Former members do not count against the trial's member limit; each brings its own barcode.
    private static int Neu(string nachname, string typ = "erwachsen") => DatenbankService.MitgliedSpeichern(
        new Mitglied { Vorname = "Training", Nachname = nachname, Typ = typ, Status = "ehemalig", Barcode = "T-" + nachname });

    /// <summary>
    /// The three rating parts are joined with slashes, so an unrated check-in gives "//".
    /// </summary>
    private static string Bewertung(int kursId, string datum)
    {
        var a = Assert.Single(DatenbankService.AnwesenheitLaden(kursId, datum));
        return $"{a.bewertungForm}/{a.bewertungTechniken}/{a.bewertungAnwendung}";
    }

    [Fact]
    public void Check_in_bewerten_und_entfernen()
    {
        Datenbank.Bereit();
        int m = Neu("Checkin");
        // Attendance takes the date as dd.MM.yyyy and the time as HH:mm.
        DatenbankService.AnwesenheitEintragen(m, 990001, "03.02.2025", "18:00");
        var a = Assert.Single(DatenbankService.AnwesenheitLaden(990001, "03.02.2025"));
        Assert.Equal((m, "Training Checkin", "18:00"), (a.mitgliedId, a.name, a.uhrzeit));
        Assert.Equal("//", Bewertung(990001, "03.02.2025"));

        // Ratings are saved by the attendance row's id, in the order form, techniques,
        // application.
        DatenbankService.AnwesenheitBewertungSpeichern(a.id, 4, 3, 2);
        Assert.Equal("4/3/2", Bewertung(990001, "03.02.2025"));

        // Removal goes by member, course and date, not by the row id.
        DatenbankService.AnwesenheitEntfernen(m, 990001, "03.02.2025");
        Assert.Empty(DatenbankService.AnwesenheitLaden(990001, "03.02.2025"));
    }

    [Fact]
    public async Task Standardbewertung_nur_fuer_alte_Check_ins()
    {
        Datenbank.Bereit();
        int m = Neu("Standard");
        string gestern = DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy"), heute = DateTime.Now.ToString("dd.MM.yyyy");
        DatenbankService.AnwesenheitEintragen(m, 990002, gestern, "10:00");
        DatenbankService.AnwesenheitEintragen(m, 990002, heute, DateTime.Now.ToString("HH:mm"));

        // Only yesterday's check-in gets the default rating 5/5/5; today's stays unrated.
        await LeistungsbeurteilungService.PruefenUndSetzenAsync();

        Assert.Equal("5/5/5", Bewertung(990002, gestern));
        Assert.Equal("//", Bewertung(990002, heute));
    }

    [Fact]
    public void Bestandener_Grad_naechster_Grad_und_KG_SG_Korrektur()
    {
        Datenbank.Bereit();
        int m = Neu("Graduierung", "kind");
        // With two KG grades saved, Grad shows the later one, "2. KG", and the next grade is
        // computed as 3. KG.
        DatenbankService.GraduierungSpeichern(new Graduierung { MitgliedId = m, GradTyp = "KG", GradNummer = 1, Datum = "2025-01-10" });
        DatenbankService.GraduierungSpeichern(new Graduierung { MitgliedId = m, GradTyp = "KG", GradNummer = 2, Datum = "2025-06-10" });
        Assert.Equal("2. KG", DatenbankService.MitgliederLaden("Graduierung").Single().Grad);
        Assert.Equal(("KG", 3, "3. KG"), DatenbankService.NaechstenGradErmitteln(m));

        // An adult entered with children's grades: KG becomes SG and the member an adult.
        Assert.Equal((2, 0), DatenbankService.GradTypUmwandeln(m, "KG", "SG"));
        var neu = DatenbankService.MitgliederLaden("Graduierung").Single();
        Assert.Equal(("2. SG", "erwachsen"), (neu.Grad, neu.Typ));
        Assert.Equal(("SG", 3, "3. SG"), DatenbankService.NaechstenGradErmitteln(m));
    }

    [Fact]
    public void Trainereinsatz_Mitglied_und_externer_Trainer_mit_gleicher_Nummer_getrennt()
    {
        Datenbank.Bereit();
        int m = Neu("Trainer");
        // The same course, date and time are saved once with -m (the member as trainer) and once
        // with m (an external trainer id). The two stay separate rows.
        DatenbankService.TrainerEinsatzSpeichern(990003, "2025-02-03", -m, "Training Trainer", "18:00");
        DatenbankService.TrainerEinsatzSpeichern(990003, "2025-02-03", m, "Extern Trainer", "18:00");

        // The expected list puts the external entry, with the positive id, first.
        Assert.Equal(new[] { (m, "Extern Trainer", "18:00"), (-m, "Training Trainer", "18:00") },
            DatenbankService.TrainerEinsatzFuerKursLaden(990003, "2025-02-03"));
    }
}
