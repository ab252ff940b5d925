/*
 * Row for one trainer assignment: date, trainer, course name and course time, all held as text.
 */
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public class TrainerDetailZeile
    {
        public string Datum { get; set; } = "";
        public string TrainerName { get; set; } = "";
        public string KursName { get; set; } = "";
        public string KursZeit { get; set; } = "";
    }
}
