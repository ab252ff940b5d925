/*
 * Describes one course: its weekday, time, trainer name and active flag, plus a display label that
 * joins name and day.
 */
namespace SifuOrga
{
    public class Kurs
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Zeit { get; set; } = "";
        public string Trainer { get; set; } = "";           // Name des Trainers (für Trainer-Link)
        public string Beschreibung { get; set; } = "";
        public bool Aktiv { get; set; } = true;

        /// <summary>
        /// Adds the day in parentheses only when Tag is non-empty. For example, Name "Kids" with
        /// Tag "Mo" gives "Kids (Mo)", while an empty Tag gives just "Kids".
        /// </summary>
        public string NameMitTag =>
            string.IsNullOrEmpty(Tag) ? Name : $"{Name} ({Tag})";
    }
}
