/*
 * Writes an invoice or quote as a plain HTML page into the temp folder and opens it in the default
 * browser, where its own button prints it; the school's data come from the Schulprofil. Every
 * inserted text is HTML-encoded.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace SifuOrga;

public static class RechnungDruck
{
    /// <summary>
    /// German culture for every number on the page. Eur with "N2" turns 1234.5 into "1.234,50 €",
    /// and Menge and MwSt use decimal commas.
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");

    /// <summary>
    /// The school profile is read again on each call, so edits to it show on the next print. Each
    /// call writes a new file and writes nothing to the database.
    /// </summary>
    public static void DruckenImBrowser(Rechnung r)
    {
        var (schule, inhaber, strasse, plz, ort, tel, mail, web, logo, stnr, ustId, bank, iban, bic) = DatenbankService.SchulprofilLaden();
        // Only the exact text "Angebot" changes the date label to "Gültig bis". Any other Typ,
        // including other casing, prints "Fällig am".
        bool angebot = r.Typ == "Angebot";

        var pos = new StringBuilder();
        // Positions are numbered from 1 in list order, because ++i runs before the value is used.
        // The numbers have no link to any stored position id.
        int i = 0;
        // With "G", whole numbers print without decimals: Menge 2 gives "2", 1.5 gives "1,5", and
        // 19 gives "19 %". Gesamtpreis is printed as stored, not computed from Menge times
        // Einzelpreis.
        foreach (var p in r.Positionen)
            pos.Append($"<tr><td>{++i}</td><td>{Enc(p.Bezeichnung)}</td><td class='r'>{p.Menge.ToString("G", De)}</td><td class='r'>{Eur(p.Einzelpreis)}</td><td class='r'>{p.MwstProzent.ToString("G", De)} %</td><td class='r'>{Eur(p.Gesamtpreis)}</td></tr>");

        // Like the contract print: the logo only when the stored file exists.
        string logoHtml = !string.IsNullOrEmpty(logo) && File.Exists(logo)
            ? $"<img src='file:///{Enc(logo.Replace("\\", "/"))}' style='height:60px'><br>" : "";

        // Braces in the CSS are doubled so the interpolated string keeps them as literal text. An
        // empty FaelligAm drops the second date and its label. Netto, MwstBetrag and Brutto are
        // printed as stored on the Rechnung, not summed from the rows.
        string html = $@"<!DOCTYPE html>
<html lang='de'>
<head>
<meta charset='UTF-8'>
<title>{Enc(r.Typ)} {Enc(r.RechnungsNr)}</title>
<style>
  @page {{ size: A4 portrait; margin: 15mm }}
  body {{ font-family: Arial, Helvetica, sans-serif; font-size: 10pt; color: #111 }}
  .kopf {{ display: flex; justify-content: space-between; margin-bottom: 30px }}
  h1 {{ font-size: 18pt; margin: 20px 0 4px }}
  table {{ width: 100%; border-collapse: collapse; margin-top: 16px }}
  th, td {{ border-bottom: 1px solid #bbb; padding: 4px 6px; text-align: left }}
  .r {{ text-align: right }}
  .summe td {{ border: none }}
  .fuss {{ margin-top: 40px; font-size: 8.5pt; color: #444; border-top: 1px solid #bbb; padding-top: 6px }}
  .print-btn {{ margin: 20px; text-align: center }}
  @media print {{ .print-btn {{ display: none }} }}
</style>
</head>
<body>
<div class='kopf'>
  <div>{logoHtml}<strong>{Enc(schule)}</strong><br>{Enc(inhaber)}<br>{Enc(strasse)}<br>{Enc(plz)} {Enc(ort)}</div>
  <div class='r'>Tel.: {Enc(tel)}<br>{Enc(mail)}<br>{Enc(web)}</div>
</div>
<div style='white-space:pre-line'>{Enc(r.EmpfaengerName)}
{Enc(r.EmpfaengerAdresse)}</div>
<h1>{Enc(r.Typ)}</h1>
<div>Nr.: {Enc(r.RechnungsNr)} &nbsp; Datum: {Enc(Dat(r.Datum))}{(r.FaelligAm != "" ? $" &nbsp; {(angebot ? "Gültig bis" : "Fällig am")}: {Enc(Dat(r.FaelligAm))}" : "")}</div>
<table>
  <tr><th>Pos.</th><th>Bezeichnung</th><th class='r'>Menge</th><th class='r'>Einzelpreis</th><th class='r'>MwSt</th><th class='r'>Gesamt netto</th></tr>
  {pos}
  <tr class='summe'><td colspan='5' class='r'>Netto</td><td class='r'>{Eur(r.Netto)}</td></tr>
  <tr class='summe'><td colspan='5' class='r'>MwSt</td><td class='r'>{Eur(r.MwstBetrag)}</td></tr>
  <tr class='summe'><td colspan='5' class='r'><strong>Gesamt brutto</strong></td><td class='r'><strong>{Eur(r.Brutto)}</strong></td></tr>
</table>
<p style='white-space:pre-line'>{Enc(r.Anmerkungen)}</p>
<div class='fuss'>{Enc(schule)} · Steuernr.: {Enc(stnr)} · USt-IdNr.: {Enc(ustId)}<br>Bank: {Enc(bank)} · IBAN: {Enc(iban)} · BIC: {Enc(bic)}</div>
<div class='print-btn'><button onclick='window.print()'>Drucken</button></div>
</body>
</html>";

        // Same approach as the contract print: a unique temp file, opened by the shell.
        string pfad = Path.Combine(Path.GetTempPath(), $"rechnung_{r.Id}_{DateTime.Now.Ticks}.html");
        // Id plus Ticks in the name keeps a repeated print from overwriting a file the browser may
        // still hold open. UTF-8 matches the page's meta charset, so € and umlauts show correctly.
        File.WriteAllText(pfad, html, Encoding.UTF8);
        // UseShellExecute is needed so the .html path opens in the default program instead of
        // being run as an executable. On .NET Core it defaults to false.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true });
    }

    /// <summary>
    /// A null field prints as empty text. Characters such as &lt;, &gt; and &amp; are escaped, so
    /// names and notes cannot break the markup.
    /// </summary>
    private static string Enc(string? text) => WebUtility.HtmlEncode(text ?? "");
    private static string Eur(double v) => v.ToString("N2", De) + " €";

    /// <summary>Stored dates are yyyy-MM-dd; other text is shown as it is.</summary>
    internal static string Dat(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd.MM.yyyy") : s;
}
