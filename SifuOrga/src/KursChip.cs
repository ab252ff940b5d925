/*
 * Chips hold ready-made brushes, border and font weight per course; a day group lists its chips,
 * starting empty, not null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SifuOrga
{
    /// <summary>Ein Kurs-Chip: Anzeigetext mit Farbe, Rand und Schrift.</summary>
    public class KursChip
    {
        public int    Id        { get; set; }
        public string Anzeige   { get; set; } = "";
        public Brush  Farbe     { get; set; } = Brushes.Gray;
        /// <summary>
        /// A transparent border with zero thickness shows no frame unless both are set.
        /// </summary>
        public Brush  Rand      { get; set; } = Brushes.Transparent;
        public Thickness RandDicke         { get; set; } = new Thickness(0);
        public FontWeight Schrift { get; set; } = FontWeights.Normal;
    }

    public class KurstagGruppe
    {
        public string Tag { get; set; } = "";
        public List<KursChip> Kurse { get; set; } = new();
    }
}
