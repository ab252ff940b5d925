/*
 * Describes one sale item with net price, VAT rate, category and active flag, plus a euro price
 * label for display.
 */
using System;
namespace SifuOrga
{
    public class Artikel
    {
        public int Id { get; set; }
        public string Bezeichnung { get; set; } = "";     // z.B. "Jahres-Beitrag", "Kurs-Gebühr"
        public string Beschreibung { get; set; } = "";    // Optionale Beschreibung
        public double Preis { get; set; }                 // Einzelpreis in Euro
        public double MwstProzent { get; set; } = 19;     // MwSt in Prozent
        public string Kategorie { get; set; } = "";       // z.B. "Mitgliedsbeitrag", "Kurs", "Sonstiges"
        public bool Aktiv { get; set; } = true;

        /// <summary>
        /// Formats the price with two decimals in the current culture, turns a dot into a comma and
        /// appends the euro sign. So 12.5 shows as "12,50 €" whether the culture writes a decimal
        /// dot or a comma.
        /// </summary>
        public string PreisAnzeige => Preis.ToString("F2").Replace(".", ",") + " €";
    }
}
