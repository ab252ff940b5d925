/*
 * Row model for the fee overview that turns a member's fee and payment flags into display text, a
 * status colour and whether the row's button shows.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Runtime.CompilerServices;

namespace SifuOrga;

public class BeitragZeile
{
    public int MitgliedId { get; set; }
    public string Name { get; set; } = "";
    public string Typ { get; set; } = "";
    public double Beitrag { get; set; }
    public string Monat { get; set; } = "";
    public bool Bezahlt { get; set; }
    public string Notiz { get; set; } = "";
    public string Ansprechpartner { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Email { get; set; } = "";
    public bool OhneBeitrag { get; set; }

    /// <summary>
    /// The point is replaced for display, so a fee of 12.5 shows as 12,50 EUR where the number
    /// format uses a point.
    /// </summary>
    public string BeitragAnzeige => OhneBeitrag
        ? "—"
        : $"{Beitrag:F2} EUR".Replace(".", ",");
    /// <summary>
    /// OhneBeitrag outranks Bezahlt in all derived values, so a row without a fee never shows as
    /// paid or open.
    /// </summary>
    public string StatusAnzeige => OhneBeitrag
        ? "⚠ Kein Beitrag hinterlegt"
        : Bezahlt ? "✓ Bezahlt" : "⚠ Offen";
    public string StatusFarbe => OhneBeitrag
        ? "#EF6C00"
        : Bezahlt ? "#2E7D32" : "#C62828";
    /// <summary>
    /// The button appears only for rows that have a fee which is still open.
    /// </summary>
    public System.Windows.Visibility BtnVisible =>
        (OhneBeitrag || Bezahlt) ? System.Windows.Visibility.Collapsed
                                 : System.Windows.Visibility.Visible;
}
