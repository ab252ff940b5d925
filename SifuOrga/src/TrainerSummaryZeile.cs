/*
 * Row for a trainer summary: name, course count and last deployment as text.
 */
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public class TrainerSummaryZeile
    {
        public string TrainerName { get; set; } = "";
        public int AnzahlKurse { get; set; }
        public string LetzterEinsatz { get; set; } = "";
    }
}
