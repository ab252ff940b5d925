/*
 * Holds a prospect in the sales pipeline with contact data, marketing source and UTM values,
 * preferred course and follow-up date, plus a list of trial lessons. Each trial lesson stores the
 * date, the course, attendance and the trainer's 1 to 5 ratings. It also copies the prospect's
 * name, type and email so that it can be shown on its own. The display getters map status and type
 * codes to labels and dates to dd.MM.yyyy, and they fall back to the raw text for unknown codes or
 * unparsable dates.
 */
using System;
using System.Collections.Generic;
namespace SifuOrga
{
    public class Interessent
    {
        public int Id { get; set; }
        public string Vorname { get; set; } = "";
        public string Nachname { get; set; } = "";
        public string Email { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Geburt { get; set; } = "";          // yyyy-MM-dd
        public string Typ { get; set; } = "erwachsen";    // "kind", "teen", "erwachsen"
        public string Herkunft { get; set; } = "";        // z.B. "Google", "Freund/Bekannte:r", "UTM-Link"
        public string HerkunftDetail { get; set; } = "";  // Freitext (z.B. Name des Bekannten)
        public string UtmQuelle { get; set; } = "";
        public string UtmMedium { get; set; } = "";
        public string UtmKampagne { get; set; } = "";
        public int WunschKursId { get; set; }
        public string WunschKursName { get; set; } = "";
        public string Status { get; set; } = "neu";       // "neu", "probetraining", "nachfassen", "mitglied", "kein_interesse"
        public string Notizen { get; set; } = "";
        public string NachfassenAm { get; set; } = "";     // Datum für Nachfass-Erinnerung (yyyy-MM-dd)
        public string ErstelltAm { get; set; } = "";       // Automatisch gesetzt
        public int MitgliedId { get; set; }                // Nach Umwandlung: 0 = noch kein Mitglied
        /// <summary>
        /// Starts empty. The list and each entry's InteressentId are not kept in step by this
        /// class.
        /// </summary>
        public List<InteressentProbetraining> Probetrainings { get; set; } = new();

        // Anzeige-Hilfswerte für CRM-Liste
        public string ErstelltAnzeige =>
            DateTime.TryParse(ErstelltAm, out var d) ? d.ToString("dd.MM.yyyy") : ErstelltAm;
        /// <summary>
        /// Puts the surname first with a comma. With both names empty, it still yields ", ".
        /// </summary>
        public string VollerName => $"{Nachname}, {Vorname}";
        /// <summary>
        /// An unlisted status is shown as its raw code.
        /// </summary>
        public string StatusAnzeige => Status switch
        {
            "neu"            => "🆕 Neu",
            "probetraining"  => "🥋 Probetraining",
            "nachfassen"     => "📞 Nachfassen",
            "mitglied"       => "✅ Mitglied",
            "kein_interesse" => "❌ Kein Interesse",
            _                => Status
        };
        /// <summary>
        /// Anything other than "kind" or "teen", including an empty value, shows as adult.
        /// </summary>
        public string TypAnzeige => Typ switch
        {
            "kind" => "Kind",
            "teen" => "Teen",
            _      => "Erwachsen"
        };
    }

    /// <summary>
    /// A trial lesson is matched to its prospect only through InteressentId.
    /// </summary>
    public class InteressentProbetraining
    {
        public int Id { get; set; }
        public int InteressentId { get; set; }
        /// <summary>
        /// Starts at 1. Counting further invitations is left to the caller.
        /// </summary>
        public int Nummer { get; set; } = 1;               // 1., 2., 3., ... Einladung
        public string Datum { get; set; } = "";             // yyyy-MM-dd
        public string Zeit { get; set; } = "";              // HH:mm
        public int KursId { get; set; }
        public string KursName { get; set; } = "";
        /// <summary>
        /// Status and Anwesend are separate fields. Setting one does not change the other.
        /// </summary>
        public string Status { get; set; } = "geplant";    // "geplant", "bestaetigt", "erschienen", "abgesagt"
        public string Notiz { get; set; } = "";
        public bool? Anwesend { get; set; }                 // null=unbekannt, true=erschienen, false=nicht erschienen
        // Trainer-Bewertung (1-5, 0 = nicht bewertet)
        public int BewTeilnahme { get; set; }               // Teilnahme & Fleiß
        public int BewAufgeschlossenheit { get; set; }      // Aufgeschlossenheit & Motivation
        // Zusätzliche Felder zum Parsen
        public string InteressentVorname { get; set; } = "";
        public string InteressentNachname { get; set; } = "";
        public string InteressentTyp { get; set; } = "";    // kind, teen, erwachsen
        public string InteressentEmail { get; set; } = "";
        public int BewFitness { get; set; }                 // Fitness (früher Kondition)
        public int BewTechnik { get; set; }                 // Technik

        /// <summary>
        /// Free text with the two values noted. It is not checked against the prospect's type.
        /// </summary>
        public string Tendenz { get; set; } = "";           // "Positiv" oder "Negativ" (für Teen/Erwachsene)
        public string NaechsterTerminGeplant { get; set; } = ""; // z.B. "Ja - am 25.05. um 10:00"
        public string TrainerNotiz { get; set; } = "";      // Freitext des Trainers
        public string BewertetAm { get; set; } = "";        // Datum der Trainer-Ausfüllung (leer = noch nicht bewertet)
        /// <summary>
        /// Only BewertetAm decides this. Lessons with all ratings still 0 count as rated once a
        /// date is set, and ratings without a date count as unrated.
        /// </summary>
        public bool IstBewertet => !string.IsNullOrEmpty(BewertetAm);

        // Anzeige-Hilfswerte
        public string DatumAnzeige =>
            string.IsNullOrEmpty(Datum)
                ? ""
                : DateTime.TryParse(Datum, out var d)
                    ? d.ToString("dd.MM.yyyy")
                    : Datum;
        /// <summary>
        /// Unknown codes are shown as they are, matching the prospect's status label.
        /// </summary>
        public string StatusAnzeige => Status switch
        {
            "geplant"     => "📅 Geplant",
            "bestaetigt"  => "📩 Bestätigt",
            "erschienen"  => "✅ Erschienen",
            "abgesagt"    => "❌ Abgesagt",
            _             => Status
        };
        /// <summary>
        /// Built from the copied name fields, so it is ", " when they were never filled.
        /// </summary>
        public string VollerName => $"{InteressentNachname}, {InteressentVorname}";
        /// <summary>
        /// Nummer 2, for example, gives "2. Probetraining".
        /// </summary>
        public string NummernAnzeige => $"{Nummer}. Probetraining";
    }
}
