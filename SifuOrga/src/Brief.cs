/*
 * Letter record holding the recipient's address copied into its own fields, the text and a status
 * string, plus helpers that format these for display.
 */
namespace SifuOrga
{
    // ─── Brief-Model ──────────────────────────────────────────────────────────────
    public class Brief
    {
        public int Id { get; set; }
        public string Betreff { get; set; } = "";
        public int MitgliedId { get; set; }
        public string EmpAnrede { get; set; } = "";
        public string EmpVorname { get; set; } = "";
        public string EmpNachname { get; set; } = "";
        public string EmpStrasse { get; set; } = "";
        public string EmpPlz { get; set; } = "";
        public string EmpOrt { get; set; } = "";
        public string EmpEmail { get; set; } = "";
        public string Inhalt { get; set; } = "";
        public string ErstelltAm { get; set; } = "";
        public string Status { get; set; } = "Entwurf";
        public string ErstelltVon { get; set; } = "";
        public bool IstVorlage { get; set; } = false;

        public string DatumAnzeige
        {
            get
            {
                // Text that does not parse as a date is shown unchanged instead of failing.
                if (!System.DateTime.TryParse(ErstelltAm, out var dt)) return ErstelltAm;
                return dt.ToString("dd.MM.yyyy");
            }
        }

        /// <summary>
        /// The trim removes the separator when a part is missing, so only a surname gives "Müller",
        /// and no names at all gives an empty string.
        /// </summary>
        public string EmpfaengerAnzeige => (EmpNachname + ", " + EmpVorname).Trim(',', ' ');

        /// <summary>
        /// Every other status, including the default "Entwurf", is grey.
        /// </summary>
        public string StatusFarbe => Status switch
        {
            "Versendet" => "#2E7D32",
            "Gedruckt" => "#F9A825",
            _ => "#9E9E9E"
        };

        /// <summary>
        /// Returning the subject means any control that shows an item through ToString lists the
        /// letter by its Betreff.
        /// </summary>
        public override string ToString() => Betreff;
    }
}
