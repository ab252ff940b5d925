/*
 * Carries one complete new-member registration as eighteen strings, including the fields with the
 * Erz and V prefixes. One constructor call takes them all, and Deconstruct reads them back in the
 * same order. Even the birth value and the price are text: nothing here parses, trims or checks
 * their format, and a null is stored as given. The type has no parameterless constructor, so
 * callers must supply every value positionally. After that, with-expressions can copy a record
 * with single fields changed.
 */
using System;
namespace SifuOrga.BlazorUI
{
    public record NeuesMitgliedDto
    {
        /// <summary>
        /// All parameters share one type, so swapping two of them in a signature change still
        /// compiles while every positional caller silently fills the wrong properties. Keep this
        /// order, the property list and Deconstruct aligned.
        /// </summary>
        public NeuesMitgliedDto
        (
            global::System.String Vorname,
            global::System.String Nachname,
            global::System.String Geburt,
            global::System.String Typ,
            global::System.String Strasse,
            global::System.String Plz,
            global::System.String Ort,
            global::System.String Telefon,
            global::System.String Email,
            global::System.String ErzVorname,
            global::System.String ErzNachname,
            global::System.String ErzTelefon,
            global::System.String ErzEmail,
            global::System.String VBeginn,
            global::System.String VLaufzeit,
            global::System.String VPreis,
            global::System.String Tshirt,
            global::System.String FotoEinwilligung
        )
        {
            this.Vorname = Vorname;
            this.Nachname = Nachname;
            this.Geburt = Geburt;
            this.Typ = Typ;
            this.Strasse = Strasse;
            this.Plz = Plz;
            this.Ort = Ort;
            this.Telefon = Telefon;
            this.Email = Email;
            this.ErzVorname = ErzVorname;
            this.ErzNachname = ErzNachname;
            this.ErzTelefon = ErzTelefon;
            this.ErzEmail = ErzEmail;
            this.VBeginn = VBeginn;
            this.VLaufzeit = VLaufzeit;
            this.VPreis = VPreis;
            this.Tshirt = Tshirt;
            this.FotoEinwilligung = FotoEinwilligung;
        }

        public global::System.String Vorname { get; init; }
        public global::System.String Nachname { get; init; }
        /// <summary>
        /// Geburt has no date meaning here, and equality compares the raw text. Two spellings of
        /// the same day therefore make two unequal records.
        /// </summary>
        public global::System.String Geburt { get; init; }
        public global::System.String Typ { get; init; }
        public global::System.String Strasse { get; init; }
        public global::System.String Plz { get; init; }
        public global::System.String Ort { get; init; }
        public global::System.String Telefon { get; init; }
        public global::System.String Email { get; init; }
        public global::System.String ErzVorname { get; init; }
        public global::System.String ErzNachname { get; init; }
        public global::System.String ErzTelefon { get; init; }
        public global::System.String ErzEmail { get; init; }
        public global::System.String VBeginn { get; init; }
        public global::System.String VLaufzeit { get; init; }
        /// <summary>
        /// VPreis is a string, unlike the double Preis of TarifDto. A value such as "49,90" needs
        /// an explicit, culture-aware conversion before any arithmetic.
        /// </summary>
        public global::System.String VPreis { get; init; }
        public global::System.String Tshirt { get; init; }
        public global::System.String FotoEinwilligung { get; init; }

        /// <summary>
        /// Eighteen out parameters in constructor order let a caller unpack the whole form in one
        /// statement. Discards can stand in for the fields it does not need.
        /// </summary>
        public void Deconstruct
        (
            out global::System.String Vorname,
            out global::System.String Nachname,
            out global::System.String Geburt,
            out global::System.String Typ,
            out global::System.String Strasse,
            out global::System.String Plz,
            out global::System.String Ort,
            out global::System.String Telefon,
            out global::System.String Email,
            out global::System.String ErzVorname,
            out global::System.String ErzNachname,
            out global::System.String ErzTelefon,
            out global::System.String ErzEmail,
            out global::System.String VBeginn,
            out global::System.String VLaufzeit,
            out global::System.String VPreis,
            out global::System.String Tshirt,
            out global::System.String FotoEinwilligung
        )
        {
            Vorname = this.Vorname;
            Nachname = this.Nachname;
            Geburt = this.Geburt;
            Typ = this.Typ;
            Strasse = this.Strasse;
            Plz = this.Plz;
            Ort = this.Ort;
            Telefon = this.Telefon;
            Email = this.Email;
            ErzVorname = this.ErzVorname;
            ErzNachname = this.ErzNachname;
            ErzTelefon = this.ErzTelefon;
            ErzEmail = this.ErzEmail;
            VBeginn = this.VBeginn;
            VLaufzeit = this.VLaufzeit;
            VPreis = this.VPreis;
            Tshirt = this.Tshirt;
            FotoEinwilligung = this.FotoEinwilligung;
        }
    }
}
