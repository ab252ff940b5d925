/*
 * Holds one attendance row and turns up to three optional ratings into a short display text.
 */
using System.Linq;

namespace SifuOrga
{
    public class AnwesenheitEintrag
    {
        public int Id { get; set; }
        public bool IstTrainer { get; set; }
        public string Name { get; set; } = "";
        public string Grad { get; set; } = "";
        public string Uhrzeit { get; set; } = "";
        public int AnwesenheitId { get; set; }
        public int? BewertungForm { get; set; }
        public int? BewertungTechniken { get; set; }
        public int? BewertungAnwendung { get; set; }

        /// <summary>
        /// Averages only the ratings that are set. Example: 7, 8 and null give 7.5, shown as "7.5 /
        /// 10" with the culture's decimal sign; 8, 8 and 8 give "8 / 10". Trainers show an empty
        /// text.
        /// </summary>
        public string BewertungAnzeige
        {
            get
            {
                if (IstTrainer) return "";
                var werte = new[] { BewertungForm, BewertungTechniken, BewertungAnwendung }
                    .Where(w => w.HasValue).Select(w => w!.Value).ToList();
                if (werte.Count == 0) return "– offen –";
                double avg = werte.Average();
                return $"{avg:0.#} / 10";
            }
        }
    }
}
