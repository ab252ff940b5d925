/*
 * Groups a course id, a free-text note and a list of Uebung ids into one request.
 */
using System.Collections.Generic;

namespace SifuOrga;

public class StundeArchivierenRequest
{
    public int KursId { get; set; }
    public string Notiz { get; set; }
    public List<int> UebungIds { get; set; }
}
