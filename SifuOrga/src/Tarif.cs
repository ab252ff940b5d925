/*
 * Describes one fee plan: label, member type, monthly or one-time price, term, due day and active
 * flag. Its Typ, Zahlungsweise and Faelligkeitstag mirror the same-named member fields.
 */
namespace SifuOrga
{
    public class Tarif
    {
        public int Id { get; set; }
        public string Bezeichnung { get; set; } = "";   // z.B. "Einzel erwachsen", "Familie", "Schüler-Kind"
        public string Typ { get; set; } = "erwachsen";    // "kind" oder "erwachsen"
        /// <summary>
        /// Has no initializer, so it is 0 until set.
        /// </summary>
        public double Preis { get; set; }                // Beitrag in Euro
        public string Laufzeit { get; set; } = "";             // Monate als Zahl, z.B. "12"
        public bool Aktiv { get; set; } = true;
        public string Zahlungsweise { get; set; } = "monatlich";
        /// <summary>
        /// The allowed range 1 to 28 is only noted here and is not checked by the setter.
        /// </summary>
        public int Faelligkeitstag { get; set; } = 5; // 1-28
        public string Reserve1 { get; set; } = "";
        public double ReserveZahl1 { get; set; } = 0;
    }
}
