/*
 * Snapshot of one member's grading state as an immutable record of seven values. The constructor
 * sets them and Deconstruct returns them in the same order.
 */
using System;
namespace SifuOrga.BlazorUI
{
    public record FortschrittMitglied
    {
        public FortschrittMitglied
        (
            int Id,
            global::System.String Name,
            global::System.String FotoDatei,
            global::System.String AktuellerGrad,
            global::System.String ZielGrad,
            int Prozent,
            int AnzahlBewertungen
        )
        {
            this.Id = Id;
            this.Name = Name;
            this.FotoDatei = FotoDatei;
            this.AktuellerGrad = AktuellerGrad;
            this.ZielGrad = ZielGrad;
            this.Prozent = Prozent;
            this.AnzahlBewertungen = AnzahlBewertungen;
        }

        public int Id { get; init; }
        public global::System.String Name { get; init; }
        public global::System.String FotoDatei { get; init; }
        public global::System.String AktuellerGrad { get; init; }
        public global::System.String ZielGrad { get; init; }
        /// <summary>
        /// Prozent is an int with no clamping, so 120 or -5 is stored unchanged. A caller with a
        /// computed share such as 37.5 must round it before constructing the record.
        /// </summary>
        public int Prozent { get; init; }
        /// <summary>
        /// Kept alongside Prozent without any cross-check, so Prozent 80 with AnzahlBewertungen 0
        /// is accepted.
        /// </summary>
        public int AnzahlBewertungen { get; init; }

        public void Deconstruct
        (
            out int Id,
            out global::System.String Name,
            out global::System.String FotoDatei,
            out global::System.String AktuellerGrad,
            out global::System.String ZielGrad,
            out int Prozent,
            out int AnzahlBewertungen
        )
        {
            Id = this.Id;
            Name = this.Name;
            FotoDatei = this.FotoDatei;
            AktuellerGrad = this.AktuellerGrad;
            ZielGrad = this.ZielGrad;
            Prozent = this.Prozent;
            AnzahlBewertungen = this.AnzahlBewertungen;
        }
    }
}
