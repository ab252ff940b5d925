/*
 * Plain data item for one training cancellation; every text property defaults to an empty string
 * rather than null.
 */
namespace SifuOrga;

public class TrainingsabsageItem
{
    public string Vorname  { get; set; } = "";
    public string Nachname { get; set; } = "";
    public string Name     { get; set; } = "";
    public string Notiz    { get; set; } = "";
    public string ZeitAnzeige { get; set; } = "";
}
