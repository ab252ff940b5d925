/*
 * Builds printable HTML certificate pages from a per-type layout kept in the SQLite table
 * UrkundenLayout. Laden reads one row per type and fills any missing value from Standard. Css
 * turns the positions into absolutely positioned CSS and leaves a marker where the service inserts
 * the template's background style. UrkundenService renders one page per member with SeiteErstellen
 * and wraps the pages as a single document or a batch. UrkundeErgaenzen appends a page to the
 * day's Kinder.html or Erwachsene.html and logs a SammelmappenEintrag row, which
 * SammelmappenListeLaden counts per day. Each table is created on demand before it is first read
 * or written.
 */
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

/// <summary>
/// Mutable layout settings for one certificate type. Every *Top value is in millimetres from the
/// top edge of the page, the *Groesse values are font sizes in points, and each *An flag decides
/// whether SeiteErstellen emits that section at all.
/// </summary>
public class UrkundenLayout
{
    public string  Typ             { get; set; } = "erw"; // "kind" ist A5 (148 × 210 mm), alles andere A4 (210 × 297 mm)
    /// <summary>
    /// Page size follows Typ alone, and only "kind" gives A5. Typ is also the row key that Laden
    /// and Speichern use.
    /// </summary>
    public double  SeiteBreite     => Typ == "kind" ? 148 : 210;
    public double  SeiteHoehe      => Typ == "kind" ? 210 : 297;
    /// <summary>
    /// EmblemHoehe is the image height in millimetres. The emblem has no on/off flag, so
    /// SeiteErstellen always emits it.
    /// </summary>
    public double  EmblemTop       { get; set; }
    public double  EmblemHoehe     { get; set; }
    public double  NameTop         { get; set; }
    public double  NameGroesse     { get; set; }
    public bool    NameAn          { get; set; } = true;
    public double  GradTop         { get; set; }
    public double  GradGroesse     { get; set; }
    public bool    GradAn          { get; set; } = true;
    /// <summary>
    /// Printed in front of the grade in the same flex row, and only when GradAn is true.
    /// </summary>
    public string  HatDenText      { get; set; } = "hat den";
    public double  BestTop         { get; set; }
    public double  BestGroesse     { get; set; }
    public bool    BestAn          { get; set; } = true;
    /// <summary>
    /// Starts empty. SeiteErstellen skips the passed line whenever this text is empty, even if
    /// BestAn is true.
    /// </summary>
    public string  BestText        { get; set; } = "";
    public double  TabelleTop      { get; set; }
    public bool    TabelleAn       { get; set; } = true;
    public double  SigTop          { get; set; }
    /// <summary>
    /// Left and right inset of the signature row in millimetres. The two signature blocks are
    /// pushed apart between these insets.
    /// </summary>
    public double  SigRand         { get; set; }
    public bool    SigAn           { get; set; } = true;
    public string  OrtDatumLabel   { get; set; } = "Ort, Datum";
    public string  PrueferLabel    { get; set; } = "Unterschrift des Prüfers";
    public double  AdrTop          { get; set; }
    public bool    AdrAn           { get; set; } = true;
    /// <summary>
    /// Combined with the school address in SeiteErstellen, with a line break between them only when
    /// both are non-empty.
    /// </summary>
    public string  AdrText         { get; set; } = "";

    /// <summary>
    /// Vertical positions are fractions of the page height, so one set of fractions suits both
    /// sizes. For example, NameTop 0.49 gives 210 × 0.49 = 102.9 mm on A5 and 297 × 0.49 = 145.53
    /// mm on A4. Fixed sizes such as fonts and the emblem height are chosen separately per type.
    /// </summary>
    public static UrkundenLayout Standard(bool istKind)
    {
        // Vorgabe je Seite (y als Anteil der Seitenhöhe) – sonst passt A5 nicht.
        // Für A5 deutlich kleiner, sonst laufen Name, Grad und Tabelle ineinander.
        var h = istKind ? 210.0 : 297.0;
        // Rounds to two decimals so the stored and generated values stay short, for example 297 ×
        // 0.05 = 14.85.
        double R(double p) => Math.Round(h * p, 2);
        return new UrkundenLayout
        {
            Typ             = istKind ? "kind" : "erw",
            EmblemTop       = R(0.05),
            EmblemHoehe     = istKind ? 22 : 32,
            NameTop         = R(0.49),
            NameGroesse     = istKind ? 28 : 40,
            GradTop         = R(0.57),
            GradGroesse     = istKind ? 21 : 30,
            BestTop         = R(0.64),
            BestGroesse     = istKind ? 13 : 16,
            BestText        = istKind ? "im KIDS VingTsun KungFu bestanden" : "im VingTsun KungFu bestanden",
            TabelleTop      = R(0.69),
            SigTop          = R(0.82),
            SigRand         = istKind ? 15 : 25,
            AdrTop          = R(0.87),
            AdrText         = "Kampfkunst – Selbstverteidigung – Selbstbehauptung – für Kinder und Erwachsene",
        };
    }

