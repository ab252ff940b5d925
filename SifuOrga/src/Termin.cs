/*
 * Appointment record whose date and time are kept as plain strings, without any parsing.
 */
namespace SifuOrga
{
    // ─── Termin-Model (Termin.cs) ────────────────────────────────────────────────
    public class Termin
    {
        public int Id { get; set; }
        public string Titel { get; set; } = "";
        public string Datum { get; set; } = "";
        public string Uhrzeit { get; set; } = "";
        public string Notiz { get; set; } = "";
    }
}
