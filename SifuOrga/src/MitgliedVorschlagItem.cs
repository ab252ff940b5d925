/*
 * One member suggestion in the invoice dialog's search popup: the list entry of the member
 * search window plus the member's id.
 */
namespace SifuOrga;

public class MitgliedVorschlagItem : MitgliedListeItem
{
    public int Id { get; set; }
}