    /// <summary>
    /// Typ is the primary key, so there is at most one row per certificate type. The column
    /// DEFAULTs match the property initialisers. Laden and Speichern both call this first, so they
    /// work on a database that does not have the table yet.
    /// </summary>
    internal static void TabelleAnlegen()
    {
        // Each call opens its own connection, which is disposed at the end of the method.
        using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS UrkundenLayout (
                Typ TEXT PRIMARY KEY,
                EmblemTop REAL, EmblemHoehe REAL,
                NameTop REAL, NameGroesse REAL, NameAn INTEGER DEFAULT 1,
                GradTop REAL, GradGroesse REAL, GradAn INTEGER DEFAULT 1, HatDenText TEXT DEFAULT 'hat den',
                BestTop REAL, BestGroesse REAL, BestAn INTEGER DEFAULT 1, BestText TEXT DEFAULT '',
                TabelleTop REAL, TabelleAn INTEGER DEFAULT 1,
                SigTop REAL, SigRand REAL, SigAn INTEGER DEFAULT 1,
                OrtDatumLabel TEXT DEFAULT 'Ort, Datum', PrueferLabel TEXT DEFAULT 'Unterschrift des Prüfers',
                AdrTop REAL, AdrAn INTEGER DEFAULT 1, AdrText TEXT DEFAULT ''
            )
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Never throws. When the row is missing it returns the Standard defaults. On any exception it
    /// logs the error and returns those same defaults.
    /// </summary>
    public static UrkundenLayout Laden(bool istKind)
    {
        var std = Standard(istKind);
        try
        {
            TabelleAnlegen();
            using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // NULL-sicher: gespeicherte NULL-Werte fallen auf die Vorgabe zurück.
            cmd.CommandText = """
                SELECT EmblemTop, EmblemHoehe, NameTop, NameGroesse, NameAn,
                    GradTop, GradGroesse, GradAn, HatDenText, BestTop, BestGroesse, BestAn, BestText,
                    TabelleTop, TabelleAn, SigTop, SigRand, SigAn, OrtDatumLabel, PrueferLabel,
                    AdrTop, AdrAn, AdrText FROM UrkundenLayout WHERE Typ=$t
                """;
            // The key is "kind" or "erw", taken from the defaults so the lookup matches how
            // Speichern wrote the row.
            cmd.Parameters.AddWithValue("$t", std.Typ);
            using var r = cmd.ExecuteReader();
            // The index-based helpers must follow the column order of the SELECT above. A NULL
            // column falls back to the default passed in.
            double D(int i, double fallback) => r.IsDBNull(i) ? fallback : r.GetDouble(i);
            // Flags are stored as integers 0/1, and any non-zero value reads as true.
            bool   B(int i, bool   fallback) => r.IsDBNull(i) ? fallback : r.GetInt64(i) != 0;
            string S(int i, string fallback) => r.IsDBNull(i) ? fallback : r.GetString(i);
            // If no row was saved yet for this type, the defaults are returned unchanged. The
            // helpers are only called after Read has succeeded.
            if (!r.Read()) return std;
            return new UrkundenLayout
            {
                Typ             = std.Typ,
                EmblemTop       = D(0, std.EmblemTop),
                EmblemHoehe     = D(1, std.EmblemHoehe),
                NameTop         = D(2, std.NameTop),
                NameGroesse     = D(3, std.NameGroesse),
                NameAn          = B(4, true),
                GradTop         = D(5, std.GradTop),
                GradGroesse     = D(6, std.GradGroesse),
                GradAn          = B(7, true),
                HatDenText      = S(8, std.HatDenText),
                BestTop         = D(9, std.BestTop),
                BestGroesse     = D(10, std.BestGroesse),
                BestAn          = B(11, true),
                BestText        = S(12, std.BestText),
                TabelleTop      = D(13, std.TabelleTop),
                TabelleAn       = B(14, true),
                SigTop          = D(15, std.SigTop),
                SigRand         = D(16, std.SigRand),
                SigAn           = B(17, true),
                OrtDatumLabel   = S(18, std.OrtDatumLabel),
                PrueferLabel    = S(19, std.PrueferLabel),
                AdrTop          = D(20, std.AdrTop),
                AdrAn           = B(21, true),
                AdrText         = S(22, std.AdrText),
            };
        }
        catch (Exception ex)
        {
            App.FehlerProtokollieren(ex, "UrkundenLayout.Laden");
            return std;
        }
    }

    /// <summary>
    /// INSERT OR REPLACE keyed on Typ overwrites only this type's row, so saving the child layout
    /// leaves the adult layout untouched. Unlike Laden, exceptions reach the caller.
    /// </summary>
    public void Speichern()
    {
        TabelleAnlegen();
        using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO UrkundenLayout
            (Typ, EmblemTop, EmblemHoehe, NameTop, NameGroesse, NameAn,
             GradTop, GradGroesse, GradAn, HatDenText, BestTop, BestGroesse, BestAn, BestText,
             TabelleTop, TabelleAn, SigTop, SigRand, SigAn, OrtDatumLabel, PrueferLabel,
             AdrTop, AdrAn, AdrText)
            VALUES ($t, $et, $eh, $nt, $ng, $na, $gt, $gg, $ga, $hd, $bt, $bg, $ba, $bx,
                    $tt, $ta, $st, $sr, $sa, $od, $pl, $at, $aa, $ax)
            """;
        // Each parameter name must match its placeholder in the VALUES list. Typ chooses the row
        // that is replaced.
        cmd.Parameters.AddWithValue("$t",   Typ);
        cmd.Parameters.AddWithValue("$et",  EmblemTop);
        cmd.Parameters.AddWithValue("$eh",  EmblemHoehe);
        cmd.Parameters.AddWithValue("$nt",  NameTop);
        cmd.Parameters.AddWithValue("$ng",  NameGroesse);
        // Booleans are written as 1/0, which B in Laden reads back.
        cmd.Parameters.AddWithValue("$na",  NameAn ? 1 : 0);
        cmd.Parameters.AddWithValue("$gt",  GradTop);
        cmd.Parameters.AddWithValue("$gg",  GradGroesse);
        cmd.Parameters.AddWithValue("$ga",  GradAn ? 1 : 0);
        cmd.Parameters.AddWithValue("$hd",  HatDenText);
        cmd.Parameters.AddWithValue("$bt",  BestTop);
        cmd.Parameters.AddWithValue("$bg",  BestGroesse);
        cmd.Parameters.AddWithValue("$ba",  BestAn ? 1 : 0);
        cmd.Parameters.AddWithValue("$bx",  BestText);
        cmd.Parameters.AddWithValue("$tt",  TabelleTop);
        cmd.Parameters.AddWithValue("$ta",  TabelleAn ? 1 : 0);
        cmd.Parameters.AddWithValue("$st",  SigTop);
        cmd.Parameters.AddWithValue("$sr",  SigRand);
        cmd.Parameters.AddWithValue("$sa",  SigAn ? 1 : 0);
        cmd.Parameters.AddWithValue("$od",  OrtDatumLabel);
        cmd.Parameters.AddWithValue("$pl",  PrueferLabel);
        cmd.Parameters.AddWithValue("$at",  AdrTop);
        cmd.Parameters.AddWithValue("$aa",  AdrAn ? 1 : 0);
        cmd.Parameters.AddWithValue("$ax",  AdrText);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the whole stylesheet as one string. bgMarker is placed inside the .page rule so
    /// callers can later Replace it with background declarations.
    /// </summary>
    public string Css(string bgMarker)
    {
        // Invariant culture keeps a decimal point under a German culture, so 145.53 becomes
        // "145.53mm" and not "145,53mm". The format "0.##" drops trailing zeros, so 22 becomes
        // "22mm".
        string mm(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "mm";
        string pt(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "pt";
        // A5 (Kind) hat weniger Platz – Schrift/Emblem etwas kleiner als nur die Y-Werte.
        var isKind = Typ == "kind";
        // These sizes are not stored in the layout and depend only on the type.
        var hatFs     = isKind ? "11pt" : "14pt";
        var hatGap    = isKind ? "8px"  : "12px";
        var tblFs     = isKind ? "7pt"  : "10pt";
        var tblPad    = isKind ? "3px 7px" : "4px 10px";
        var sigBreite = isKind ? "40mm" : "55mm";
        var sigValFs  = isKind ? "7pt"  : "9pt";
        var sigValMar = isKind ? "3px"  : "4px";
        var sigLinePad= isKind ? "2px"  : "3px";
        var sigLineFs = isKind ? "7pt"  : "8pt";
        var adrFs     = isKind ? "6pt"  : "7.5pt";
        var adrLine   = isKind ? "1.4"  : "1.5";
        var prtInset  = isKind ? "4mm"  : "8mm";
        var prtPad    = isKind ? "6px 14px" : "8px 20px";
        var prtFs     = isKind ? "8pt"  : "9pt";
        // The @page size matches the .page width and height, so each .page div fills exactly one
        // printed sheet.
        var pageSize  = isKind ? "A5" : "A4"; // Kind = A5, Erwachsen = A4
        // .page has a fixed size, overflow hidden and a page break after every page but the last.
        // Each field is absolutely positioned from the page top, and the .prt button is hidden in
        // print media.
        return
            $"@page{{size:{pageSize} portrait;margin:0}}" +
            $"*,*::before,*::after{{box-sizing:border-box;margin:0;padding:0;-webkit-print-color-adjust:exact!important;print-color-adjust:exact!important}}" +
            $"html,body{{margin:0;padding:0;background:#fff}}" +
            $"body{{font-family:'Reem Kufi',cursive}}" +
            $".page{{position:relative;width:{mm(SeiteBreite)};height:{mm(SeiteHoehe)};overflow:hidden;page-break-after:always;background:#fff;{bgMarker}}}" +
            $".page:last-child{{page-break-after:auto}}" +
            $".f-emblem{{position:absolute;top:{mm(EmblemTop)};left:0;right:0;text-align:center}}" +
            $".f-emblem img{{height:{mm(EmblemHoehe)};max-width:70%;object-fit:contain}}" +
            $".f-name{{position:absolute;top:{mm(NameTop)};left:0;right:0;text-align:center;font-size:{pt(NameGroesse)};font-weight:700;color:#111}}" +
            $".f-hatgrad{{position:absolute;top:{mm(GradTop)};left:0;right:0;display:flex;align-items:baseline;justify-content:center;gap:{hatGap}}}" +
            $".f-hat{{font-size:{hatFs};color:#333;font-weight:400}}" +
            $".f-grad{{font-size:{pt(GradGroesse)};font-weight:700;font-style:italic;color:#111}}" +
            $".f-best{{position:absolute;top:{mm(BestTop)};left:0;right:0;text-align:center;font-size:{pt(BestGroesse)};font-weight:700;color:#222}}" +
            $".f-tbl{{position:absolute;top:{mm(TabelleTop)};left:0;right:0;display:flex;justify-content:center}}" +
            $".gt{{border-collapse:collapse;font-size:{tblFs};font-family:Arial,sans-serif}}" +
            $".gt td{{border:1px solid #333;padding:{tblPad};text-align:center;color:#111;font-weight:700}}" +
            $".gt .sl{{background:#f0f0f0;color:#555;border:1px solid #333;font-weight:400}}" +
            $".f-sig{{position:absolute;top:{mm(SigTop)};left:{mm(SigRand)};right:{mm(SigRand)};display:flex;justify-content:space-between;align-items:flex-end;font-family:Arial,sans-serif}}" +
            $".f-sig-inner{{display:flex;flex-direction:column;align-items:center;min-width:{sigBreite}}}" +
            $".f-sig-val{{font-size:{sigValFs};color:#333;margin-bottom:{sigValMar}}}" +
            $".f-sig-line{{border-top:1px solid #666;width:100%;text-align:center;padding-top:{sigLinePad};font-size:{sigLineFs};color:#555}}" +
            $".f-addr{{position:absolute;top:{mm(AdrTop)};left:0;right:0;text-align:center;font-size:{adrFs};font-family:Arial,sans-serif;color:#666;line-height:{adrLine}}}" +
            $".prt{{position:fixed;top:{prtInset};right:{prtInset};z-index:100}}" +
            $".prt button{{background:#8b0000;color:#fff;border:none;padding:{prtPad};font-size:{prtFs};cursor:pointer;border-radius:3px}}" +
            $"@media print{{.prt{{display:none}}}}";
    }
}

/// <summary>
/// One row of SammelmappenListeLaden, describing the certificates stored for a single day.
/// </summary>
public class SammelmappenTag
{
    /// <summary>
    /// The date string exactly as stored. It is also the name of the day folder.
    /// </summary>
    public string  Datum              { get; set; } = "";
    public int     AnzahlKinder       { get; set; }
    public int     AnzahlErwachsene   { get; set; }
    /// <summary>
    /// If Datum parses under the current culture, it is shown as day.month.year; otherwise the raw
    /// text is shown.
    /// </summary>
    public string  DatumAnzeige       => DateTime.TryParse(Datum, out var d) ? d.ToString("dd.MM.yyyy") : Datum;
    public int     AnzahlGesamt       => AnzahlKinder + AnzahlErwachsene;
    /// <summary>
    /// The paths are derived from Datum and are not checked for existence.
    /// </summary>
    public string  OrdnerPfad         { get; set; } = "";
    public string  KinderDateiPfad    { get; set; } = "";
    public string  ErwachseneDateiPfad{ get; set; } = "";
}

public static class UrkundenService
{
    /// <summary>
    /// Lets TabelleSicherstellen run its CREATE TABLE at most once per process. It is set after the
    /// attempt.
    /// </summary>
    private static bool _tabelleGeprueft = false;

    // ── Marker für Hintergrund-CSS ────────────────────────────────────────────
    // Platzhalter im Seiten-CSS, an dessen Stelle der Hintergrundstil der Vorlage eingesetzt wird.
    private const string CSS_BG_MARKER = "/*BGSTYLE*/";

    /// <summary>
    /// Loads the Reem Kufi font named in the body rule of Css. It is fetched when the page opens,
    /// and if it cannot be loaded the browser uses the cursive fallback.
    /// </summary>
    private const string FONT_LINK =
        "<link href='https://fonts.googleapis.com/css2?family=Reem+Kufi:wght@400;700&display=swap' rel='stylesheet'>";

    /// <summary>
    /// The result still contains the marker. Every caller replaces it with the background style
    /// before embedding it.
    /// </summary>
    private static string SeitenCss(UrkundenLayout layout) => layout.Css(CSS_BG_MARKER);

    // ── Tabelle sicherstellen ─────────────────────────────────────────────────

    private static void TabelleSicherstellen()
    {
        // After the first call this method does nothing.
        if (_tabelleGeprueft) return;
        try
        {
            using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Datum holds the ISO string the caller passed and is the grouping key for the day
            // list. Typ holds "Kind" or "Erwachsen". ErstelltAm is filled by SQLite in local time.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS SammelmappenEintrag (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Datum TEXT NOT NULL,
                    Typ TEXT NOT NULL,
                    MitgliedId INTEGER,
                    MitgliedName TEXT DEFAULT '',
                    GradBezeichnung TEXT DEFAULT '',
                    Pruefer TEXT DEFAULT '',
                    ErstelltAm TEXT DEFAULT (datetime('now','localtime'))
                )
            """;
            cmd.ExecuteNonQuery();
        }
        catch { }
        // Setting the flag here stops later calls from repeating the attempt.
        _tabelleGeprueft = true;
    }

