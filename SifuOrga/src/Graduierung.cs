/*
 * Records one grade level reached by a member as a type code plus a number. It derives a short
 * label, a spelled-out label and a dd.MM.yyyy date for display. The date getter returns an empty
 * string for an empty Datum and returns the raw text when parsing fails.
 */
using System;

namespace SifuOrga
{
    public class Graduierung
    {
        public int Id { get; set; }
        public int MitgliedId { get; set; }
        public string GradTyp { get; set; } = ""; // "KG", "SG", "HG"
        public int GradNummer { get; set; }        // 1, 2, 3, ...
        public string Datum { get; set; } = "";    // yyyy-MM-dd
        public string Pruefer { get; set; } = "";
        public string Notizen { get; set; } = "";

        /// <summary>Kurzform: z.B. "1. KG", "3. SG", "2. HG"</summary>
        public string GradBezeichnung {
            get {
                // Only the three known codes are kept. Any other GradTyp, including an empty one,
                // becomes "Grad", so GradTyp "XY" with GradNummer 2 gives "2. Grad".
                string t = GradTyp switch { "KG" => "KG", "SG" => "SG", "HG" => "HG", _ => "Grad" };
                return $"{GradNummer}. {t}";
            }
        }

        /// <summary>Ausgeschriebene Form: z.B. "1. Kindergrad", "3. Schuelerstufe", "2. Hoehere Stufe"</summary>
        public string GradVoll {
            get {
                // Uses the same fallback as the short label, so an unknown code also gives the
                // "<n>. Grad" form.
                string t = GradTyp switch { "KG" => "Kindergrad", "SG" => "Schuelerstufe", "HG" => "Hoehere Stufe", _ => "Grad" };
                return $"{GradNummer}. {t}";
            }
        }

        /// <summary>Datum für die Anzeige im deutschen Format (dd.MM.yyyy)</summary>
        public string DatumAnzeige =>
            string.IsNullOrEmpty(Datum)
                ? ""
                : DateTime.TryParse(Datum, out var d)
                    ? d.ToString("dd.MM.yyyy")
                    : Datum;
    }
}
