/*
 * Holds one tariff as an immutable record. The constructor sets all six values, and init-only
 * properties keep them fixed afterwards. Deconstruct hands them back in the same order, so record
 * equality and with-expressions work on exactly these fields.
 */
using System;
namespace SifuOrga.BlazorUI
{
    public record TarifDto
    {
        public TarifDto
        (
            int Id,
            global::System.String Bezeichnung,
            global::System.String Typ,
            global::System.String Laufzeit,
            double Preis,
            bool Aktiv
        )
        {
            this.Id = Id;
            this.Bezeichnung = Bezeichnung;
            this.Typ = Typ;
            this.Laufzeit = Laufzeit;
            this.Preis = Preis;
            this.Aktiv = Aktiv;
        }

        public int Id { get; init; }
        public global::System.String Bezeichnung { get; init; }
        public global::System.String Typ { get; init; }
        public global::System.String Laufzeit { get; init; }
        public double Preis { get; init; }
        public bool Aktiv { get; init; }

        /// <summary>
        /// The out parameters follow the constructor's order, so `var (id, bez, typ, laufzeit,
        /// preis, aktiv) = t;` lines up. Preis comes back as the stored double, with no rounding.
        /// </summary>
        public void Deconstruct
        (
            out int Id,
            out global::System.String Bezeichnung,
            out global::System.String Typ,
            out global::System.String Laufzeit,
            out double Preis,
            out bool Aktiv
        )
        {
            Id = this.Id;
            Bezeichnung = this.Bezeichnung;
            Typ = this.Typ;
            Laufzeit = this.Laufzeit;
            Preis = this.Preis;
            Aktiv = this.Aktiv;
        }
    }
}
