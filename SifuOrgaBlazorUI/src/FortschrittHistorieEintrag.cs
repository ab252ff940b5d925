/*
 * Holds one assessment history entry as an immutable record of five values. Deconstruct returns
 * them in constructor order.
 */
using System;
namespace SifuOrga.BlazorUI
{
    public record FortschrittHistorieEintrag
    {
        public FortschrittHistorieEintrag
        (
            global::System.String Datum,
            global::System.String Kurs,
            global::System.String Block,
            int Punkte,
            global::System.String Notizen
        )
        {
            this.Datum = Datum;
            this.Kurs = Kurs;
            this.Block = Block;
            this.Punkte = Punkte;
            this.Notizen = Notizen;
        }

        /// <summary>
        /// Datum is text, so ordering entries by this property sorts them alphabetically rather
        /// than by date. With a day-first format, the 10th of one month lands before the 9th of an
        /// earlier month.
        /// </summary>
        public global::System.String Datum { get; init; }
        public global::System.String Kurs { get; init; }
        public global::System.String Block { get; init; }
        /// <summary>
        /// Punkte accepts any int, including negative values; nothing here bounds it.
        /// </summary>
        public int Punkte { get; init; }
        public global::System.String Notizen { get; init; }

        public void Deconstruct
        (
            out global::System.String Datum,
            out global::System.String Kurs,
            out global::System.String Block,
            out int Punkte,
            out global::System.String Notizen
        )
        {
            Datum = this.Datum;
            Kurs = this.Kurs;
            Block = this.Block;
            Punkte = this.Punkte;
            Notizen = this.Notizen;
        }
    }
}
