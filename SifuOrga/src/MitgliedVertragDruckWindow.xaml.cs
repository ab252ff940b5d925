/*
 * Builds a two-page membership contract as a standalone HTML document and hands it to the system's
 * default browser for printing. Construction drives everything. It reads the school profile row
 * from the SQLite database into a Schulprofil. It then assembles the contract markup from that
 * profile, the member passed in and the active tariffs returned by DatenbankService. Finally it
 * writes the markup to a uniquely named temp file and opens it through the shell. The profile must
 * be loaded before the markup is generated, because header, bank details, fee and terms all read
 * from it, and all free text passes through Enc before it reaches the markup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public partial class MitgliedVertragDruckWindow : Window
{
    /// <summary>
    /// Holds school data read from the single profile row. Every property starts as an empty
    /// string, so an absent row yields blank fields in the contract. The registration fee instead
    /// starts at "25,00", the same value ProfilLaden uses for a NULL column.
    /// </summary>
    public class Schulprofil
    {
        public string Schulname { get; set; } = "";
        public string Inhaber { get; set; } = "";
        public string Strasse { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Email { get; set; } = "";
        public string Iban { get; set; } = "";
        public string Bic { get; set; } = "";
        public string Bank { get; set; } = "";
        /// <summary>
        /// Kept as text with a comma decimal separator. It is printed as stored and separately
        /// parsed to a number by swapping the comma for a point, so "25,00" becomes 25.0.
        /// </summary>
        public string Anmeldegebuehr { get; set; } = "25,00";
        /// <summary>
        /// Free text. When it is not blank it replaces the built-in terms, and each newline becomes
        /// a paragraph break.
        /// </summary>
        public string Agb { get; set; } = "";
        public string Datenschutz { get; set; } = "";
        public string Verwendungszweck { get; set; } = "";
        /// <summary>
        /// A file path to an image. It is rendered only if the file exists at the moment the
        /// contract is generated.
        /// </summary>
        public string Logo { get; set; } = "";
    }

    /// <summary>
    /// The member whose data fills the contract; it is set once in the constructor.
    /// </summary>
    private readonly Mitglied     _mitglied;
    /// <summary>
    /// Starts with defaults, so the contract can still be built when the profile row is missing.
    /// </summary>
    private          Schulprofil  _profil = new();

    /// <summary>
    /// Construction both produces and opens the contract and then closes the window, so creating an
    /// instance is enough to trigger the whole output.
    /// </summary>
    public MitgliedVertragDruckWindow(Mitglied m)
    {
        InitializeComponent();
        _mitglied = m;
        // Must run before HtmlGenerierenUndOeffnen, because the markup reads _profil.
        ProfilLaden();
        HtmlGenerierenUndOeffnen();
    }

    private void ProfilLaden()
    {
        // Opens a new connection on each call; the using declaration disposes it when the method
        // returns, after the reader.
        using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        con.Open();
        var cmd = con.CreateCommand();
        // Only the row with Id 1 is read. The column order here fixes the ordinal indices used
        // below, so adding or reordering columns means shifting those indices too.
        cmd.CommandText = @"SELECT Schulname, Inhaber, Strasse, Plz, Ort, Telefon, 
                                Email, Iban, Bic, Bank, Anmeldegebuehr, Agb, Datenschutz,
                                Verwendungszweck, Logo
                                FROM Schulprofil WHERE Id=1";
        using var r = cmd.ExecuteReader();
        // With no row, nothing is assigned and _profil keeps its defaults.
        if (r.Read())
        {
            // NULL columns become empty strings, so later Enc calls and string operations never
            // see null.
            _profil.Schulname       = r.IsDBNull(0)?"":r.GetString(0);
            _profil.Inhaber         = r.IsDBNull(1)?"":r.GetString(1);
            _profil.Strasse         = r.IsDBNull(2)?"":r.GetString(2);
            _profil.Plz             = r.IsDBNull(3)?"":r.GetString(3);
            _profil.Ort             = r.IsDBNull(4)?"":r.GetString(4);
            _profil.Telefon         = r.IsDBNull(5)?"":r.GetString(5);
            _profil.Email           = r.IsDBNull(6)?"":r.GetString(6);
            _profil.Iban            = r.IsDBNull(7)?"":r.GetString(7);
            _profil.Bic             = r.IsDBNull(8)?"":r.GetString(8);
            _profil.Bank            = r.IsDBNull(9)?"":r.GetString(9);
            // A NULL fee falls back to "25,00", matching the property default, so the parse in
            // VertragHtmlErstellen always gets a number.
            _profil.Anmeldegebuehr  = r.IsDBNull(10)?"25,00":r.GetString(10);
            _profil.Agb             = r.IsDBNull(11)?"":r.GetString(11);
            _profil.Datenschutz     = r.IsDBNull(12)?"":r.GetString(12);
            _profil.Verwendungszweck= r.IsDBNull(13)?"":r.GetString(13);
            _profil.Logo            = r.IsDBNull(14)?"":r.GetString(14);
        }
    }

    /// <summary>
    /// Generates the markup, saves it, and lets the shell open it in whatever program is registered
    /// for .html files.
    /// </summary>
    private void HtmlGenerierenUndOeffnen()
    {
        string html = VertragHtmlErstellen();
        // The member Id plus DateTime.Now.Ticks makes the name unique per run. Printing the same
        // member twice therefore writes two separate files instead of overwriting the earlier one.
        string tempPfad = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            $"vertrag_{_mitglied.Id}_{DateTime.Now.Ticks}.html");
        // UTF-8 matches the meta charset in the page head, which the check-box symbols and umlauts
        // depend on.
        File.WriteAllText(tempPfad, html, System.Text.Encoding.UTF8);
        // UseShellExecute is required to start a document path rather than an executable; the
        // associated browser then opens it.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(tempPfad) { UseShellExecute = true });
        // The window closes right after the browser starts. The generated page, with its own print
        // and close buttons, is what the user works with.
        Close();
    }

    // ── HTML-Vertrag ────────────────────────────────────────────
    private string VertragHtmlErstellen()
    {
        // Uses an exact, case-sensitive comparison. Only a Typ of "kind" selects the minor label,
        // the guardian as contract party and the guardian signature labels; any other value is
        // treated as an adult.
        bool istKind = _mitglied.Typ == "kind";

        // The Id is padded to four digits and followed by the current year, so Id 7 gives
        // "V-0007-" plus the year. Ids above 9999 simply print with more digits.
        string vertragNr = $"V-{_mitglied.Id:D4}-{DateTime.Now.Year}";
        // An unparseable or empty start date falls back to today, so the header date and the end
        // date are always filled.
        DateTime start   = DateTime.TryParse(_mitglied.VBeginn, out var d) ? d : DateTime.Today;
        string beginn    = start.ToString("dd.MM.yyyy");
        // An unparseable birth date leaves the field blank instead of showing today's date.
        string geb       = DateTime.TryParse(_mitglied.Geburt, out var g) ? g.ToString("dd.MM.yyyy") : "";
        // A missing or non-numeric term leaves lz at 0, which prints a dash as the end date.
        int.TryParse(_mitglied.VLaufzeit, out int lz);
        // AddMonths keeps the day of month, so a start on the 15th with 12 months ends on the 15th
        // one year later. A start on the 31st that ends in a shorter month moves to that month's
        // last day.
        string ende      = lz > 0 ? start.AddMonths(lz).ToString("dd.MM.yyyy") : "–";
        // The comma is swapped for a point and parsed with the invariant culture, so "49,50"
        // becomes 49.5 whatever the machine's locale. A null or unparseable price leaves 0.
        double.TryParse(_mitglied.VPreis?.Replace(",","."), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double preisMonat);
        // Applies the same conversion to the fee; the default "25,00" gives 25.0.
        double.TryParse(_profil.Anmeldegebuehr.Replace(",","."), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double gebuehr);
        // The first transfer covers one monthly fee plus the registration fee, so 49.5 and 25.0
        // print as 74.50 €.
        double ersteUeberweisung = preisMonat + gebuehr;

        // For minors the contract party is the guardian, otherwise the member. Trim drops the
        // separating space when one name part is empty.
        string anspruchsberechtigter = istKind
            ? (_mitglied.ErzVorname + " " + _mitglied.ErzNachname).Trim()
            : (_mitglied.Vorname + " " + _mitglied.Nachname).Trim();

        // A null consent gives null, which is not equal to "erteilt". Only an explicit "erteilt"
        // in any letter case ticks JA; every other value ticks NEIN.
        bool fotoJa = _mitglied.FotoEinwilligung?.ToLower() == "erteilt";
        string checkJa = fotoJa ? "☑" : "☐";
        string checkNein = fotoJa ? "☐" : "☑";

        // Tarif-Tabellen
        var alleTarife = DatenbankService.TarifeLaden();
        // Only active tariffs are listed, split by the Typ values "kind" and "erwachsen"; tariffs
        // with any other type appear in neither column.
        var kindTarife = alleTarife.FindAll(t => t.Typ == "kind" && t.Aktiv);
        var erwTarife = alleTarife.FindAll(t => t.Typ == "erwachsen" && t.Aktiv);

        string kindTarifHtml = "";
        foreach (var t in kindTarife)
        {
            // A row is ticked only if the member is a minor and both term and price match. The
            // term is compared as text. The price is compared with a tolerance of 0.01 to absorb
            // floating-point differences, so 42.00 matches a stored 42 while 41.50 does not.
            bool aktuell = istKind && t.Laufzeit == _mitglied.VLaufzeit &&
                           Math.Abs(t.Preis - preisMonat) < 0.01;
            // The price is shown with two decimals via F2, like the monthly fee. The term is
            // encoded because it comes from the database as text.
            kindTarifHtml += $"<div class='tarif-row'>{(aktuell ? "☑" : "☐")} Grundlaufzeit: {Enc(t.Laufzeit)} Monate, {t.Preis:F2} € / monatl.</div>";
        }
        // Fallback wenn kein Tarif in DB
        if (string.IsNullOrEmpty(kindTarifHtml))
        {
            // Reached only when no active child tariff exists. The two fixed rows are then ticked
            // by term alone, ignoring the price.
            bool k12 = istKind && _mitglied.VLaufzeit == "12";
            bool k24 = istKind && _mitglied.VLaufzeit == "24";
            kindTarifHtml = $@"
                    <div class='tarif-row'>{(k12?"☑":"☐")} Grundlaufzeit: 12 Monate, 59 € / monatl. / Zweiter Tag +20 €</div>
                    <div class='tarif-row'>{(k24?"☑":"☐")} Grundlaufzeit: 24 Monate, 42 € / monatl. / Zweiter Tag +20 €</div>";
        }

        string erwTarifHtml = "";
        foreach (var t in erwTarife)
        {
            // Mirrors the child check: a row is ticked only for non-minors whose term and price
            // both match.
            bool aktuell = !istKind && t.Laufzeit == _mitglied.VLaufzeit &&
                           Math.Abs(t.Preis - preisMonat) < 0.01;
            erwTarifHtml += $"<div class='tarif-row'>{(aktuell ? "☑" : "☐")} Grundlaufzeit: {Enc(t.Laufzeit)} Monate, {t.Preis:F2} € / monatl.</div>";
        }
        if (string.IsNullOrEmpty(erwTarifHtml))
        {
            // As for children, the fixed fallback rows are ticked by term only.
            bool e12 = !istKind && _mitglied.VLaufzeit == "12";
            bool e24 = !istKind && _mitglied.VLaufzeit == "24";
            erwTarifHtml = $@"
                    <div class='tarif-row'>{(e12?"☑":"☐")} Grundlaufzeit: 12 Monate, 85 € / monatl.</div>
                    <div class='tarif-row'>{(e24?"☑":"☐")} Grundlaufzeit: 24 Monate, 59 € / monatl.</div>";
        }

        // AGB — aus DB oder Standard-Text
        string agbText = "";
        // Blank or whitespace-only terms in the profile select the built-in text.
        if (!string.IsNullOrWhiteSpace(_profil.Agb))
        {
            // Encoding happens before the newline replacement, so profile text cannot inject
            // markup while the inserted paragraph tags stay intact. "A\nB" becomes two paragraphs,
            // and an empty line yields an empty paragraph.
            agbText = "<p>" + Enc(_profil.Agb).Replace("\n","</p><p>") + "</p>";
        }
        else
        {
            agbText = AgbStandard();
        }

        // Logo
        string logoHtml = "";
        // Both checks must hold: a stored path to a missing file renders no image rather than a
        // broken one.
        if (!string.IsNullOrEmpty(_profil.Logo) && File.Exists(_profil.Logo))
            logoHtml = $"<img src='file:///{Enc(_profil.Logo.Replace("\\","/"))}' style='width:52px;height:auto;'>";

        // The template is an interpolated verbatim string, so every literal CSS brace is doubled.
        // Each inserted value is either encoded with Enc or built from formatted numbers and
        // dates. The F2 amounts use the current culture, so on a German system they print with a
        // decimal comma. Page one holds member data, tariffs, payment and consent. Page two
        // repeats the contract number and date and holds the terms. The .page rules force a break
        // after the first page, and the print media rule hides the page's own buttons when
        // printing.
        return $@"<!DOCTYPE html>
<html lang='de'>
<head>
<meta charset='UTF-8'>
<title>Mitgliedsvertrag – {Enc(_mitglied.Vorname)} {Enc(_mitglied.Nachname)}</title>
<style>
  @page {{ size: A4 portrait; margin: 12mm 12mm 10mm 12mm }}
  * {{ box-sizing: border-box; margin: 0; padding: 0 }}
  body {{ font-family: Arial, Helvetica, sans-serif; font-size: 7.8pt; color: #111; background: #fff; line-height: 1.3 }}
  .page {{ page-break-after: always; padding-bottom: 2mm }}
  .page:last-child {{ page-break-after: auto }}
  .hdr {{ display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 8px }}
  .hdr-logo {{ display: flex; align-items: flex-start; gap: 8px }}
  .hdr-addr {{ font-size: 7.8pt; line-height: 1.6 }}
  .hdr-titel {{ text-align: right }}
  .hdr-titel h1 {{ font-size: 20pt; font-weight: 900; margin-bottom: 2px }}
  .hdr-titel .vnr {{ font-size: 7.5pt; color: #555 }}
  .section-label {{ font-size: 8.5pt; font-weight: 700; text-transform: uppercase; letter-spacing: .4px; margin: 7px 0 3px }}
  .section-sub {{ font-size: 7.5pt; color: #444; margin-bottom: 4px }}
  table {{ width: 100%; border-collapse: collapse }}
  table td {{ border: 1px solid #888; padding: 2px 5px; font-size: 7.5pt; vertical-align: top }}
  .lbl {{ font-size: 7pt; color: #444; display: block; margin-bottom: 1px }}
  .val {{ font-size: 9pt; font-weight: 600; min-height: 13px; display: block }}
  .tarif-outer {{ display: flex; width: 100%; border: 1px solid #888; margin: 3px 0 0 0 }}
  .tarif-left {{ width: 50%; border-right: 1px solid #888; padding: 3px 6px }}
  .tarif-right {{ width: 50%; padding: 3px 6px }}
  .tarif-head {{ font-weight: 700; font-size: 7.5pt; margin-bottom: 3px }}
  .tarif-row {{ font-size: 7.5pt; margin-bottom: 2px }}
  .aufnahme-row {{ display: flex; border: 1px solid #888; border-top: none }}
  .aufnahme-left {{ width: 35%; border-right: 1px solid #888; padding: 3px 6px; font-size: 7.5pt }}
  .aufnahme-right {{ width: 65%; padding: 3px 6px; font-size: 7.5pt }}
  .beitrag-box {{ border: 1px solid #888; border-top: none; padding: 4px 8px; display: flex; justify-content: space-between; align-items: center }}
  .beitrag-betrag {{ font-size: 18pt; font-weight: 900; color: #8b0000 }}
  .foto-box {{ border: 1px solid #888; padding: 4px 8px; margin-top: 4px; font-size: 7.5pt }}
  .sig-row {{ display: flex; gap: 10px; margin-top: 10px }}
  .sig-cell {{ flex: 1; text-align: center; font-size: 7.5pt }}
  .sig-line {{ border-bottom: 1px solid #333; height: 24px; margin-bottom: 2px }}
  .agb-title {{ font-size: 13pt; font-weight: 700; text-transform: uppercase; margin-bottom: 4px }}
  .agb-sub {{ font-size: 7pt; color: #555; margin-bottom: 6px }}
  .agb-cols {{ column-count: 2; column-gap: 10mm; font-size: 7pt; line-height: 1.5; text-align: justify }}
  .agb-cols h4 {{ font-size: 7.5pt; font-weight: 700; margin: 6px 0 2px; break-after: avoid }}
  .agb-cols p {{ margin-bottom: 4px }}
  .print-btn {{ display: flex; justify-content: center; gap: 12px; margin: 20px; padding: 10px }}
  .print-btn button {{ background: #8b0000; color: #fff; border: none; padding: 9px 28px; font-size: 10pt; font-weight: 700; cursor: pointer; border-radius: 2px }}
  .kind-label {{ font-size: 10pt; font-weight: 900; text-transform: uppercase; margin-bottom: 6px; color: #8b0000 }}
  @media print {{ .print-btn {{ display: none }} body {{ font-size: 7.8pt }} }}
  * {{ -webkit-print-color-adjust: exact !important; print-color-adjust: exact !important }}
</style>
</head>
<body>

<!-- SEITE 1 -->
<div class='page'>

<div class='hdr'>
  <div class='hdr-logo'>
    {logoHtml}
    <div class='hdr-addr'>
      <strong>{Enc(_profil.Schulname)}</strong><br>
      {Enc(_profil.Strasse)}<br>
      {Enc(_profil.Plz)} {Enc(_profil.Ort)}<br>
      Tel.: {Enc(_profil.Telefon)}<br>
      {Enc(_profil.Email)}
    </div>
  </div>
  <div class='hdr-titel'>
    <h1>MITGLIEDSVERTRAG</h1>
    <div class='vnr'>Nr. {vertragNr} &nbsp;·&nbsp; Datum: <strong>{beginn}</strong></div>
  </div>
</div>

{(istKind ? "<div class='kind-label'>Minderjähriges Mitglied</div>" : "")}

<table style='margin-bottom:0'>
  <tr>
    <td style='width:65%'><span class='lbl'>Vorname/Name:</span><span class='val'>{Enc(_mitglied.Vorname)} {Enc(_mitglied.Nachname)}</span></td>
    <td style='width:35%'><span class='lbl'>Geburtsdatum:</span><span class='val'>{geb}</span></td>
  </tr>
</table>

<div class='section-label' style='margin-top:8px'>Vertragsnehmer / Gesetzlicher Vertreter</div>
<div class='section-sub'>(bei Minderjährigen)</div>
<table style='margin-bottom:0'>
  <tr><td colspan='2'><span class='lbl'>Vorname/Name:</span><span class='val'>{Enc(anspruchsberechtigter)}</span></td></tr>
  <tr>
    <td style='width:55%'><span class='lbl'>Straße/Haus-Nr.:</span><span class='val'>{Enc(_mitglied.Strasse)}</span></td>
    <td><span class='lbl'>PLZ/Ort:</span><span class='val'>{Enc(_mitglied.Plz)} {Enc(_mitglied.Ort)}</span></td>
  </tr>
  <tr>
    <td><span class='lbl'>Telefon-Nr.:</span><span class='val'>{Enc(_mitglied.Telefon)}</span></td>
    <td><span class='lbl'>E-Mail:</span><span class='val'>{Enc(_mitglied.Email)}</span></td>
  </tr>
</table>

<div class='section-label' style='margin-top:8px'>Mitgliedschaft:</div>
<div class='section-sub'>Beitragszahlung bis zum 5. des Kalendermonats im Voraus. Alle Beiträge inkl. MwSt.</div>

<div class='tarif-outer'>
  <div class='tarif-left'>
    <div class='tarif-head'>Kinder/Jugendliche bis zur Vollendung des 15. Lebensjahrs</div>
    {kindTarifHtml}
  </div>
  <div class='tarif-right'>
    <div class='tarif-head'>Erwachsene</div>
    {erwTarifHtml}
  </div>
</div>

<div class='aufnahme-row'>
  <div class='aufnahme-left'>
    <strong>Aufnahmegebühr (einmalig): {Enc(_profil.Anmeldegebuehr)} €</strong><br>
    inkl. Vereins-T-Shirt<br><br>
    T-Shirt Größe: <strong>{Enc(_mitglied.Tshirt)}</strong>
  </div>
  <div class='aufnahme-right'>
    <strong>Bankverbindung:</strong><br>
    Kontoinhaber: {Enc(_profil.Inhaber)}<br>
    IBAN: {Enc(_profil.Iban)} &nbsp; BIC: {Enc(_profil.Bic)}<br>
    Bank: {Enc(_profil.Bank)}<br>
    Verwendungszweck: {Enc(_profil.Verwendungszweck)}<br>
    <strong style='color:#8b0000'>Erste Überweisung: {ersteUeberweisung:F2} €</strong> (1. Monatsbeitrag + Aufnahmegebühr {Enc(_profil.Anmeldegebuehr)} €)
  </div>
</div>

<div class='beitrag-box'>
  <div><strong>MONATLICHER BEITRAG:</strong><br>
  <span style='font-size:7pt;color:#555'>Gesamtlaufzeit: {Enc(_mitglied.VLaufzeit)} Monate &nbsp;·&nbsp; Vertragsende: {ende} &nbsp;·&nbsp; Danach monatlich kündbar (4 Wochen Frist)</span></div>
  <div class='beitrag-betrag'>{preisMonat:F2} €</div>
</div>

<div class='foto-box'>
  <strong>§ 11 Foto- und Videoaufnahmen:</strong>&nbsp;&nbsp;
  {checkJa} <strong>JA</strong> – ich stimme zu, dass Fotos/Videos auf der Internetseite und in sozialen Medien veröffentlicht werden.&nbsp;&nbsp;&nbsp;
  {checkNein} <strong>NEIN</strong> – ich stimme nicht zu.&nbsp;&nbsp;&nbsp;
  ☐ Datenschutz gelesen und akzeptiert*
</div>

{(!string.IsNullOrWhiteSpace(_profil.Datenschutz) ? "<div style='border:1px solid #888;border-top:none;padding:4px 8px;font-size:7pt'><strong>Datenschutz:</strong> " + Enc(_profil.Datenschutz) + "</div>" : "")}

<div style='font-size:7.5pt;margin-top:6px'>
  Die Mitgliedsbeiträge und umseitigen Geschäftsbedingungen habe ich zur Kenntnis genommen, akzeptiere diese und möchte Mitglied werden.
</div>

<div class='sig-row' style='margin-top:12px'>
  <div class='sig-cell'><div class='sig-line'></div>Ort, Datum</div>
  <div class='sig-cell'><div class='sig-line'></div>Unterschrift Mitglied{(istKind ? " / Erziehungsberechtigte/r" : "")}</div>
  <div class='sig-cell'><div class='sig-line'></div>Aufnahmebestätigung</div>
</div>

</div><!-- /Seite 1 -->

<!-- SEITE 2 — AGB -->
<div class='page'>
<div style='text-align:right;font-size:7pt;color:#555;margin-bottom:6px'>
  {Enc(_profil.Schulname)} &nbsp;·&nbsp; {beginn} &nbsp;·&nbsp; {vertragNr} &nbsp;·&nbsp; Unterschrift Mitglied: ___________________
</div>

<div class='agb-title'>Vertragsbedingungen</div>
<div class='agb-sub'>Allgemeine Geschäftsbedingungen der {Enc(_profil.Schulname)} (Stand {DateTime.Now.Year})</div>

<div class='agb-cols'>
{agbText}
</div>

<div class='sig-row' style='margin-top:20px'>
  <div class='sig-cell'><div class='sig-line'></div>Ort, Datum</div>
  <div class='sig-cell'><div class='sig-line'></div>Unterschrift Mitglied{(istKind ? " / Erziehungsberechtigte/r" : "")}</div>
  <div class='sig-cell'><div class='sig-line'></div>Aufnahmebestätigung</div>
</div>
</div><!-- /Seite 2 -->

<div class='print-btn'>
  <button onclick='window.print()'>🖨 Drucken</button>
  <button style='background:#555' onclick='window.close()'>✕ Schließen</button>
</div>
</body>
</html>";
    }

    /// <summary>
    /// Treats null as empty, so every nullable member or profile field can be inserted directly.
    /// The HTML encoding also covers the quotes used by attribute values.
    /// </summary>
    private static string Enc(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>
    /// Fixed German terms, used only when the profile holds no terms of its own. The text is
    /// already markup and is therefore inserted without encoding.
    /// </summary>
    private string AgbStandard()
    {
        return @"
<h4>§ 1 Mitgliedschaft</h4>
<p>Diese Allgemeinen Geschäfts- und Vertragsbedingungen sind Bestandteil des Vertrages und gelten für alle Verträge zwischen der Schule und seinen Mitgliedern. Die Rechte aus der Mitgliedschaft sind nicht übertragbar. Das Mitglied bestätigt mit seiner Unterschrift (bei Minderjährigen die Unterschrift eines Erziehungsberechtigten), sportgesund zu sein und an den von der Schule für ihn angebotenen Kursen gesundheitlich uneingeschränkt teilnehmen zu können.</p>
<h4>§ 2 Rechte und Pflichten</h4>
<p>Das Mitglied ist berechtigt, die vom Trainer benannten Kurse, welche seinem Alter und Leistungsstand entsprechen, während der dafür vorgesehenen Öffnungszeiten in Anspruch zu nehmen. Änderungen der Kurse und Kurszeiten behält sich die Schule vor.</p>
<h4>§ 3 Kursnutzung</h4>
<p>Das Mitglied ist berechtigt, die vom Trainer benannten Kurse, welche seinem Alter und Leistungsstand entsprechen, während der dafür vorgesehenen Öffnungszeiten in Anspruch zu nehmen. Änderungen der Kurse und Kurszeiten behält sich die Schule vor.</p>
<h4>§ 4 Vertragsdauer und Kündigung</h4>
<p>Die Vertragslaufzeit beginnt mit Vertragsunterzeichnung. Der Vertrag verlängert sich jeweils um 1 Monat, wenn nicht drei Monate vor Ablauf der Vertragsdauer eine Kündigung ausgesprochen wird. Jede Kündigung hat schriftlich zu erfolgen.</p>
<h4>§ 5 Zahlung</h4>
<p>Die monatlichen Beiträge werden jeweils im Voraus zum 5ten eines jeden Kalendermonats fällig und per Dauerauftrag vom Mitglied überwiesen, soweit vertraglich nichts anderes vereinbart ist. Gerät das Mitglied mit der Zahlung von zwei Monatsbeiträgen in Verzug, so ist die Schule berechtigt, den Vertrag außerordentlich aus wichtigem Grund zu kündigen. In diesem Fall wird der gesamte vereinbarte Restbetrag sofort zur Zahlung fällig. Die Schule ist berechtigt, Schadensersatz nach Maßgabe der gesetzlichen Bestimmungen zu verlangen. Für jede Mahnung wird eine Kostenpauschale von € 10,00 berechnet.</p>
<h4>§ 6 Nichtteilnahme</h4>
<p>Das Mitglied hat die vereinbarte Vergütung grundsätzlich auch bei Nichtinanspruchnahme bzw. Nichtteilnahme zu zahlen. Bei Krankheit oder bei Schwangerschaft kann nach Vorlage eines fachärztlichen Attestes der Vertrag für die entsprechende Dauer ruhend gestellt werden. In diesem Fall verlängert sich die Dauer des Vertrages um die Ausfallzeit. Bei einem ärztlich attestierten dauerhaften Trainingsverbot hat das Mitglied das Recht zur außerordentlichen Kündigung. Die Schule ist berechtigt, den Mitgliedsbeitrag zum Monatsersten durch Erklärung in Textform gemäß § 126 b BGB neu festzusetzen, wenn sich die gesetzliche Umsatzsteuer erhöht oder ermäßigt.</p>
<h4>§ 7 Adressänderung</h4>
<p>Änderungen der Anschrift, des Namens und Kontaktinformationen sind der Schule unverzüglich bekanntzugeben. Kosten zur Adressermittlung sind von dem Mitglied zu tragen, wenn das Mitglied versäumt seiner Mitteilungspflicht nachzukommen.</p>
<h4>§ 8 Höhere Gewalt</h4>
<p>Wird es der Schule aus Gründen höherer Gewalt unmöglich, bestimmte Leistungen zu erbringen, so hat das Mitglied keinen Anspruch auf Schadensersatz bzw. auf Ersatzstunden. Höhere Gewalt liegt vor, sobald ein betriebsfremdes, von außen durch Naturkräfte oder durch Handlungen Dritter herbeigeführtes Ereignis eintritt, das auch durch den Einsatz äußerster Sorgfalt seitens der Schule nicht verhindert werden kann (z.B. Streiks, Stromausfälle, Wetterumstände).</p>
<h4>§ 9 Haftung</h4>
<p>Für sonstige Schäden, wie die Verletzung von Leben, Körper, Gesundheit (§ 309 Nr. 7b BGB) haftet die Schule nur bei Vorsatz oder grober Fahrlässigkeit, bei Vorsatz oder grober Fahrlässigkeit ihrer gesetzlichen Vertreter oder Erfüllungsgehilfen.</p>
<h4>§ 10 Feiertage und Ferien</h4>
<p>Die Schule ist an gesetzlichen Feiertagen in Nordrhein-Westfalen geschlossen. Während der gesetzlichen Ferienzeiten gilt ein reduzierter Wochenstundenplan gem. aktuellem Aushang. Der Vertrag kann während der gesetzlichen Sommerferien für einen Zeitraum von bis zu zwei Wochen und während der gesetzlichen Oster-, Herbst- und Weihnachtsferien für einen Zeitraum von bis zu einer Woche unterbrochen werden; in diesen Zeiträumen findet kein Training statt. Während der Ausfallzeit besteht die Verpflichtung des Mitglieds zur Zahlung des Beitrages fort.</p>
<h4>§ 11 Techniken</h4>
<p>Mit seiner Unterschrift versichert das Mitglied, dass es die in den Kursen erlernten Techniken ausschließlich bei den Trainingskursen oder im Sinne des Notwehrrechts einsetzen wird.</p>
<h4>§ 12 Außerordentliche Kündigung</h4>
<p>Bei einem schwerwiegenden Verstoß des Mitglieds gegen diesen Vertrag steht der Schule ein außerordentliches Kündigungsrecht oder wahlweise das Recht, das Mitglied vorübergehend zu suspendieren, zu. Schadenersatzansprüche seitens der Schule bleiben hiervon unberührt. Ein schwerwiegender Verstoß liegt insbesondere vor in folgenden Fällen: Strafbare Handlungen des Mitglieds wie beispielsweise Sachbeschädigungen oder Körperverletzungen; wiederholte oder schwerwiegende Verstöße gegen die Hausordnung oder die Weisungen des Personals. Vertragswidriges Verhalten des Mitgliedes befreit nicht von der Verpflichtung, die Mitgliedsbeiträge für die gesamte Vertragsdauer zu zahlen.</p>
<h4>§ 13 Datenschutz</h4>
<p>Die Schule verarbeitet und nutzt personenbezogene Daten des Mitglieds (einschließlich seines Fotos) selbst oder durch weisungsgebundene Dritte, soweit dies der Zweckbestimmung des Vertragsverhältnisses dient. Der Nutzung persönlicher Daten kann das Mitglied jederzeit schriftlich widersprechen.</p>
<h4>§ 14 Hausordnung</h4>
<p>Die Haus-Benutzungsordnung in der jeweils aktuellen Fassung, die in der Kampfkunstschule aushängt, ist Vertragsbestandteil und für alle Mitglieder verbindlich.</p>
<h4>§ 15 Außerordentliche Kündigung (gesetzlich)</h4>
<p>Einem Mitglied nach dem Gesetz zustehendes Recht zur außerordentlichen Kündigung bleibt von den vorstehenden Regelungen unberührt.</p>
<h4>§ 16 Nebenabreden und AGB-Änderungen</h4>
<p>Mündliche Nebenabreden bestehen nicht. Die Schule ist berechtigt, diese Allgemeinen Geschäftsbedingungen mit Wirkung für die Zukunft zu ändern. Die Schule wird das Mitglied über Änderungen in Kenntnis setzen, dem Mitglied Gelegenheit geben, den Änderungen innerhalb einer angemessenen Frist zu widersprechen und besonders darauf hinweisen, dass die Änderungen bei Ausbleiben eines Widerspruchs wirksam werden. Sollten einzelne Bestimmungen unwirksam sein, bleibt die Wirksamkeit des Vertrages im Übrigen unberührt.</p>
<h4>§ 17 Datenschutzerklärung</h4>
<p>Die Datenschutzerklärung der Schule finden Sie unter folgendem Link: http://kampfkunstschule.example/datenschutz-01.html</p>";
    }

    private void BtnDrucken_Click(object sender, RoutedEventArgs e) { /* Browser-Druck aktiv */ }
    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog and reports true to the caller.
    /// </summary>
    private void BtnSchliessen_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
