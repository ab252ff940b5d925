/*
 * Task record with display helpers for a list. Due date and priority stay plain strings, and the
 * helper properties turn them into display text and colour strings.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    // ─── Aufgabe-Model (Aufgaben.cs) ─────────────────────────────────────────────
    public class Aufgabe
    {
        public int Id { get; set; }
        public string Titel { get; set; } = "";
        public string Notiz { get; set; } = "";
        public string Faellig { get; set; } = "";
        public string Prioritaet { get; set; } = "Normal";
        public bool Erledigt { get; set; }

        public string FaelligAnzeige =>
            string.IsNullOrEmpty(Faellig) ? "–" :
            DateTime.TryParse(Faellig, out var d) ? d.ToString("dd.MM.yyyy") : Faellig;

        /// <summary>
        /// A finished task is always grey, whatever its date. Otherwise a past date is red and
        /// today is orange. A future date, no date or text that does not parse as a date stays
        /// white.
        /// </summary>
        public string FaelligFarbe
        {
            get
            {
                if (Erledigt) return "#aaaaaa";
                if (string.IsNullOrEmpty(Faellig)) return "White";
                if (DateTime.TryParse(Faellig, out var d))
                {
                    if (d.Date < DateTime.Today) return "#e94560";
                    if (d.Date == DateTime.Today) return "#f39c12";
                }
                return "White";
            }
        }

        /// <summary>
        /// Any priority other than the three known values gets white.
        /// </summary>
        public string PrioritaetFarbe => Prioritaet switch
        {
            "Hoch" => "#e94560",
            "Normal" => "#f39c12",
            "Niedrig" => "#2ecc71",
            _ => "White"
        };
    }
}
