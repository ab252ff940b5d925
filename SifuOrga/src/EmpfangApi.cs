/*
 * Serves a reception device's member-contract features over HTTP and through a UI service. The GET
 * route takes a session token from a header or the query string, loads one member and the school
 * profile row with Id 1, and returns a two-page printable HTML contract built by
 * VertragHtmlGenerieren. EmpfangDienst implements the UI interface mostly by passing calls on to
 * other services: login, version, active tariffs as DTOs and contract terms text. Its member
 * creation runs in a fixed order: it writes the photo under a temporary name, saves the member to
 * get its id, then renames the photo and saves again. Each class keeps its own default terms text,
 * used when the profile has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public static class EmpfangApi
    {
        /// <summary>
        /// Registers the single contract route on the given application; nothing else here adds
        /// endpoints.
        /// </summary>
        public static void MapRoutes(WebApplication app)
        {
            // The id path segment is bound to the int parameter, and the token is checked before
            // any database work.
            app.MapGet("/api/empfang/vertrag/{id}", (HttpContext ctx, int id) =>
            {
                // Auth
                string token = ctx.Request.Headers["X-Token"].ToString();
                // The X-Token header wins; the query parameter is read only when the header is
                // missing or empty, so a plain link can still carry the token.
                if (string.IsNullOrEmpty(token))
                    token = ctx.Request.Query["token"].ToString();
                // A failed session check returns plain text through Results.Content, which uses
                // status 200, not an HTTP error code.
                if (!TrainerboardApi.SessionGueltig(token))
                    return Results.Content("Nicht angemeldet", "text/plain");

                // Any exception from loading or generating is also returned as a plain-text
                // message with status 200.
                try
                {
                    // Mitglied laden
                    var m = DatenbankService.MitgliederLaden("", "Alle", "Alle")
                        .FirstOrDefault(x => x.Id == id);
                    if (m == null)
                        return Results.Content("Mitglied nicht gefunden", "text/plain");

                    // Schulprofil laden
                    var p = new MitgliedVertragDruckWindow.Schulprofil();
                    using var conn = new SqliteConnection(
                        "Data Source=" + DatenbankService.DbPfad);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // The column order here must match the reader indexes 0–13 below. COALESCE
                    // already supplies the "25,00" fee and empty texts, so the IsDBNull checks on
                    // columns 10–13 are a second guard.
                    cmd.CommandText = @"SELECT Schulname, Inhaber, Strasse, Plz, Ort,
                        Telefon, Email, Iban, Bic, Bank,
                        COALESCE(Anmeldegebuehr,'25,00'),
                        COALESCE(Agb,''), COALESCE(Datenschutz,''),
                        COALESCE(Verwendungszweck,'')
                        FROM Schulprofil WHERE Id=1";
                    using var rd = cmd.ExecuteReader();
                    // Only the first row is read; Id=1 selects at most one row.
                    if (rd.Read())
                    {
                        p.Schulname      = rd.IsDBNull(0) ? "" : rd.GetString(0);
                        p.Inhaber        = rd.IsDBNull(1) ? "" : rd.GetString(1);
                        p.Strasse        = rd.IsDBNull(2) ? "" : rd.GetString(2);
                        p.Plz            = rd.IsDBNull(3) ? "" : rd.GetString(3);
                        p.Ort            = rd.IsDBNull(4) ? "" : rd.GetString(4);
                        p.Telefon        = rd.IsDBNull(5) ? "" : rd.GetString(5);
                        p.Email          = rd.IsDBNull(6) ? "" : rd.GetString(6);
                        p.Iban           = rd.IsDBNull(7) ? "" : rd.GetString(7);
                        p.Bic            = rd.IsDBNull(8) ? "" : rd.GetString(8);
                        p.Bank           = rd.IsDBNull(9) ? "" : rd.GetString(9);
                        // The fee stays a string with a comma decimal; it is parsed to a number
                        // only in the generator.
                        p.Anmeldegebuehr = rd.IsDBNull(10)? "25,00" : rd.GetString(10);
                        p.Agb            = rd.IsDBNull(11)? "" : rd.GetString(11);
                        p.Datenschutz    = rd.IsDBNull(12)? "" : rd.GetString(12);
                        p.Verwendungszweck=rd.IsDBNull(13)? "" : rd.GetString(13);
                    }

                    // The connection and reader are disposed at the end of the try block, after
                    // the HTML has been built.
                    string html = VertragHtmlGenerieren(m, p);
                    return Results.Content(html, "text/html; charset=utf-8");
                }
                catch (Exception ex)
                {
                    return Results.Content("Fehler: " + ex.Message, "text/plain");
                }
            });
        }

        // ── HTML-Generator für Empfangsgerät ──
        private static string Enc(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");
        /// <summary>
        /// Trims and lowercases the type, so " Kids " matches; null becomes "" and counts as an
        /// adult tariff.
        /// </summary>
        static bool IstKindTarifTyp(string typ) {
            string t = (typ ?? "").ToLowerInvariant().Trim();
            return t == "kind" || t == "kids" || t == "kinder";
        }
        /// <summary>
        /// Builds the whole document as one string: page one is the contract form, page two is the
        /// terms. Tariffs are read from the database on each call.
        /// </summary>
        public static string VertragHtmlGenerieren(
            Mitglied m, MitgliedVertragDruckWindow.Schulprofil p)
        {
            // Exact, case-sensitive match on "kind". It decides the guardian name, the minor
            // label, the signature caption and which tariff column can be ticked.
            bool istKind = m.Typ == "kind";
            // Id 7 gives "V-0007-" followed by the current year; ids above 9999 simply get more
            // digits.
            string vNr   = $"V-{m.Id:D4}-{DateTime.Now.Year}";
            // Parses with the current culture; a missing or unreadable start date falls back to
            // today.
            DateTime beginn = DateTime.TryParse(m.VBeginn, out var vd) ? vd : DateTime.Today;
            string datum  = beginn.ToString("dd.MM.yyyy");
            string geb    = DateTime.TryParse(m.Geburt, out var gd) ? gd.ToString("dd.MM.yyyy") : "";
            // A positive term is added as whole months, and AddMonths clamps to the month's end,
            // so 31 January plus 1 gives the last day of February. Zero, negative or non-numeric
            // terms show "–".
            string ende   = int.TryParse(m.VLaufzeit, out int lz) && lz > 0
                            ? beginn.AddMonths(lz).ToString("dd.MM.yyyy") : "–";
            // The comma becomes a dot and the text is parsed invariantly, so "49,90" becomes
            // 49.90. "1.234,50" turns into "1.234.50", fails, and leaves 0, as does null.
            double.TryParse(m.VPreis?.Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double preis);
            // Parsed the same way; with a price of 49.90 and a fee of 25,00 the first transfer sum
            // is 74.90.
            double.TryParse(p.Anmeldegebuehr.Replace(",","."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double aGeb);
            double summe = preis + aGeb;

            // Trim removes the separating space when one name part is empty; if both are empty the
            // holder is blank.
            string vertragnehmer = istKind
                ? (m.ErzVorname + " " + m.ErzNachname).Trim()
                : (m.Vorname   + " " + m.Nachname).Trim();

            // Only "erteilt" in any letter case ticks JA; null or any other value ticks NEIN.
            bool foto = m.FotoEinwilligung?.ToLower() == "erteilt";
            string fotoJa  = foto ? "☑" : "☐";
            string fotoNein= foto ? "☐" : "☑";

            // Tarife aus DB
            var alleTarife  = DatenbankService.TarifeLaden();
            // Inactive tariffs are dropped, and each active one lands in exactly one of the two
            // columns.
            var kindTarife = alleTarife.FindAll(t =>  IstKindTarifTyp(t.Typ) && t.Aktiv);
            var erwTarife  = alleTarife.FindAll(t => !IstKindTarifTyp(t.Typ) && t.Aktiv);

            // Tarif-Zeilen
            string kindT = ""; foreach (var t in kindTarife) {
                // A row is ticked only in the member's own column, when the term equals VLaufzeit
                // and the price is within 0.01. A 12-month 49.90 tariff matches VLaufzeit "12"
                // with VPreis "49,90". Several matching tariffs would all be ticked.
                bool gewaehlt = istKind && t.Laufzeit == m.VLaufzeit &&
                          Math.Abs(t.Preis - preis) < 0.01;
                kindT += $"<div class='tarif-row'>{(gewaehlt?"☑":"☐")} {t.Laufzeit} Monate, {t.Preis:F2} €/mtl.</div>";
            }
            // Mirror of the child loop for adult tariffs, ticked only when the member is not
            // "kind".
            string erwT = ""; foreach (var t in erwTarife) {
                bool gewaehlt = !istKind && t.Laufzeit == m.VLaufzeit &&
                          Math.Abs(t.Preis - preis) < 0.01;
                erwT += $"<div class='tarif-row'>{(gewaehlt?"☑":"☐")} {t.Laufzeit} Monate, {t.Preis:F2} €/mtl.</div>";
            }

            // AGB
            string agbHtml = !string.IsNullOrWhiteSpace(p.Agb)
                ? "<p>" + p.Agb.Replace("\n", "</p><p>") + "</p>"
                : AgbStandard();

            // Verbatim interpolated string: CSS braces are doubled to stay literal, and attributes
            // use single quotes. Member fields pass through Enc, while profile fields and terms
            // are inserted as stored. The print buttons are hidden by the print media rule, and
            // the second page break is suppressed by last-child.
            return $@"<!DOCTYPE html>
<html lang='de'><head><meta charset='UTF-8'>
<title>Mitgliedsvertrag – {Enc(m.Vorname)} {Enc(m.Nachname)}</title>
<style>
  @page{{size:A4 portrait;margin:12mm}}
  *{{box-sizing:border-box;margin:0;padding:0}}
  body{{font-family:Arial,sans-serif;font-size:7.8pt;color:#111;background:#fff;line-height:1.3}}
  .page{{page-break-after:always;padding-bottom:2mm}}
  .page:last-child{{page-break-after:auto}}
  .hdr{{display:flex;justify-content:space-between;align-items:flex-start;margin-bottom:8px}}
  .hdr-addr{{font-size:7.8pt;line-height:1.6}}
  .hdr-titel{{text-align:right}}
  .hdr-titel h1{{font-size:20pt;font-weight:900;margin-bottom:2px}}
  .vnr{{font-size:7.5pt;color:#555}}
  .section-label{{font-size:8.5pt;font-weight:700;text-transform:uppercase;margin:7px 0 3px}}
  .section-sub{{font-size:7.5pt;color:#444;margin-bottom:4px}}
  table{{width:100%;border-collapse:collapse}}
  table td{{border:1px solid #888;padding:2px 5px;font-size:7.5pt;vertical-align:top}}
  .lbl{{font-size:7pt;color:#444;display:block;margin-bottom:1px}}
  .val{{font-size:9pt;font-weight:600;min-height:13px;display:block}}
  .tarif-outer{{display:flex;width:100%;border:1px solid #888;margin:3px 0 0}}
  .tarif-left{{width:50%;border-right:1px solid #888;padding:3px 6px}}
  .tarif-right{{width:50%;padding:3px 6px}}
  .tarif-head{{font-weight:700;font-size:7.5pt;margin-bottom:3px}}
  .tarif-row{{font-size:7.5pt;margin-bottom:2px}}
  .aufnahme-row{{display:flex;border:1px solid #888;border-top:none}}
  .aufnahme-left{{width:35%;border-right:1px solid #888;padding:3px 6px;font-size:7.5pt}}
  .aufnahme-right{{width:65%;padding:3px 6px;font-size:7.5pt}}
  .beitrag-box{{border:1px solid #888;border-top:none;padding:4px 8px;display:flex;justify-content:space-between;align-items:center}}
  .beitrag-betrag{{font-size:18pt;font-weight:900;color:#8b0000}}
  .foto-box{{border:1px solid #888;padding:4px 8px;margin-top:4px;font-size:7.5pt}}
  .sig-row{{display:flex;gap:10px;margin-top:10px}}
  .sig-cell{{flex:1;text-align:center;font-size:7.5pt}}
  .sig-line{{border-bottom:1px solid #333;height:24px;margin-bottom:2px}}
  .agb-title{{font-size:13pt;font-weight:700;text-transform:uppercase;margin-bottom:4px}}
  .agb-sub{{font-size:7pt;color:#555;margin-bottom:6px}}
  .agb-cols{{column-count:2;column-gap:10mm;font-size:7pt;line-height:1.5;text-align:justify}}
  .agb-cols h4{{font-size:7.5pt;font-weight:700;margin:6px 0 2px}}
  .agb-cols p{{margin-bottom:4px}}
  .print-btn{{display:flex;justify-content:center;gap:12px;margin:20px}}
  .print-btn button{{background:#8b0000;color:#fff;border:none;padding:9px 28px;font-size:10pt;font-weight:700;cursor:pointer;border-radius:2px}}
  .kind-label{{font-size:10pt;font-weight:900;text-transform:uppercase;margin-bottom:6px;color:#8b0000}}
  @media print{{.print-btn{{display:none}}}}
  *{{-webkit-print-color-adjust:exact!important;print-color-adjust:exact!important}}
</style></head><body>
<div class='page'>
<div class='hdr'>
  <div class='hdr-addr'><strong>{p.Schulname}</strong><br>{p.Strasse}<br>{p.Plz} {p.Ort}<br>Tel.: {p.Telefon}<br>{p.Email}</div>
  <div class='hdr-titel'><h1>MITGLIEDSVERTRAG</h1><div class='vnr'>Nr. {vNr} · Datum: <strong>{datum}</strong></div></div>
</div>
{(istKind ? "<div class='kind-label'>Minderjähriges Mitglied</div>" : "")}
<table style='margin-bottom:0'>
  <tr>
    <td style='width:65%'><span class='lbl'>Vorname/Name:</span><span class='val'>{Enc(m.Vorname)} {Enc(m.Nachname)}</span></td>
    <td style='width:35%'><span class='lbl'>Geburtsdatum:</span><span class='val'>{geb}</span></td>
  </tr>
</table>
<div class='section-label' style='margin-top:8px'>Vertragsnehmer / Gesetzlicher Vertreter</div>
<div class='section-sub'>(bei Minderjährigen)</div>
<table style='margin-bottom:0'>
  <tr><td colspan='2'><span class='lbl'>Vorname/Name:</span><span class='val'>{Enc(vertragnehmer)}</span></td></tr>
  <tr>
    <td style='width:55%'><span class='lbl'>Straße/Haus-Nr.:</span><span class='val'>{Enc(m.Strasse)}</span></td>
    <td><span class='lbl'>PLZ/Ort:</span><span class='val'>{Enc(m.Plz)} {Enc(m.Ort)}</span></td>
  </tr>
  <tr>
    <td><span class='lbl'>Telefon-Nr.:</span><span class='val'>{Enc(m.Telefon)}</span></td>
    <td><span class='lbl'>E-Mail:</span><span class='val'>{Enc(m.Email)}</span></td>
  </tr>
</table>
<div class='section-label' style='margin-top:8px'>Mitgliedschaft:</div>
<div class='section-sub'>Beitragszahlung bis zum 5. des Kalendermonats im Voraus. Alle Beiträge inkl. MwSt.</div>
<div class='tarif-outer'>
  <div class='tarif-left'><div class='tarif-head'>Kinder/Jugendliche</div>{kindT}</div>
  <div class='tarif-right'><div class='tarif-head'>Erwachsene</div>{erwT}</div>
</div>
<div class='aufnahme-row'>
  <div class='aufnahme-left'><strong>Aufnahmegebühr (einmalig): {p.Anmeldegebuehr} €</strong><br>inkl. Vereins-T-Shirt<br><br>T-Shirt Größe: <strong>{Enc(m.Tshirt)}</strong></div>
  <div class='aufnahme-right'><strong>Bankverbindung:</strong><br>Kontoinhaber: {p.Inhaber}<br>IBAN: {p.Iban} · BIC: {p.Bic}<br>Bank: {p.Bank}<br>Verwendungszweck: {p.Verwendungszweck}<br><strong style='color:#8b0000'>Erste Überweisung: {summe:F2} €</strong> (1. Monatsbeitrag + Aufnahmegebühr)</div>
</div>
<div class='beitrag-box'>
  <div><strong>MONATLICHER BEITRAG:</strong><br><span style='font-size:7pt;color:#555'>Laufzeit: {Enc(m.VLaufzeit)} Monate · Ende: {ende} · Danach monatlich kündbar (4 Wochen Frist)</span></div>
  <div class='beitrag-betrag'>{preis:F2} €</div>
</div>
<div class='foto-box'>
  {fotoJa} <strong>JA</strong> – Foto/Video-Einwilligung erteilt &nbsp;&nbsp;
  {fotoNein} <strong>NEIN</strong> – nicht erteilt &nbsp;&nbsp;
  ☐ Datenschutz gelesen*
</div>
{(!string.IsNullOrWhiteSpace(p.Datenschutz) ? $"<div style='border:1px solid #888;border-top:none;padding:4px 8px;font-size:7pt'><strong>Datenschutz:</strong> {p.Datenschutz}</div>" : "")}
<div style='font-size:7.5pt;margin-top:6px'>Die Mitgliedsbeiträge und umseitigen Geschäftsbedingungen habe ich zur Kenntnis genommen und möchte Mitglied werden.</div>
<div class='sig-row' style='margin-top:12px'>
  <div class='sig-cell'><div class='sig-line'></div>Ort, Datum</div>
  <div class='sig-cell'><div class='sig-line'></div>Unterschrift{(istKind?" / Erziehungsberechtigte/r":"")}</div>
  <div class='sig-cell'><div class='sig-line'></div>Aufnahmebestätigung</div>
</div>
</div>
<div class='page'>
<div style='text-align:right;font-size:7pt;color:#555;margin-bottom:6px'>{p.Schulname} · {datum} · {vNr} · Unterschrift: ___________________</div>
<div class='agb-title'>Vertragsbedingungen</div>
<div class='agb-sub'>Allgemeine Geschäftsbedingungen der {p.Schulname} (Stand {DateTime.Now.Year})</div>
<div class='agb-cols'>{agbHtml}</div>
<div class='sig-row' style='margin-top:20px'>
  <div class='sig-cell'><div class='sig-line'></div>Ort, Datum</div>
  <div class='sig-cell'><div class='sig-line'></div>Unterschrift{(istKind?" / Erziehungsberechtigte/r":"")}</div>
  <div class='sig-cell'><div class='sig-line'></div>Aufnahmebestätigung</div>
</div>
</div>
<div class='print-btn'>
  <button onclick='window.print()'>🖨 Drucken</button>
  <button style='background:#555' onclick='window.close()'>✕ Schließen</button>
</div>
</body></html>";
        }

        /// <summary>
        /// Default terms for the printed contract, used only when the profile's terms are blank;
        /// the section numbers are kept as written.
        /// </summary>
        static string AgbStandard() =>
            @"
<h4>§ 1 Mitgliedschaft</h4>
<p>Diese Allgemeinen Geschäfts- und Vertragsbedingungen sind Bestandteil des Vertrages und gelten für alle Verträge zwischen der Schule und seinen Mitgliedern. Die Rechte aus der Mitgliedschaft sind nicht übertragbar.</p>
<h4>§ 2 Rechte und Pflichten</h4>
<p>Das Mitglied ist berechtigt, die vom Trainer benannten Kurse während der dafür vorgesehenen Öffnungszeiten in Anspruch zu nehmen. Änderungen der Kurse und Kurszeiten behält sich die Schule vor.</p>
<h4>§ 4 Vertragsdauer und Kündigung</h4>
<p>Die Vertragslaufzeit beginnt mit Vertragsunterzeichnung. Der Vertrag verlängert sich jeweils um 1 Monat, wenn nicht drei Monate vor Ablauf eine Kündigung ausgesprochen wird. Jede Kündigung hat schriftlich zu erfolgen.</p>
<h4>§ 5 Zahlung</h4>
<p>Die monatlichen Beiträge werden jeweils im Voraus zum 5ten eines jeden Kalendermonats fällig und per Dauerauftrag überwiesen. Gerät das Mitglied mit der Zahlung von zwei Monatsbeiträgen in Verzug, ist die Schule berechtigt, den Vertrag außerordentlich zu kündigen.</p>
<h4>§ 6 Nichtteilnahme</h4>
<p>Das Mitglied hat die vereinbarte Vergütung grundsätzlich auch bei Nichtteilnahme zu zahlen. Bei Krankheit kann nach Vorlage eines Attestes der Vertrag ruhend gestellt werden.</p>
<h4>§ 8 Höhere Gewalt</h4>
<p>Wird es der Schule aus Gründen höherer Gewalt unmöglich, bestimmte Leistungen zu erbringen, hat das Mitglied keinen Anspruch auf Schadensersatz.</p>
<h4>§ 9 Haftung</h4>
<p>Für sonstige Schäden haftet die Schule nur bei Vorsatz oder grober Fahrlässigkeit.</p>
<h4>§ 10 Feiertage und Ferien</h4>
<p>Die Schule ist an gesetzlichen Feiertagen in Nordrhein-Westfalen geschlossen. Während der Ferienzeiten gilt ein reduzierter Wochenstundenplan.</p>
<h4>§ 12 Außerordentliche Kündigung</h4>
<p>Bei einem schwerwiegenden Verstoß des Mitglieds gegen diesen Vertrag steht der Schule ein außerordentliches Kündigungsrecht zu.</p>
<h4>§ 13 Datenschutz</h4>
<p>Die Schule verarbeitet personenbezogene Daten des Mitglieds soweit dies der Zweckbestimmung des Vertragsverhältnisses dient. Der Nutzung kann das Mitglied jederzeit schriftlich widersprechen.</p>
<h4>§ 14 Hausordnung</h4>
<p>Die Haus-Benutzungsordnung in der jeweils aktuellen Fassung ist Vertragsbestandteil und für alle Mitglieder verbindlich.</p>
<h4>§ 16 Nebenabreden</h4>
<p>Mündliche Nebenabreden bestehen nicht. Sollten einzelne Bestimmungen unwirksam sein, bleibt die Wirksamkeit des Vertrages im Übrigen unberührt.</p>";
    }

    /// <summary>
    /// Implements the reception UI interface by calling the trainer board, update, database and
    /// postcode services.
    /// </summary>
    public class EmpfangDienst : SifuOrga.BlazorUI.IEmpfangDienst
    {
        /// <summary>
        /// The token comes straight from DirektAnmelden and is the kind the contract route checks.
        /// </summary>
        public bool Anmelden(string benutzername, string passwort, out string token)
        {
            return TrainerboardApi.DirektAnmelden(benutzername, passwort, out token);
        }
        public string AktuelleVersion() => UpdateService.AktuelleVersion;
        /// <summary>
        /// Returns only active tariffs, mapped field by field to the DTO.
        /// </summary>
        public System.Collections.Generic.List<SifuOrga.BlazorUI.TarifDto> TarifeLaden()
        {
            try
            {
                var tarife = DatenbankService.TarifeLaden().Where(t => t.Aktiv)
                    .Select(t => new SifuOrga.BlazorUI.TarifDto(t.Id, t.Bezeichnung, t.Typ, t.Laufzeit, t.Preis, t.Aktiv))
                    .ToList();
                // Any failure yields an empty list, so callers see the same result for an error as
                // for no tariffs.
                return tarife;
            }
            catch { return new(); }
        }
        public string OrtFuerPlz(string plz) => PlzService.OrtFuerPlz(plz);
        /// <summary>
        /// Unlike the contract page, line breaks become &lt;br&gt; here, not paragraphs.
        /// ExecuteScalar finding no row gives null, which falls back to this class's shorter
        /// default.
        /// </summary>
        public string AgbLaden()
        {
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COALESCE(Agb,'') FROM Schulprofil WHERE Id=1";
                var agb = cmd.ExecuteScalar() as string;
                return string.IsNullOrWhiteSpace(agb) ? AgbStandard() : agb.Replace("\n", "<br>");
            }
            catch { return AgbStandard(); }
        }
        /// <summary>
        /// Returns the new member id. A failed photo write is swallowed and the member is created
        /// without a photo; a licence-limit error is rethrown as InvalidOperationException with the
        /// same message.
        /// </summary>
        public int MitgliedAnlegen(SifuOrga.BlazorUI.NeuesMitgliedDto d, byte[] fotoBytes)
        {
            // Foto temporär im Foto-Ordner speichern
            string fotoPfad = "";
            if (fotoBytes != null && fotoBytes.Length > 0)
            {
                try
                {
                    // Creates the photo folder when it does not exist, so the first upload also
                    // works.
                    string fotosDir = AppConfig.Instanz.AktiverFotoPfad;
                    if (!System.IO.Directory.Exists(fotosDir))
                        System.IO.Directory.CreateDirectory(fotosDir);
                    // The temporary name "neu_" plus the current tick count is used only until the
                    // id is known.
                    long t = DateTime.Now.Ticks;
                    fotoPfad = System.IO.Path.Combine(fotosDir, $"neu_{t}.jpg");
                    System.IO.File.WriteAllBytes(fotoPfad, fotoBytes);
                }
                catch { fotoPfad = ""; }
            }

            // Mitglied anlegen und ID danach bekommen
            var m = new Mitglied {
                Vorname  = d.Vorname,  Nachname = d.Nachname,
                Geburt   = d.Geburt,   Typ      = d.Typ,
                Strasse  = d.Strasse,  Plz      = d.Plz,
                Ort      = d.Ort,      Telefon  = d.Telefon,
                Email    = d.Email,    Status   = "aktiv", Grad = "",
                VBeginn  = d.VBeginn,  VLaufzeit= d.VLaufzeit,
                VPreis   = d.VPreis,   Tshirt   = d.Tshirt,
                ErzVorname  = d.ErzVorname, ErzNachname = d.ErzNachname,
                ErzTelefon  = d.ErzTelefon, ErzEmail    = d.ErzEmail,
                FotoEinwilligung = d.FotoEinwilligung,
                FotoPfad = System.IO.Path.GetFileName(fotoPfad)
            };
            int newId;
            // Any other exception propagates unchanged; in that case the photo written above stays
            // under its temporary name.
            try { newId = DatenbankService.MitgliedSpeichern(m); }
            catch (LizenzLimitException lle) {
                throw new InvalidOperationException(lle.Message);
            }

            // Foto umbenennen zu {ID}_{Name}_{Vorname}.jpg
            if (!string.IsNullOrEmpty(fotoPfad) && System.IO.File.Exists(fotoPfad))
            {
                try
                {
                    string dir    = System.IO.Path.GetDirectoryName(fotoPfad);
                    string zielpfad = System.IO.Path.Combine(dir,
                        $"{newId}_{DateinamenTeil(d.Nachname)}_{DateinamenTeil(d.Vorname)}.jpg");
                    System.IO.File.Move(fotoPfad, zielpfad, true);
                    // The id is set only now, so this second save targets the row just created and
                    // records the final file name.
                    m.Id = newId; m.FotoPfad = System.IO.Path.GetFileName(zielpfad);
                    DatenbankService.MitgliedSpeichern(m); // aktualisiert FotoPfad
                }
                catch { /* umbenennen optional – Foto bleibt unter dem temporären Namen */ }
            }

            return newId;
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names with '_', so "A/B" becomes
        /// "A_B"; null gives an empty part.
        /// </summary>
        private static string DateinamenTeil(string s)
        {
            var ungueltig = System.IO.Path.GetInvalidFileNameChars();
            return new string((s ?? "").Select(c => Array.IndexOf(ungueltig, c) >= 0 ? '_' : c).ToArray());
        }

        /// <summary>
        /// Shorter default than EmpfangApi's, since each class keeps its own private copy; the UI
        /// and the printed contract can therefore show different default terms.
        /// </summary>
        static string AgbStandard() =>
            "<h4>§ 1 Mitgliedschaft</h4><p>Diese AGB sind Bestandteil des Vertrages und gelten für alle Verträge.</p>" +
            "<h4>§ 4 Vertragsdauer und Kündigung</h4><p>Die Vertragslaufzeit beginnt mit Vertragsunterzeichnung. Kündigung schriftlich.</p>" +
            "<h4>§ 5 Zahlung</h4><p>Beiträge werden zum 5. des Kalendermonats im Voraus fällig.</p>" +
            "<h4>§ 6 Nichtteilnahme</h4><p>Beitrag auch bei Nichtteilnahme zu zahlen. Bei Krankheit Attest erforderlich.</p>" +
            "<h4>§ 13 Datenschutz</h4><p>Personenbezogene Daten werden nur zweckgebunden verarbeitet.</p>" +
            "<h4>§ 16 Nebenabreden</h4><p>Mündliche Nebenabreden bestehen nicht.</p>";
    }
}
