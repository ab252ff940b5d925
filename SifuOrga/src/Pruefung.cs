/*
 * Records one belt exam for a member, identified by MitgliedId, with date, grade text, result,
 * examiner and notes.
 */
namespace SifuOrga
{
    public class Pruefung
    {
        public int Id { get; set; }
        public int MitgliedId { get; set; }
        public string Datum { get; set; } = "";
        public string Grad { get; set; } = "";        // z.B. "Gelbgurt", "1. Kyu", "Schwarzgurt 1. Dan"
        public string Ergebnis { get; set; } = "bestanden"; // "bestanden" oder "nicht bestanden"
        public string Pruefer { get; set; } = "";
        public string Notizen { get; set; } = "";
    }
}
