/*
 * Turns rated training-session rows into progress percentages toward a member's next grade. A
 * grade string is parsed into type and number, which select a minimum attendance in days; 10
 * rating points count as one day. Only ratings on or after the member's latest graduation date
 * count, and each public method looks that date up through CutoffFuerMitglied on its own
 * connection. AlleFortschritte sums all blocks for each active member, HistorieFuerMitglied lists
 * the single ratings, and BloeckeFuerMitgliedBerechnen splits the sum over four named blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SifuOrga.BlazorUI;

namespace SifuOrga;

/// <summary>
/// Berechnet den Fortschritt zum n+1-Graduierungs-Test.
/// Anwesenheit wird aus VtEinheitBewertungen.Punkte summiert (max 10 Punkte = 100%,
/// an den Mindest-Anwesenheitstagen normiert).
/// </summary>
public class FortschrittDienst : IFortschrittDienst {
    /// <summary>
    /// Minimum attendance in days per grade: KG is always 12; SG is 20 below number 12 and 40 from
    /// 12 on; HG is 80 for 1, 120 for 2 and 200 above; any other type gets 20. Every result is
    /// positive, so callers never divide by zero.
    /// </summary>
    private static int MindestAnwesenheitFuer(string typ, int nummer) {
        if (typ == "KG") return 12;
        if (typ == "SG") return nummer >= 12 ? 40 : 20;
        if (typ == "HG") return nummer switch { 1 => 80, 2 => 120, _ => 200 };
        return 20;
    }

    // Zerlegt einen Grad-String ("5. SG") in Typ und Nummer; falls der Grad nicht
    // lesbar ist (oder leer), wird als Fallback der Mitgliedstyp genutzt (Kind -> KG,
    // sonst SG) mit Nummer 0.
    private static (string? Typ, int Nummer, string Anzeige) TypNummerErmitteln(string? grad, string? mitgliedTyp) {
        // The pattern is anchored and the type is case-sensitive. "5.SG" matches and is shown as
        // "5. SG", while "5. sg" or "5 SG" use the fallback.
        var m = Regex.Match((grad ?? "").Trim(), @"^(\d+)\.\s*(KG|SG|HG)$");
        if (m.Success) {
            int nr = int.Parse(m.Groups[1].Value);
            string typ = m.Groups[2].Value;
            return (typ, nr, $"{nr}. {typ}");
        }

        string fallbackTyp = string.Equals((mitgliedTyp ?? "").Trim(), "kind", StringComparison.OrdinalIgnoreCase)
            ? "KG"
            : "SG";
        return (fallbackTyp, 0, $"0. {fallbackTyp}");
    }

    public List<FortschrittMitglied> AlleFortschritte() {
        var result = new List<FortschrittMitglied>();
        var mitglieder = DatenbankService.MitgliederLaden("", "aktiv", "Alle");

        using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        con.Open();
        // The table is created here so the sum query below also runs on a database where no rating
        // has been stored yet.
        new SqliteCommand(@"CREATE TABLE IF NOT EXISTS VtEinheitBewertungen(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EinheitId INTEGER NOT NULL,
                MitgliedId INTEGER NOT NULL,
                BlockId INTEGER NOT NULL DEFAULT 0,
                Punkte INTEGER NOT NULL,
                UNIQUE(EinheitId,MitgliedId,BlockId))", con).ExecuteNonQuery();

        foreach (var mitglied in mitglieder) {
            var (typAlt, nummerAlt, aktuellRoh) = TypNummerErmitteln(mitglied.Grad, mitglied.Typ);
            // The next grade is the same type with the number plus one, except SG 12, which moves
            // to HG 1. For example, "3. KG" gives "4. KG", and the fallback "0. SG" gives "1. SG".
            string naechsterRoh = (typAlt == "SG" && nummerAlt == 12)
                ? "1. HG"
                : $"{nummerAlt + 1}. {typAlt}";

            string cutoff = CutoffFuerMitglied(con, mitglied.Id);

            int punktSumme = 0;
            int anzahlEinheiten = 0;
            try {
                var cmd = con.CreateCommand();
                // COUNT(*) counts rating rows, so one session rated in several blocks adds more
                // than one to anzahlEinheiten. If the query fails, both values stay at 0.
                cmd.CommandText = @"SELECT COALESCE(SUM(b.Punkte),0), COUNT(*) FROM VtEinheitBewertungen b
                        JOIN VtEinheiten e ON e.Id = b.EinheitId
                        WHERE b.MitgliedId=$id AND e.Datum >= $cutoff";
                cmd.Parameters.AddWithValue("$id", mitglied.Id);
                cmd.Parameters.AddWithValue("$cutoff", cutoff);
                using var reader = cmd.ExecuteReader();
                if (reader.Read()) { punktSumme = reader.GetInt32(0); anzahlEinheiten = reader.GetInt32(1); }
            } catch { }

            // 100% entsprechen 10 Punkten pro Mindest-Anwesenheitstag.
            int mindestPunkte = MindestAnwesenheitFuer(typAlt, nummerAlt) * 10;
            // Example: "5. SG" needs 20 days, which is 200 points. 150 points give 75%, and 260
            // points are capped at 100.
            int prozent = Math.Min(100, (int)Math.Round(punktSumme / (double)mindestPunkte * 100));

            result.Add(new FortschrittMitglied(
                mitglied.Id,
                mitglied.Nachname + ", " + mitglied.Vorname,
                string.IsNullOrEmpty(mitglied.FotoPfad) ? "" : Path.GetFileName(mitglied.FotoPfad),
                aktuellRoh, naechsterRoh, prozent, anzahlEinheiten));
        }
        return result;
    }

    // Die vier relevanten Trainingsbereiche für den Fortschrittsbalken; alle anderen
    // Blöcke werden ignoriert.
    private static readonly string[] RelevanteBloecke = new[]
        { "Form", "Techniken", "Selbstverteidigung", "Realitätstraining" };

    public List<FortschrittHistorieEintrag> HistorieFuerMitglied(int mitgliedId) {
        var result = new List<FortschrittHistorieEintrag>();
        using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        con.Open();
        string cutoff = CutoffFuerMitglied(con, mitgliedId);
        try {
            var cmd = con.CreateCommand();
            // The LEFT JOINs keep ratings whose course or block is missing, and show "—" for them;
            // rows come newest first. An error ends the list with the rows read so far.
            cmd.CommandText = @"SELECT e.Datum, COALESCE(k.Name,'—'), COALESCE(bl.Name,'—'), b.Punkte, COALESCE(e.Notizen,'')
                    FROM VtEinheitBewertungen b
                    JOIN VtEinheiten e ON e.Id = b.EinheitId
                    LEFT JOIN Kurse k ON k.Id = e.KursId
                    LEFT JOIN VtBloecke bl ON bl.Id = b.BlockId
                    WHERE b.MitgliedId=$id AND e.Datum >= $cutoff
                    ORDER BY e.Datum DESC";
            cmd.Parameters.AddWithValue("$id", mitgliedId);
            cmd.Parameters.AddWithValue("$cutoff", cutoff);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(new FortschrittHistorieEintrag(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetString(4)));
        } catch { }
        return result;
    }

    // Datum der letzten Graduierung des Mitglieds; nur Bewertungen ab diesem Datum zählen.
    private static string CutoffFuerMitglied(SqliteConnection con, int mitgliedId) {
        try {
            var cmdG = con.CreateCommand();
            // Empty dates are excluded so they are not taken as a graduation.
            cmdG.CommandText = "SELECT MAX(Datum) FROM Graduierungen WHERE MitgliedId=$id AND Datum<>''";
            cmdG.Parameters.AddWithValue("$id", mitgliedId);
            var res = cmdG.ExecuteScalar();
            if (res != null && res != DBNull.Value && !string.IsNullOrEmpty(res.ToString()))
                return res.ToString()!;
        } catch { }
        // Used when there is no graduation or the lookup fails, so all ratings from this date on
        // count.
        return "2000-01-01";
    }

    // Die pro Bereich (Form, Techniken, Selbstverteidigung, Realitätstraining) erreichte Wertungssumme wird
    // gegen den Anteil des Bereichs an der Anwesenheitsanforderung geprüft.
    // Anteil = Mindest-Anwesenheit / Anzahl Bereiche, 10 Punkte pro Tag.
    public static FortschrittGesamt BloeckeFuerMitgliedBerechnen(int mitgliedId, string grad, string mitgliedTyp) {
        var gesamt = new FortschrittGesamt();
        var (typ, nummer, _) = TypNummerErmitteln(grad, mitgliedTyp);
        int mindestEinheiten = MindestAnwesenheitFuer(typ, nummer);
        // Jeder der 4 Bereiche deckt ein Viertel der Anwesenheitsanforderung ab.
        double bereichsMindestTage = mindestEinheiten / (double)RelevanteBloecke.Length;

        using var con = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        con.Open();
        string cutoff = CutoffFuerMitglied(con, mitgliedId);

        int punkteGesamt = 0;
        foreach (var bn in RelevanteBloecke) {
            int punkte = 0;
            try {
                var cmd = con.CreateCommand();
                // The inner join on VtBloecke and the name filter leave out ratings in any other
                // block, whereas AlleFortschritte sums every block.
                cmd.CommandText = @"SELECT COALESCE(SUM(b.Punkte),0) FROM VtEinheitBewertungen b
                        JOIN VtEinheiten e ON e.Id = b.EinheitId
                        JOIN VtBloecke bl ON bl.Id = b.BlockId
                        WHERE b.MitgliedId=$id AND e.Datum >= $cutoff AND bl.Name=$bn";
                cmd.Parameters.AddWithValue("$id", mitgliedId);
                cmd.Parameters.AddWithValue("$cutoff", cutoff);
                cmd.Parameters.AddWithValue("$bn", bn);
                var res = cmd.ExecuteScalar();
                punkte = res == null || res == DBNull.Value ? 0 : Convert.ToInt32(res);
            } catch { }
            punkteGesamt += punkte;

            int bereichProzent = bereichsMindestTage > 0
                ? Math.Min(100, (int)Math.Round(punkte / (bereichsMindestTage * 10) * 100))
                : 0;
            gesamt.Bloecke.Add(new FortschrittBlockWert { Name = bn, Prozent = bereichProzent });
        }

        // Gesamtfortschritt: erreichte Wertungssumme über die gesamte Anwesenheitsanforderung.
        gesamt.Blended = mindestEinheiten > 0
            ? Math.Min(100, (int)Math.Round(punkteGesamt / (double)(mindestEinheiten * 10) * 100))
            : 0;
        // OrderBy is stable, so among equal percentages the block that comes first in
        // RelevanteBloecke is named the weakest.
        gesamt.SchwaechsterBereich = gesamt.Bloecke.OrderBy(b => b.Prozent).FirstOrDefault()?.Name ?? "";
        return gesamt;
    }
}

public class FortschrittBlockWert {
    public string Name { get; set; } = "";
    public int Prozent { get; set; }
}

/// <summary>
/// Bloecke keeps the order of RelevanteBloecke, and each entry is capped at 100 on its own.
/// </summary>
public class FortschrittGesamt {
    public int Blended { get; set; }
    public List<FortschrittBlockWert> Bloecke { get; set; } = new();
    public string SchwaechsterBereich { get; set; } = "";
}
