/*
 * Plain data item with a member's app email, name and last login time; the login time may be null.
 */
namespace SifuOrga;

public class AppStatusItem
{
    public int      SifuorgaId  { get; set; }
    public string   Email       { get; set; } = "";
    public string   Vorname     { get; set; } = "";
    public string   Nachname    { get; set; } = "";
    public DateTime? LetzterLogin { get; set; }
}
