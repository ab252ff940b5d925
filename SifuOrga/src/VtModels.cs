/*
 * Plain records for exercise blocks, catalogue exercises and planned exercises. A planned exercise
 * carries its block's name and colour and starts out ticked.
 */
namespace SifuOrga;

public class VtBlock
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Farbe { get; set; } = "#4CAF82";
    /// <summary>
    /// Makes a block show its name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;
}

public class VtUebung
{
    public int Id { get; set; }
    public int BlockId { get; set; }
    public string Titel { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public int Sortierung { get; set; }
}

public class VorgabeUebung
{
    public int UebungId { get; set; }
    public string Titel { get; set; } = "";
    public string BlockName { get; set; } = "";
    public string BlockFarbe { get; set; } = "#4CAF82";
    public bool Gewaehlt { get; set; } = true;
}
