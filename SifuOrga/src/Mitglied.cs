/*
 * Holds one member's record as plain mutable properties: personal and address data, guardian
 * contact details, contract terms, payment and dunning state, and spare reserve slots. Every
 * string starts as an empty string, and the enumerated ones (Typ, Status, Zahlungsweise) start as
 * a fixed word, so a new object never carries null text. Dates, contract length and price are kept
 * as text, so any comparison or arithmetic on them needs parsing by the caller. The class has no
 * logic of its own.
 */
namespace SifuOrga
{
    public class Mitglied
    {
        /// <summary>
        /// Stays 0 until set, because int properties default to zero.
        /// </summary>
        public int Id { get; set; }
        public string Vorname { get; set; } = "";
        public string Nachname { get; set; } = "";
        /// <summary>
        /// Plain text with no format enforced here, unlike VBeginn, which notes yyyy-MM-dd.
        /// </summary>
        public string Geburt { get; set; } = "";
        public string Typ { get; set; } = "erwachsen"; // "kind" oder "erwachsen"
        public string Strasse { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Email { get; set; } = "";
        public string Status { get; set; } = "aktiv"; // "aktiv" oder "gekuendigt"
        public string Grad { get; set; } = "";        // z.B. "Schwarzgurt 3. Dan"
        public string VBeginn { get; set; } = "";      // Vertragsbeginn (yyyy-MM-dd)
        public string VLaufzeit { get; set; } = "";    // Monate als Zahl, z.B. "12"
        public string VPreis { get; set; } = "";       // Monatsbeitrag, z.B. "49,90"
        public string Tshirt { get; set; } = "";       // Bestelltes T-Shirt (Kaeuflich/Kind/Erwachsen)
        public string ErzVorname { get; set; } = "";   // Erziehungsberechtigter (nur bei Kindern)
        public string ErzNachname { get; set; } = "";
        public string ErzTelefon { get; set; } = "";
        public string ErzEmail { get; set; } = "";
        public string ErzAdresse { get; set; } = "";
        public string Notizen { get; set; } = "";
        /// <summary>
        /// Empty by default. Nothing here ties it to Status, so both must be changed together when
        /// a member leaves.
        /// </summary>
        public string KuendigungsDatum { get; set; } = "";
        public string FotoEinwilligung { get; set; } = ""; // "erteilt" oder "verweigert"
        public string FotoPfad { get; set; } = "";       // Dateiname des Fotos im Foto-Ordner, z.B. "123_Muster_Max.jpg"
        public string Barcode { get; set; } = "";        // fortlaufende interne Nummer (6-stellig)
        public string Zahlungsweise { get; set; } = "monatlich"; // "monatlich" oder "einmalig"

        /// <summary>
        /// Stored as a plain amount. Nothing in this class adds it to VPreis or to the special
        /// charges in Reserve1.
        /// </summary>
        public double Verzugskosten { get; set; } = 0;

        public int Faelligkeitstag { get; set; } = 5; // 1-28, kombiniert mit Zeitraum-Monat
        public string LetzteErinnerung { get; set; } = ""; // Datum der letzten manuellen Beitragserinnerung (yyyy-MM-dd)
        /// <summary>
        /// Only the values 0 to 2 carry the listed meanings. The int type itself allows any number.
        /// </summary>
        public int Mahnstufe { get; set; } = 0; // 0=keine, 1=Mahnung fällig, 2=Mahnung bezahlt
        public string Reserve1 { get; set; } = ""; // Sonderzahlungskosten (YYYY-MM-dd|Bezeichnung|Betrag|bezahltAm;...)
        public string Reserve2 { get; set; } = ""; // Abweichende Zahlungsempfänger: Format Name\email\Strasse\Plz\Ort\IBAN;...
        public string Reserve3 { get; set; } = ""; // Sonderzahlungskosten einmalig nur für Offene Posten Import genutzt
        /// <summary>
        /// The numeric reserve slots start at 0 and are not read anywhere in this class.
        /// </summary>
        public double ReserveZahl1 { get; set; } = 0;
        public double ReserveZahl2 { get; set; } = 0;
        public int ReserveInt1 { get; set; } = 0;
        public int ReserveInt2 { get; set; } = 0;
        public string Funktion { get; set; } = ""; // "" | "Instruktor" | "Sifu" – Lizenztyp fuer Seats
        public string TrainerBarcode { get; set; } = ""; // Erfassungs-Barcode des Trainers (QR SIFU:MITGLIED:<n>) – nur im Trainerplan-Server genutzt
        public string Stundensatz { get; set; } = ""; // Verguetung fuer Trainer/Fachassistent je unterrichteter Trainingsstunde (Freitext wie "30 EUR")
    }
}
