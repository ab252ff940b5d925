/*
 * One row of a trainer payout list. Gesamtbetrag is the number of sessions times the hourly rate,
 * e.g. 4 × 70.00 gives 280.00, shown as "280,00 €".
 */
namespace SifuOrga;

public class TrainerAbrechnungZeile
{
    public int     TrainerId       { get; set; }
    public string  Name            { get; set; } = "";
    public int     AnzahlEinsaetze { get; set; }
    public decimal Stundensatz     { get; set; }
    public decimal Gesamtbetrag    => AnzahlEinsaetze * Stundensatz;

    /// <summary>
    /// F2 follows the current culture; the Replace turns a decimal point into a comma.
    /// </summary>
    public string StundensatzAnzeige  => $"{Stundensatz:F2} €".Replace(".", ",");
    public string GesamtbetragAnzeige => $"{Gesamtbetrag:F2} €".Replace(".", ",");
}