    // ── Urkunden generieren ───────────────────────────────────────────────────

    private static (string nummer, string suffix) NormGrad(string grad, bool istKind)
    {
        // Splits a grade into a number and a suffix. A dotted value such as "3.SG" gives ("3",
        // "SG"), and only the first two parts count. Without a dot, the first run of digits is
        // used, or "1" if there is none, and the suffix comes from the text. For a child the
        // suffix is always KG, because that test runs first.
        string nummer, suffix;
        if (grad.Contains('.'))
        {
            // Contains guarantees at least two parts. A value such as "3." gives an empty suffix.
            var teile = grad.Split('.');
            nummer = teile[0].Trim();
            suffix = teile[1].Trim();
        }
        else
        {
            // The first run of digits wins, so "Grad 12" gives "12".
            var m      = System.Text.RegularExpressions.Regex.Match(grad, @"\d+");
            nummer     = m.Success ? m.Value : "1";
            // "höher" is only checked for adults, for example "5 höherer Grad" gives ("5", "HG").
            if      (grad.ToLower().Contains("kind") || istKind) suffix = "KG";
            else if (grad.ToLower().Contains("höher"))           suffix = "HG";
            else                                                   suffix = "SG";
        }
        return (nummer, suffix);
    }

    /// <summary>
    /// An unknown suffix is shown as it is.
    /// </summary>
    private static string SufFullName(string suf) => suf switch
    {
        "SG" => "Schülergrad",
        "KG" => "Kindergrad",
        "HG" => "Höherer Grad",
        _    => suf,
    };

