/*
 * Plain data records for the tablet app: a trainer's assignment to a course on a date, and one
 * weekly lesson with its notes.
 */
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public class TrainerEinsatz
{
    public int Id { get; set; }
    public int KursId { get; set; }
    public int TrainerId { get; set; }
    public string KursName { get; set; } = "";
    public string Zeit { get; set; } = "";
    public string TrainerName { get; set; } = "";
    public string Datum { get; set; } = "";
    /// <summary>
    /// Red only when the name exactly equals the placeholder text, and green otherwise, including
    /// for an empty name.
    /// </summary>
    public string TrainerFarbe => TrainerName == "— kein Trainer —" ? "#C62828" : "#2E7D32";
}


public class WochenEinheit
{
    public int Id { get; set; }
    public string KursName { get; set; } = "";
    public string TagUndDatum { get; set; } = "";
    public string Zeit { get; set; } = "";
    public string TrainerName { get; set; } = "";
    public string Notizen { get; set; } = "";
}
