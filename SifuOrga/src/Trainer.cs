namespace SifuOrga;

public class Trainer
{
    public int    Id          { get; set; }
    public string Vorname     { get; set; } = "";
    public string Nachname    { get; set; } = "";
    public string Telefon     { get; set; } = "";
    public string Email       { get; set; } = "";
    public bool   Aktiv       { get; set; } = true;
    public string Notizen     { get; set; } = "";
    /// <summary>Stundensatz als String (z.B. "70,00"). Leer = noch nicht gesetzt.</summary>
    public string Stundensatz { get; set; } = "";

    // Berechnete Felder für die UI
    public string VollerName    => $"{Vorname} {Nachname}";
    public string StatusAnzeige => Aktiv ? "Aktiv" : "Inaktiv";

    /// <summary>Kurszuweisungen als kommaseparierte Kurznamen, z.B. "13:00, 14:30" — falls geladen.</summary>
    public string KurseAnzeige  { get; set; } = "";
}