    /// <summary>
    /// Builds one table cell labelled "n.suf" and highlights it when that label equals the member's
    /// own number and suffix. For example, with grade 3.SG, cell 3 of an adult table is "3.SG" and
    /// matches. A member with suffix HG is never highlighted, because the table only uses SG or KG.
    /// </summary>
    private static string GradeCell(string gradNum, string gradSuf, int n, string suf)
    {
        var cell  = $"{n}.{suf}";
        var eigen = gradNum + "." + gradSuf;
        // The highlight is an inline style marked !important. Together with print-color-adjust in
        // Css, the background also appears on paper.
        var bg    = cell == eigen
            ? "background:#C9A227 !important;color:#000;font-weight:bold;border:1px solid #333;padding:4px 10px;text-align:center;"
            : "color:#111;border:1px solid #333;padding:4px 10px;text-align:center;";
        return $"<td style=\"{bg}\">{cell}</td>";
    }

    /// <summary>
    /// Hintergrundstil einer Seite aus der aktiven Urkundenvorlage.
    /// </summary>
    private static string HintergrundStilLaden(bool istKind) => UrkundenVorlagen.HintergrundStil(istKind);

    // ── Erzeugung HTML-Urkunden ─────────────────────────────────────────────

    /// <summary>Erstellt eine HTML-Urkunden-Seite mit dem gespeicherten Layout.</summary>
    public static string SeiteErstellen(string name, string grad, string datumIso, string pruefer,
                                       bool istKind, string schulOrt, string schulAdresse)
    {
        // Loads the layout from the database on every call. Batch callers use the overload that
        // takes a layout instead.
        return SeiteErstellen(name, grad, datumIso, pruefer, istKind, schulOrt, schulAdresse, UrkundenLayout.Laden(istKind));
    }

