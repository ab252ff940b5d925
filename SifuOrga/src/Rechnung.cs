/*
 * Models invoice-type documents with their line items, plus a flattened list row used for display.
 * Each line item works out its own net, tax and gross amounts from quantity, unit price and rate.
 * The document-level totals are stored values and are not summed from the items here. The list row
 * turns the stored payment status into a label and a colour code.
 */
using System;
using System.Collections.Generic;
namespace SifuOrga
{
    public class Rechnung
    {
        public int Id { get; set; }
        public string RechnungsNr { get; set; } = "";
        public string Typ { get; set; } = "Rechnung";      // Rechnung, Angebot, Auftragsbestätigung, Mahnung
        public string EmpfaengerName { get; set; } = "";   // Name Empfänger (für Privatkunden)
        public string EmpfaengerAdresse { get; set; } = ""; // Adresse (für Privatkunden)
        public string EmpfaengerEmail { get; set; } = "";   // E-Mail (für Privatkunden)
        /// <summary>
        /// Null means the document has no member behind it, and the recipient fields then carry the
        /// address.
        /// </summary>
        public int? MitgliedId { get; set; }               // Optional: verknüpft mit Mitglied (nullable)
        public string MitgliedName { get; set; } = "";
        public string Datum { get; set; } = "";             // yyyy-MM-dd
        public string FaelligAm { get; set; } = "";         // yyyy-MM-dd
        /// <summary>
        /// These three totals are plain setters and are not computed from Positionen, so whoever
        /// edits the items must also update them.
        /// </summary>
        public double Netto { get; set; }                  // Summe netto
        public double MwstBetrag { get; set; }             // Summe MwSt
        public double Brutto { get; set; }                 // Gesamtbetrag brutto
        public string Zahlungsstatus { get; set; } = "Entwurf"; // Entwurf, Erwartet, Bezahlt, Ueberfaellig, MahnungFaellig, Uneinbringlich
        public string Anmerkungen { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so callers can add items without a null check.
        /// </summary>
        public List<RechnungsPosition> Positionen { get; set; } = new();
    }

    public class RechnungsPosition
    {
        public int Id { get; set; }
        public int RechnungId { get; set; }
        /// <summary>
        /// The number is set by the caller. Nothing here keeps it unique or in sequence.
        /// </summary>
        public int Pos { get; set; }                       // Positionsnummer (1, 2, 3, ...)
        public string Bezeichnung { get; set; } = "";      // Bezeichnung der Leistung
        public double Menge { get; set; } = 1;             // Anzahl / Menge
        public double Einzelpreis { get; set; }            // Preis pro Einheit
        /// <summary>
        /// Each amount is rounded to cents from the already rounded amount before it. For example,
        /// 3 × 9.99 = 29.97 net, then 29.97 × 19 / 100 = 5.6943, which rounds to 5.69 tax, giving
        /// 35.66 gross. Math.Round rounds an exact half to the nearest even cent by default.
        /// </summary>
        public double Gesamtpreis => Math.Round(Menge * Einzelpreis, 2);
        public double MwstProzent { get; set; } = 19;      // MwSt in Prozent (z.B. 19)
        public double MwstBetrag => Math.Round(Gesamtpreis * MwstProzent / 100, 2);
        public double BruttoGesamt => Math.Round(Gesamtpreis + MwstBetrag, 2);
    }

    /// <summary>
    /// Wird für die Datenbank-Anzeige im RechnungsView verwendet.
    /// Enthält alle vom RechnungsView benötigten Properties.
    /// </summary>
    public class RechnungListItem
    {
        public int Id { get; set; }
        public string RechnungsNr { get; set; } = "";
        public string Typ { get; set; } = "Rechnung";
        public string Datum { get; set; } = "";             // yyyy-MM-dd
        public string FaelligAm { get; set; } = "";         // yyyy-MM-dd
        public string EmpfaengerName { get; set; } = "";
        public string MitgliedName { get; set; } = "";
        public double Brutto { get; set; }
        public string Anmerkungen { get; set; } = "";
        public string Zahlungsstatus { get; set; } = "Entwurf";  // normalisiert (z.B. "Offen"→"Erwartet", "Aktiv"→"Bezahlt")

        // Anzeige-Label für den Zahlungsstatus
        public string StatusAnzeige
        {
            get
            {
                // Four internal codes get reworded labels. The other listed codes show as they
                // are, and any unlisted status passes through unchanged instead of failing.
                switch (Zahlungsstatus)
                {
                    case "Entwurf":       return "Entwurf";
                    case "MahnungFaellig": return "Mahnung fällig";
                    case "Ueberfaellig":  return "Zahlung überfällig";
                    case "Erwartet":     return "Zahlung erwartet";
                    case "Bezahlt":      return "Zahlung erfolgt";
                    case "Uneinbringlich": return "Uneinbringlich";
                    case "Offen":        return "Offen";
                    case "Angenommen":   return "Angenommen";
                    case "Abgelehnt":    return "Abgelehnt";
                    default:             return Zahlungsstatus;
                }
            }
        }

        /// <summary>
        /// Statuses with the same meaning share a code: Bezahlt with Angenommen, Ueberfaellig with
        /// Abgelehnt, and Erwartet with Offen. Entwurf and any unknown status fall to the default.
        /// </summary>
        public string StatusFarbe => Zahlungsstatus switch
        {
            "Bezahlt" => "#2E7D32",
            "Erwartet" => "#F9A825",
            "Ueberfaellig" => "#C62828",
            "MahnungFaellig" => "#EF6C00",
            "Uneinbringlich" => "#212121",
            "Angenommen" => "#2E7D32",
            "Abgelehnt" => "#C62828",
            "Offen" => "#F9A825",
            _ => "#9E9E9E"
        };

        /// <summary>
        /// Uses the same two-decimal, comma, euro formatting as the item price label.
        /// </summary>
        public string BruttoAnzeige => Brutto.ToString("F2").Replace(".", ",") + " €";
    }
}
