/*
 * Holds one imported transaction and derives display texts from it. A MitgliedId above zero marks
 * the transaction as assigned to a member, and both the assignment column and the status label
 * depend on that rule.
 */
using System;

namespace SifuOrga;

/// <summary>Datenmodell für importierte Transaktionen mit berechneten Anzeigewerten.</summary>
public class Transaktion
{
    public int      Id              { get; set; }
    public string   AuszugId        { get; set; } = "";
    public string   Datum           { get; set; } = "";
    public double   Betrag          { get; set; }
    public string   Typ             { get; set; } = "";
    public string   Absender        { get; set; } = "";
    public string   Verwendungszweck { get; set; } = "";
    public int      MitgliedId      { get; set; }
    public string   MitgliedName    { get; set; } = "";
    public string   Monat           { get; set; } = "";
    public string   DuplikatHash    { get; set; } = "";

    // ─── Berechnete Anzeigeetiketten ───

    public string BetragAnzeige => $"{Betrag:F2} EUR".Replace(".", ",");
    /// <summary>
    /// A MitgliedId of zero or below shows a dash instead of the possibly empty MitgliedName.
    /// </summary>
    public string ZugeordnetAnzeige => MitgliedId > 0 ? MitgliedName : "—";
    public string StatusAnzeige => MitgliedId <= 0 ? "⚠ Offen" : "✓ Zugeordnet";
}
