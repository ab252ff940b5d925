/*
 * Configures how one grade level (type code plus number) is named, coloured and ordered in lists.
 * It is a settings row, separate from the grades awarded to members.
 */
namespace SifuOrga
{
    public class GradKonfiguration
    {
        public int Id { get; set; }
        public string GradTyp { get; set; } = "";     // "KG", "SG", "HG"
        public int GradNummer { get; set; }            // 1, 2, 3, ...
        public string Bezeichnung { get; set; } = "";  // Freie Anzeige (z.B. "Weiss" oder "10. Kyu")
        public string Kuerzel { get; set; } = "";      // Farbe als Text (z.B. "Weiss", "Gelb")
        public string Farbe { get; set; } = "#CCCCCC"; // Hex-Farbcode, z.B. "#FFFFFF"
        /// <summary>
        /// Starts at 0 unless it is set, so unset rows sort ahead of the one marked 1.
        /// </summary>
        public int Sortierung { get; set; }            // Anzeige-Reihenfolge (1 = erster)
    }
}