    /// <summary>
    /// Rendert die Urkundenseite anhand der übergebenen <see cref="UrkundenLayout"/>.
    /// </summary>
    public static string SeiteErstellen(string name, string grad, string datumIso, string pruefer,
                                       bool istKind, string schulOrt, string schulAdresse,
                                       UrkundenLayout layout)
    {
        // Grad + Suffix aufteilen
        var (gradNum, suf) = NormGrad(grad, istKind);

        // For example, grade "3.SG" is printed as "3. Schülergrad".
        var gradText = gradNum + ". " + SufFullName(suf);
        // The table suffix depends only on istKind, not on the member's own suffix.
        var suffix         = istKind ? "KG" : "SG";

        // The text is encoded once here. The empty check further down tests the encoded text.
        var best = System.Net.WebUtility.HtmlEncode(layout.BestText);

        string gradeCell(int n) => GradeCell(gradNum, suf, n, suffix);

        // An ISO date is printed as day.month.year, and any other text is printed as it is.
        var datum = DateTime.TryParse(datumIso, out var d) ? d.ToString("dd.MM.yyyy") : datumIso;
        // Without a place the line shows only the date; otherwise it shows "place, date".
        var ortDatum = string.IsNullOrEmpty(schulOrt) ? datum : $"{schulOrt}, {datum}";

        // Three rows of four cells cover grades 1–12, and each row starts with its level label.
        var tabelle =
            $"<table class='gt'>\n" +
            $"  <tr><td class='sl'>Grundstufe</td>{gradeCell(1)}{gradeCell(2)}{gradeCell(3)}{gradeCell(4)}</tr>\n" +
            $"  <tr><td class='sl'>Mittelstufe</td>{gradeCell(5)}{gradeCell(6)}{gradeCell(7)}{gradeCell(8)}</tr>\n" +
            $"  <tr><td class='sl'>Oberstufe</td>{gradeCell(9)}{gradeCell(10)}{gradeCell(11)}{gradeCell(12)}</tr>\n" +
            $"</table>";

        var sb = new System.Text.StringBuilder();
        // UrkundeErgaenzen counts pages by the exact text class='page', so this markup has to stay
        // spelled this way.
        sb.Append("<div class='page'>\n");

        // Emblem
        sb.Append(UrkundenVorlagen.EmblemHtml()).Append('\n');

        // Name
        if (layout.NameAn)
            sb.Append($"<div class='f-name'>{System.Net.WebUtility.HtmlEncode(name)}</div>\n");

        // Hat-den-Text + Grad
        if (layout.GradAn)
            sb.Append($"<div class='f-hatgrad'><span class='f-hat'>{System.Net.WebUtility.HtmlEncode(layout.HatDenText)}</span><span class='f-grad'>{System.Net.WebUtility.HtmlEncode(gradText)}</span></div>\n");

        // Bestanden-Zeile
        if (layout.BestAn && best.Length > 0)
            sb.Append($"<div class='f-best'>{best}</div>\n");

        // Schülergrad-Tabelle
        if (layout.TabelleAn)
            sb.Append($"<div class='f-tbl'>{tabelle}</div>\n");

        // Unterschriften
        if (layout.SigAn)
            sb.Append($"<div class='f-sig'>\n"
                + $"  <div class='f-sig-inner'><div class='f-sig-val'>{System.Net.WebUtility.HtmlEncode(ortDatum)}</div><div class='f-sig-line'>{System.Net.WebUtility.HtmlEncode(layout.OrtDatumLabel)}</div></div>\n"
                + $"  <div class='f-sig-inner'><div class='f-sig-val'>{System.Net.WebUtility.HtmlEncode(pruefer)}</div><div class='f-sig-line'>{System.Net.WebUtility.HtmlEncode(layout.PrueferLabel)}</div></div>\n"
                + $"</div>\n");

        // Adresse unten
        if (layout.AdrAn)
        {
            // Both parts are HTML-encoded before they are joined. A "<br>" is only inserted when
            // both are non-empty, so a single part appears without a stray break.
            var adrText  = System.Net.WebUtility.HtmlEncode(layout.AdrText);
            var adrSchul = System.Net.WebUtility.HtmlEncode(schulAdresse);
            string adrZeile = adrText.Length > 0 && adrSchul.Length > 0
                ? adrText + "<br>" + adrSchul : adrText + adrSchul;
            sb.Append($"<div class='f-addr'>{adrZeile}</div>\n");
        }

        // Closes the page div, so each call returns exactly one self-contained page.
        sb.Append("</div>");
        return sb.ToString();
    }

