/*
 * Holds one member row for WPF binding with ready-made text and brushes; every text property
 * starts non-null, and the app icon stays invisible through a transparent brush until a caller
 * sets it.
 */
using System.Windows.Media;

namespace SifuOrga
{
    public class MitgliedAnzeige
    {
        public int Id { get; set; }
        public string Vorname { get; set; } = "";
        public string Nachname { get; set; } = "";
        public string NameAnzeige { get; set; } = "";
        public bool IstAbgesagt { get; set; }
        public string Email { get; set; } = "";
        public string Grad { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string TrainerBarcode { get; set; } = "";
        /// <summary>
        /// Both preformatted date columns show a dash, not an empty cell, until a value is
        /// assigned.
        /// </summary>
        public string LetzteAnwesenheit { get; set; } = "–";
        public string LetztePruefung { get; set; } = "–";
        public string AbsageNotiz { get; set; } = "";

        // App (Icon + Farbe + Tooltip)
        public string AppIcon { get; set; } = "";
        public Brush AppIconFarbe { get; set; } = Brushes.Transparent;
        public string AppTooltip { get; set; } = "";
    }
}
