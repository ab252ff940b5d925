/*
 * Builds the postal recipient for letters from a member record. ErmittleAdressat decides who is
 * addressed: a member whose Typ is "kind" and who has a guardian surname gets the guardian's name,
 * mail and phone, while every other member is addressed directly. The guardian's address is split
 * out of one combined text field. Adressat then composes the name and address lines from the
 * chosen values.
 */
using System;
using System.Linq;

namespace SifuOrga;

    /// <summary>
    /// Adressat für Briefe, Rechnungen, Schreiben.
    /// Bei Kindern (Typ = "kind" + Erz-Daten vorhanden) wird der Erziehungsberechtigte
    /// als Empfänger adressiert, das Kind nur als Inhalt.
    /// </summary>
    public class Adressat
    {
        /// <summary>
        /// Adresszeile1 puts this salutation in front of the full name.
        /// </summary>
        public string Anrede { get; set; } = "";
        public string Vorname { get; set; } = "";
        public string Nachname { get; set; } = "";
        public string Strasse { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Email { get; set; } = "";
        public string Telefon { get; set; } = "";

        /// <summary>Vorname und Nachname</summary>
        public string VollerName => (Vorname + " " + Nachname).Trim();

        /// <summary>Anrede und Name — für Anschriftblock unter Kopfzeile</summary>
        public string Adresszeile1 => (Anrede + " " + VollerName).Trim();

        /// <summary>Straße und Hausnummer</summary>
        public string Adresszeile2 => Strasse;

        /// <summary>PLZ und Ort</summary>
        public string Adresszeile3 => (Plz + " " + Ort).Trim();

        /// <summary>Komplette Briefanschrift als Multi-Line-String (3 Zeilen)</summary>
        public string KomplettAdresse => $"{Adresszeile1}\n{Adresszeile2}\n{Adresszeile3}".Trim();
    }

    /// <summary>
    /// Stateless helper with no database access; it reads only the Mitglied passed in.
    /// </summary>
    public static class AdressatHelper
    {
        /// <summary>
        /// Ermittelt den richtigen Empfänger basierend auf Mitglied.Typ.
        /// Bei Kindern mit erziehungsberechtigtem: Erwachsener. Sonst: Mitglied selbst.
        /// </summary>
        public static Adressat ErmittleAdressat(Mitglied m)
        {
            // The guardian branch depends only on the surname, so a guardian with a first name but
            // no surname is ignored.
            bool hatErz = !string.IsNullOrEmpty(m.ErzNachname);

            // The ?. and ToLower make a null Typ fall through to the member branch and accept
            // "Kind" or "KIND" as well.
            if (m.Typ?.ToLower() == "kind" && hatErz)
            {
                // Parse erz-Adresse aus "Str, PLZ Ort" Format
                string strasse = "", plz = "", ort = "";
                if (!string.IsNullOrEmpty(m.ErzAdresse))
                {
                    // Example: "Weg 1, 11111 Ober Dorf" splits at the comma into "Weg 1" and "
                    // 11111 Ober Dorf"; the second part is then split at spaces into the postcode
                    // "11111" and the town "Ober Dorf". A third comma-separated part is ignored.
                    var teile = m.ErzAdresse.Split(',');
                    if (teile.Length >= 2)
                    {
                        strasse = teile[0].Trim();
                        var plzOrt = teile[1].Trim().Split(' ');
                        // If the part after the comma has no space, for example ", 11111", both
                        // postcode and town stay empty.
                        if (plzOrt.Length >= 2)
                        {
                            plz = plzOrt[0].Trim();
                            // The range plzOrt[1..] joins the rest back together, so town names
                            // with spaces stay whole.
                            ort = string.Join(" ", plzOrt[1..]).Trim();
                        }
                    }
                    else strasse = m.ErzAdresse;  // fallback
                }
                // Fallback: wenn erz-Adresse leer, nimm die vom Kind selbst
                if (string.IsNullOrEmpty(strasse))
                {
                    // The child's own postcode and town are used only when no street was found. A
                    // guardian street without a postcode keeps an empty postcode.
                    strasse = m.Strasse;
                    plz = m.Plz;
                    ort = m.Ort;
                }

                return new Adressat
                {
                    Anrede    = "Sehr geehrte/r",  // Default für Erwachsene ohne Anrede-Feld
                    Vorname   = m.ErzVorname,
                    Nachname  = m.ErzNachname,
                    Strasse   = strasse,
                    Plz       = plz,
                    Ort       = ort,
                    Email     = m.ErzEmail,
                    Telefon   = m.ErzTelefon
                };
            }
            // Kein Kind oder kein Erz: Mitglied selbst (Erwachsener oder Eltern als Hauptmitglied)
            return new Adressat
            {
                Anrede    = "Sehr geehrte/r",
                Vorname   = m.Vorname,
                Nachname  = m.Nachname,
                Strasse   = m.Strasse,
                Plz       = m.Plz,
                Ort       = m.Ort,
                Email     = m.Email,
                Telefon   = m.Telefon
            };
        }
    }