    // ── Einzelnes Mitglied: vollständige Urkunden-HTML-Seite ───────────────

    public static string EinzelUrkundeHtml(string name, string grad, string datumIso, string pruefer,
                                          bool istKind, string schulOrt, string schulAdresse)
    {
        // Uses the stored layout for this type.
        return EinzelUrkundeHtml(name, grad, datumIso, pruefer, istKind, schulOrt, schulAdresse, UrkundenLayout.Laden(istKind));
    }

    public static string EinzelUrkundeHtml(string name, string grad, string datumIso, string pruefer,
                                          bool istKind, string schulOrt, string schulAdresse,
                                          UrkundenLayout layout)
    {
        // The background marker is replaced before the CSS goes into the style element.
        var css    = SeitenCss(layout).Replace(CSS_BG_MARKER, HintergrundStilLaden(istKind));
        var seite  = SeiteErstellen(name, grad, datumIso, pruefer, istKind, schulOrt, schulAdresse, layout);
        // A complete standalone document with one page and a print button that print media hides.
        return
            $"<!DOCTYPE html><html lang='de'><head><meta charset='UTF-8'>" +
            $"<title>Urkunde – {System.Net.WebUtility.HtmlEncode(name)}</title>" +
            FONT_LINK +
            $"<style>{css}</style></head><body>\n" +
            seite +
            $"\n<div class='prt'><button onclick='window.print()'>&#128424; Drucken</button></div>\n" +
            $"</body></html>";
    }

