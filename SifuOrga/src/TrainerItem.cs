/*
 * One trainer's id, display name and source, with the source defaulting to "extern".
 */
namespace SifuOrga
{
    /// <summary>
    /// Einzelner Trainer für Dashboard-Dropdown und KursTrainer-Tabelle.
    /// </summary>
    public class TrainerItem
    {
        public int Id { get; set; }
        public string Anzeigename { get; set; } = "";
        public string Quelle { get; set; } = "extern";
    }
}
