/*
 * One row of the trainer list: an active member with a trainer function ("intern", keyed by
 * MitgliedId) or an external trainer ("extern", keyed by the Trainer Id).
 */
namespace SifuOrga;

public class TrainerZeile : Trainer
{
    public int    MitgliedId { get; set; }
    public string Grad       { get; set; } = "";
    public string Funktion   { get; set; } = "";
    public string Quelle     { get; set; } = "extern";
}