    // ── Mehrere Seiten gesammelt in einer Datei ─────────────────────────────

    public static string MehrereUrkundenHtml(
        IEnumerable<(string name, string grad, string datumIso)> eintraege,
        bool istKind, string pruefer, string schulOrt, string schulAdresse)
    {
        // The layout and background are loaded once and shared by every page in the batch.
        var layout = UrkundenLayout.Laden(istKind);
        var css    = SeitenCss(layout).Replace(CSS_BG_MARKER, HintergrundStilLaden(istKind));
        var sb     = new System.Text.StringBuilder();
        // Pages are counted while the entries are enumerated, so eintraege is enumerated only
        // once.
        int anzahl = 0;
        foreach (var e in eintraege)
        {
            sb.Append(SeiteErstellen(e.name, e.grad, e.datumIso, pruefer, istKind, schulOrt, schulAdresse, layout)).Append('\n');
            anzahl++;
        }
        var titel = istKind ? $"Kinder-Urkunden ({anzahl}x A5)" : $"Erwachsenen-Urkunden ({anzahl}x A4)";
        // The toolbar shows the count, uses the singular form for exactly one, and is hidden when
        // printing.
        return
            $"<!DOCTYPE html><html lang='de'><head><meta charset='UTF-8'>" +
            $"<title>{titel}</title>" +
            FONT_LINK +
            $"<style>{css}\n" +
            $".toolbar{{position:fixed;top:6mm;right:6mm;z-index:100;display:flex;gap:8px;align-items:center;font-family:Arial,sans-serif}}\n" +
            $".toolbar span{{background:rgba(0,0,0,.6);color:#fff;padding:6px 10px;border-radius:4px;font-size:9pt}}\n" +
            $".toolbar button{{background:#8b0000;color:#fff;border:none;padding:8px 20px;font-size:10pt;cursor:pointer;border-radius:3px;font-weight:bold}}\n" +
            $"@media print{{.toolbar{{display:none}}}}</style></head><body>\n" +
            $"<div class='toolbar'><span>{anzahl} Urkunde{(anzahl == 1 ? "" : "n")}</span><button onclick='window.print()'>&#128424; Alle drucken</button></div>\n" +
            sb + $"</body></html>";
    }

    // ── Sammelmappen ────────────────────────────────────────────────────────

    private static string TagesOrdner(string datumIso)   => Path.Combine(AppConfig.Instanz.AktiverUrkundenPfad, datumIso);
    /// <summary>
    /// There is one file per type per day inside a folder named after datumIso, under the
    /// configured certificate path.
    /// </summary>
    private static string DateiPfad(string datumIso, bool istKind) => Path.Combine(TagesOrdner(datumIso), istKind ? "Kinder.html" : "Erwachsene.html");

