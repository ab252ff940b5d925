/*
 * Declares four synchronous service contracts for the UI pages: reception sign-in and
 * registration, progress history, exam-day grading and certificates, and the trainer board.
 * Records are linked by integer ids passed between calls, and dates travel as strings.
 */
using System.Collections.Generic;

namespace SifuOrga.BlazorUI
{
    public interface IEmpfangDienst
    {
        /// <summary>
        /// The bool reports success and the token comes back through the out parameter, so callers
        /// should check the result before using the token.
        /// </summary>
        bool Anmelden(string benutzername, string passwort, out string token);
        string AktuelleVersion();
        List<TarifDto> TarifeLaden();
        string OrtFuerPlz(string plz);
        string AgbLaden();
        int MitgliedAnlegen(NeuesMitgliedDto daten, byte[] fotoBytes);
    }

    public interface IFortschrittDienst
    {
        List<FortschrittMitglied> AlleFortschritte();
        List<FortschrittHistorieEintrag> HistorieFuerMitglied(int mitgliedId);
    }

    public interface IPruefungstagDienst
    {
        List<MitgliedInfo> MitgliederLaden();
        List<GraduierungInfo> GraduierungenLaden(int mitgliedId);
        void GraduierungSpeichern(int mitgliedId, string gradTyp, int gradNummer, string datum, string pruefer);
        SchulprofilInfo SchulprofilLaden();
        void MitgliedFotoAktualisieren(int mitgliedId, string fotoBase64);
        /// <summary>
        /// Each tuple names one recipient, but the child flag and examiner apply to the whole
        /// batch, so adult and child groups need separate calls.
        /// </summary>
        string UrkundenHtml(List<(string name, string grad, string datum)> items, bool istKind, string pruefer);
    }

    public interface ITrainerboardDienst
    {
        List<KursInfo> KurseLaden();
        (int kw, List<VorgabeUebung> items) VorgabeLaden(int kursId);
        List<UebungInfo> UebungenLaden();
        int StundeArchivieren(int kursId, string trainerName, string notiz, List<int> uebungIds);
        List<MitgliedKurz> AlleMitgliederLaden();
        List<int> AnwesendeIdsFuerDatum(int kursId, string datum);
        /// <summary>
        /// Attendance is keyed by member, course and date string, the same triple needed to remove
        /// it.
        /// </summary>
        void AnwesenheitEintragen(int mitgliedId, int kursId, string datum);
        void AnwesenheitEntfernen(int mitgliedId, int kursId, string datum);
        string FotoSpeichern(int mitgliedId, byte[] fotoBytes);
        List<int> AnwesendeHeuteFuerKurs(int kursId);

        // Leistungsbeurteilung
        List<BlockKurz> RelevanteBloeckeFuerEinheit(int einheitId);
        void BewertungSpeichern(int einheitId, int mitgliedId, int blockId, int punkte);
        List<BewertungKurz> LeistungsbeurteilungenFuerDatum(int kursId, string datum);
        /// <summary>
        /// Stores three separate integer scores per member, course and date.
        /// </summary>
        void LeistungsbeurteilungSpeichern(int mitgliedId, int kursId, string datum, int form, int techniken, int anwendung);
    }
}