    /// <summary>Ergänzt die Sammelmappendatei des Tages um eine einzelne Urkundenseite.</summary>
    public static void UrkundeErgaenzen(int mitgliedId, string vorname, string nachname,
                                        bool istKind, string gradBezeichnung,
                                        string datumIso, string pruefer)
    {
        // Every exception reaches the caller. The file is written before the database row is
        // inserted, so a failure between the two steps leaves a page in the file without a row.
        TabelleSicherstellen();
        // The school's Ort serves as the place on the signature line and also ends the address
        // line.
        var p = DatenbankService.SchulprofilLaden();
        var schulOrt    = p.Ort;
        // Trimming spaces and dashes removes the separator when parts are empty. If Strasse is
        // empty, the leading " – " is cut off; if everything is empty, the result is "".
        var schulAdresse= $"{p.Strasse} – {p.PLZ} {p.Ort}".Trim(' ','–').Trim();
        // If one of the names is empty, the trim removes the extra space.
        var name        = (vorname + " " + nachname).Trim();

        // This overload loads the current layout again for this page.
        var einzelSeite = SeiteErstellen(name, gradBezeichnung, datumIso, pruefer, istKind, schulOrt, schulAdresse);

        // Tages-Ordner anlegen
        Directory.CreateDirectory(TagesOrdner(datumIso));
        var pfad = DateiPfad(datumIso, istKind);

        // A new file gets the full document with the stylesheet, a toolbar whose count starts
        // at "1 Urkunde", and this first page.
        if (!File.Exists(pfad))
        {
            // Neue Datei: vollständige HTML-Struktur mit dieser Seite
            var bgS   = HintergrundStilLaden(istKind);
            // The stylesheet is frozen into the file when it is created. A later layout change
            // alters the positions in new pages only through the markup, not through this
            // file's CSS.
            var css   = SeitenCss(UrkundenLayout.Laden(istKind)).Replace(CSS_BG_MARKER, bgS);
            var titel = istKind ? "Kinder-Urkunden" : "Erwachsenen-Urkunden";
            var html  =
                $"<!DOCTYPE html><html lang='de'><head><meta charset='UTF-8'>" +
                $"<title>{titel} – {datumIso}</title>" +
                FONT_LINK +
                $"<style>{css}\n" +
                $".toolbar{{position:fixed;top:6mm;right:6mm;z-index:100;display:flex;gap:8px;align-items:center;font-family:Arial,sans-serif}}\n" +
                $".toolbar span{{background:rgba(0,0,0,.6);color:#fff;padding:6px 10px;border-radius:4px;font-size:9pt}}\n" +
                $".toolbar button{{background:#8b0000;color:#fff;border:none;padding:8px 20px;font-size:10pt;cursor:pointer;border-radius:3px;font-weight:bold}}\n" +
                $"@media print{{.toolbar{{display:none}}}}</style></head><body>\n" +
                $"<div class='toolbar'><span id='anzahl'>1 Urkunde</span><button onclick='window.print()'>&#128424; Alle drucken</button></div>\n" +
                $"{einzelSeite}\n" +
                $"</body></html>";
            File.WriteAllText(pfad, html, Encoding.UTF8);
        }
        else
        {
            // Vorhandene Datei: neue Seite direkt vor </body> einfügen
            var content = File.ReadAllText(pfad, Encoding.UTF8);
            // The last closing body tag, matched without regard to case, marks where the new
            // page is inserted.
            var closeBody = content.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (closeBody >= 0)
            {
                // The page is placed just before </body>, after all earlier pages.
                content = content.Substring(0, closeBody) + einzelSeite + "\n" + content.Substring(closeBody);

                // Anzahl im Toolbar aktualisieren
                int count = System.Text.RegularExpressions.Regex.Matches(content, "class='page'").Count;
                // The count covers every class='page' in the file, including the new page. For
                // example, two existing pages plus this one give "3 Urkunden". The lazy
                // pattern stops at the first closing span.
                content = System.Text.RegularExpressions.Regex.Replace(
                    content,
                    @"<span id='anzahl'>.*?</span>",
                    $"<span id='anzahl'>{count} Urkunde{(count == 1 ? "" : "n")}</span>");

                File.WriteAllText(pfad, content, Encoding.UTF8);
            }
            else
            {
                // Without a </body> tag the page is simply appended to the end of the file.
                File.AppendAllText(pfad, einzelSeite, Encoding.UTF8);
            }
        }

        // In Datenbank-Eintrag schreiben
        using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO SammelmappenEintrag
                (Datum, Typ, MitgliedId, MitgliedName, GradBezeichnung, Pruefer)
                VALUES ($d, $t, $mid, $mn, $g, $p)
            """;
        cmd.Parameters.AddWithValue("$d",   datumIso);
        // These exact values are matched by the CASE expressions in SammelmappenListeLaden.
        cmd.Parameters.AddWithValue("$t",   istKind ? "Kind" : "Erwachsen");
        cmd.Parameters.AddWithValue("$mid", mitgliedId);
        cmd.Parameters.AddWithValue("$mn",  name);
        cmd.Parameters.AddWithValue("$g",   gradBezeichnung);
        cmd.Parameters.AddWithValue("$p",   pruefer);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Lädt die Sammelmappen je Tag mit der Anzahl der Kinder- und Erwachsenen-Urkunden.
    /// </summary>
    public static List<SammelmappenTag> SammelmappenListeLaden()
    {
        // Builds the day list from the database rows, not from the files on disk.
        TabelleSicherstellen();
        var liste = new List<SammelmappenTag>();
        try
        {
            using var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Groups by the stored date text and sorts it in descending order, which puts ISO
            // yyyy-MM-dd strings newest first. Each SUM counts one type.
            cmd.CommandText = """
                SELECT Datum,
                    SUM(CASE WHEN Typ='Kind' THEN 1 ELSE 0 END) AS AnzKind,
                    SUM(CASE WHEN Typ='Erwachsen' THEN 1 ELSE 0 END) AS AnzErw
                    FROM SammelmappenEintrag
                    GROUP BY Datum
                    ORDER BY Datum DESC
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A NULL date becomes "", which still produces paths for an empty day folder.
                var datum = r.IsDBNull(0) ? "" : r.GetString(0);
                liste.Add(new SammelmappenTag
                {
                    Datum            = datum,
                    AnzahlKinder     = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                    AnzahlErwachsene = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                    OrdnerPfad       = TagesOrdner(datum),
                    KinderDateiPfad    = DateiPfad(datum, true),
                    ErwachseneDateiPfad= DateiPfad(datum, false),
                });
            }
        }
        catch { }
        // After an error the list holds whatever rows were read before it, possibly none.
        return liste;
    }
}
