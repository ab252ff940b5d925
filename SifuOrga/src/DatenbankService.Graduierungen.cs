/*
 * Keeps members' passed grades and the configurable grade scheme in SQLite, and works out each
 * member's highest and next grade from them. Every method that changes grades (saving, deleting,
 * converting between KG and SG, importing from the older database) then calls
 * HoechstenGradErmitteln and writes its "number. type" text into the member's Grad column, so that
 * column follows the Graduierungen table. Most methods open their own short-lived connection to
 * DbPfad. The read methods swallow errors and return empty results, while saving, deleting and
 * converting let database errors reach the caller. GraduierungTabellen must run before the rest,
 * because it creates both grade tables and seeds the default scheme.
 */
#pragma warning disable CS8618
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Reflection;

namespace SifuOrga
{
    public static partial class DatenbankService
    {
        /// <summary>
        /// Builds "Major.Minor.Build" from the executing assembly's version; a missing version or
        /// any exception falls back to "1.0.0".
        /// </summary>
        public static string AppVersionLaden()
        {
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version;
                if (v != null) return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { }
            return "1.0.0";
        }

        /// <summary>
        /// Works on a connection the caller has already opened and reuses one command for all three
        /// statements. CREATE TABLE IF NOT EXISTS makes repeated calls harmless. The UNIQUE
        /// constraint on Graduierungen allows each grade only once per member, and both the INSERT
        /// OR IGNORE statements and the pre-check in GradTypUmwandeln rely on it.
        /// </summary>
        public static void GraduierungTabellen(SqliteConnection con)
        {
            var cmd = con.CreateCommand();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Graduierungen (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MitgliedId INTEGER NOT NULL,
                GradTyp TEXT NOT NULL,
                GradNummer INTEGER NOT NULL,
                Datum TEXT DEFAULT '',
                Pruefer TEXT DEFAULT '',
                Notizen TEXT DEFAULT '',
                UNIQUE(MitgliedId, GradTyp, GradNummer)
            )";
            cmd.ExecuteNonQuery();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS GradKonfiguration (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                GradTyp TEXT NOT NULL,
                GradNummer INTEGER NOT NULL,
                Bezeichnung TEXT DEFAULT '',
                Kuerzel TEXT DEFAULT '',
                Farbe TEXT DEFAULT '#CCCCCC',
                Sortierung INTEGER DEFAULT 0,
                UNIQUE(GradTyp, GradNummer)
            )";
            cmd.ExecuteNonQuery();
            // Standard-Konfiguration einfügen wenn leer
            cmd.CommandText = "SELECT COUNT(*) FROM GradKonfiguration";
            // SQLite returns COUNT(*) as a long. The default scheme is seeded only when the table
            // has no rows at all, so a scheme that was edited or partly deleted is never refilled.
            long anz = (long)(cmd.ExecuteScalar() ?? 0L);
            if (anz == 0)
                GradStandardKonfigEinfuegen(con);
        }

        /// <summary>
        /// Seeds 12 KG, 12 SG and 4 HG rows, so loading by Sortierung yields all KG grades, then
        /// SG, then HG. Colours are indexed by grade number minus one, so SG 8 gets sgFarbe[7].
        /// INSERT OR IGNORE leaves any row that already has the same type and number untouched.
        /// </summary>
        static void GradStandardKonfigEinfuegen(SqliteConnection con)
        {
            // Kindergrade 1-12
            string[] kgFarbe = { "#FFFFFF", "#FFFF00", "#FFFF00", "#FF8C00", "#FF8C00",
                                  "#008000", "#008000", "#0000FF", "#0000FF", "#8B0000", "#8B0000", "#808080" };
            string[] sgFarbe = { "#FFFFFF", "#FFFF00", "#FFFF00", "#FF8C00", "#FF8C00",
                                  "#008000", "#008000", "#0000FF", "#0000FF", "#8B0000", "#8B0000", "#808080" };
            string[] hgFarbe = { "#C0C0C0", "#C0C0C0", "#FFD700", "#FFD700" };
            // One counter runs on across all three loops, so KG 1 gets Sortierung 1, SG 1 gets 13
            // and HG 4 gets 28.
            int sort = 1;
            for (int i = 1; i <= 12; i++)
            {
                var c = con.CreateCommand();
                c.CommandText = "INSERT OR IGNORE INTO GradKonfiguration (GradTyp, GradNummer, Bezeichnung, Kuerzel, Farbe, Sortierung) VALUES ('KG',$nr,$bez,$kz,$f,$s)";
                c.Parameters.AddWithValue("$nr", i); c.Parameters.AddWithValue("$bez", $"{i}. Kindergrad");
                c.Parameters.AddWithValue("$kz", $"{i}. KG"); c.Parameters.AddWithValue("$f", kgFarbe[i - 1]); c.Parameters.AddWithValue("$s", sort++);
                c.ExecuteNonQuery();
            }
            for (int i = 1; i <= 12; i++)
            {
                var c = con.CreateCommand();
                c.CommandText = "INSERT OR IGNORE INTO GradKonfiguration (GradTyp, GradNummer, Bezeichnung, Kuerzel, Farbe, Sortierung) VALUES ('SG',$nr,$bez,$kz,$f,$s)";
                c.Parameters.AddWithValue("$nr", i); c.Parameters.AddWithValue("$bez", $"{i}. Schuelerstufe");
                c.Parameters.AddWithValue("$kz", $"{i}. SG"); c.Parameters.AddWithValue("$f", sgFarbe[i - 1]); c.Parameters.AddWithValue("$s", sort++);
                c.ExecuteNonQuery();
            }
            for (int i = 1; i <= 4; i++)
            {
                var c = con.CreateCommand();
                c.CommandText = "INSERT OR IGNORE INTO GradKonfiguration (GradTyp, GradNummer, Bezeichnung, Kuerzel, Farbe, Sortierung) VALUES ('HG',$nr,$bez,$kz,$f,$s)";
                c.Parameters.AddWithValue("$nr", i); c.Parameters.AddWithValue("$bez", $"{i}. Hoehere Stufe");
                c.Parameters.AddWithValue("$kz", $"{i}. HG"); c.Parameters.AddWithValue("$f", hgFarbe[i - 1]); c.Parameters.AddWithValue("$s", sort++);
                c.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Returns the member's grades ordered KG, SG, HG, with any other type last, and by number
        /// within each type. Any error, including a missing table, yields an empty or partial list,
        /// so a failure looks like a member without grades.
        /// </summary>
        public static List<Graduierung> GraduierungenLaden(int mitgliedId)
        {
            var liste = new List<Graduierung>();
            try
            {
                using var con = new SqliteConnection("Data Source=" + DbPfad);
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = @"SELECT Id, MitgliedId, GradTyp, GradNummer, Datum, Pruefer, Notizen
                    FROM Graduierungen WHERE MitgliedId = $mid
                    ORDER BY CASE GradTyp WHEN 'KG' THEN 1 WHEN 'SG' THEN 2 WHEN 'HG' THEN 3 ELSE 4 END, GradNummer";
                cmd.Parameters.AddWithValue("$mid", mitgliedId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    liste.Add(new Graduierung
                    {
                        Id = r.GetInt32(0),
                        MitgliedId = r.GetInt32(1),
                        GradTyp = r.IsDBNull(2) ? "" : r.GetString(2),
                        GradNummer = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                        Datum = r.IsDBNull(4) ? "" : r.GetString(4),
                        Pruefer = r.IsDBNull(5) ? "" : r.GetString(5),
                        Notizen = r.IsDBNull(6) ? "" : r.GetString(6)
                    });
            }
            catch { }
            return liste;
        }

        /// <summary>
        /// Ranks HG above SG above KG and takes the highest number within the winning type, so KG
        /// 12 plus SG 3 yields "3. SG". This matches the form of the default Kuerzel values. A
        /// member without grades, or any error, gives "", and the shown callers check for "" before
        /// overwriting Grad. It opens its own connection, so it sees only committed rows.
        /// </summary>
        public static string HoechstenGradErmitteln(int mitgliedId)
        {
            try
            {
                using var con = new SqliteConnection("Data Source=" + DbPfad);
                con.Open();
                var cmd = con.CreateCommand();
                // Hoechsten Grad: HG > SG > KG, hoechste Nummer
                cmd.CommandText = @"SELECT GradTyp, GradNummer FROM Graduierungen
                    WHERE MitgliedId = $mid
                    ORDER BY CASE GradTyp WHEN 'KG' THEN 1 WHEN 'SG' THEN 2 WHEN 'HG' THEN 3 ELSE 4 END DESC, GradNummer DESC
                    LIMIT 1";
                cmd.Parameters.AddWithValue("$mid", mitgliedId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    string typ = r.IsDBNull(0) ? "" : r.GetString(0);
                    int nr = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
                    return $"{nr}. {typ}";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Walks the scheme in Sortierung order and returns the first entry the member has not
        /// passed, so a gap is reported before anything above it. With SG 1 and SG 3 passed, the
        /// result is SG 2. When every entry it considers is passed, it returns an empty type,
        /// number 0 and the text "Alle Grade bestanden" in the Kuerzel slot.
        /// </summary>
        public static (string gradTyp, int gradNummer, string kuerzel) NaechstenGradErmitteln(int mitgliedId)
        {
            var grades = GraduierungenLaden(mitgliedId);
            var konfig = GradKonfigurationLaden();
            // Mitgliedstyp ermitteln
            string typ = "erwachsen";
            try
            {
                using var tCon = new Microsoft.Data.Sqlite.SqliteConnection(
                    "Data Source=" + DbPfad);
                tCon.Open();
                var tCmd = tCon.CreateCommand();
                tCmd.CommandText = "SELECT Typ FROM Mitglieder WHERE Id=$id";
                tCmd.Parameters.AddWithValue("$id", mitgliedId);
                var tResult = tCmd.ExecuteScalar();
                // A NULL Typ arrives as DBNull, whose text is empty, so it counts as not "kind".
                if (tResult != null) typ = tResult.ToString() ?? "erwachsen";
            }
            catch { }
            bool hatKgAbgelegt = grades.Exists(g => g.GradTyp == "KG");
            bool istKind = typ == "kind";
            // KG entries are skipped unless the member is a "kind" or already holds some KG grade.
            // An adult with SG 1 and 2 therefore gets SG 3 rather than KG 1.
            foreach (var k in konfig)
            {
                // KG-Grade nur fuer Kinder oder wer bereits KG-Grade abgelegt hat
                if (k.GradTyp == "KG" && !istKind && !hatKgAbgelegt)
                    continue;
                if (!grades.Exists(g => g.GradTyp == k.GradTyp && g.GradNummer == k.GradNummer))
                    return (k.GradTyp, k.GradNummer, k.Kuerzel);
            }
            return ("", 0, "Alle Grade bestanden");
        }

        /// <summary>
        /// Id 0 means a new row. INSERT OR IGNORE then drops, without an error, a grade the member
        /// already has with the same type and number. A non-zero Id updates that row in place but
        /// never changes its MitgliedId. Database errors are not caught here.
        /// </summary>
        public static void GraduierungSpeichern(Graduierung g)
        {
            using var con = new SqliteConnection("Data Source=" + DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            if (g.Id == 0)
                cmd.CommandText = "INSERT OR IGNORE INTO Graduierungen (MitgliedId, GradTyp, GradNummer, Datum, Pruefer, Notizen) VALUES ($mid,$gt,$gn,$d,$pr,$no)";
            else
            {
                cmd.CommandText = "UPDATE Graduierungen SET GradTyp=$gt, GradNummer=$gn, Datum=$d, Pruefer=$pr, Notizen=$no WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", g.Id);
            }
            // $mid is bound for both statements, but only the insert uses it.
            cmd.Parameters.AddWithValue("$mid", g.MitgliedId);
            cmd.Parameters.AddWithValue("$gt", g.GradTyp);
            cmd.Parameters.AddWithValue("$gn", g.GradNummer);
            cmd.Parameters.AddWithValue("$d", g.Datum);
            cmd.Parameters.AddWithValue("$pr", g.Pruefer);
            cmd.Parameters.AddWithValue("$no", g.Notizen);
            cmd.ExecuteNonQuery();
            // Grad-Feld im Mitglied aktualisieren
            string hoechsten = HoechstenGradErmitteln(g.MitgliedId);
            if (!string.IsNullOrEmpty(hoechsten))
            {
                var c2 = con.CreateCommand();
                c2.CommandText = "UPDATE Mitglieder SET Grad=$grad WHERE Id=$id";
                c2.Parameters.AddWithValue("$grad", hoechsten);
                c2.Parameters.AddWithValue("$id", g.MitgliedId);
                c2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes by row Id alone; mitgliedId is needed only to recompute the member's Grad
        /// afterwards.
        /// </summary>
        public static void GraduierungLoeschen(int id, int mitgliedId)
        {
            using var con = new SqliteConnection("Data Source=" + DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM Graduierungen WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
            // Grad-Feld aktualisieren
            string hoechsten = HoechstenGradErmitteln(mitgliedId);
            var c2 = con.CreateCommand();
            c2.CommandText = "UPDATE Mitglieder SET Grad=$grad WHERE Id=$id";
            c2.Parameters.AddWithValue("$grad", hoechsten);
            c2.Parameters.AddWithValue("$id", mitgliedId);
            c2.ExecuteNonQuery();
        }

        /// <summary>
        /// Wandelt alle Graduierungen eines Mitglieds von KG in SG oder umgekehrt um.
        /// KG 1→SG 1, KG 2→SG 2 usw. (Nummer bleibt erhalten)
        /// </summary>
        public static (int umgewandelt, int bereitsVorhanden) GradTypUmwandeln(
            int mitgliedId, string vonTyp, string nachTyp)
        {
            int umgewandelt = 0, bereitsVorhanden = 0;
            using var con = new SqliteConnection("Data Source=" + DbPfad);
            con.Open();
            // The lookups, type changes and member Typ update share one transaction. A failure in
            // any of them rolls all of them back, and the exception is then rethrown.
            using var tx = con.BeginTransaction();
            try
            {
                // Vorhandene Grade des Typs laden
                var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id, GradNummer FROM Graduierungen WHERE MitgliedId=$mid AND GradTyp=$von";
                cmd.Parameters.AddWithValue("$mid", mitgliedId);
                cmd.Parameters.AddWithValue("$von", vonTyp);
                // Collecting the rows first lets the reader close at the end of its using block
                // before the updates on the same connection start.
                var ids = new System.Collections.Generic.List<(int id, int nr)>();
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) ids.Add((r.GetInt32(0), r.GetInt32(1)));

                foreach (var (id, nr) in ids)
                {
                    // Pruefen ob Ziel-Grad bereits vorhanden
                    var cmd2 = con.CreateCommand();
                    cmd2.Transaction = tx;
                    cmd2.CommandText = "SELECT COUNT(*) FROM Graduierungen WHERE MitgliedId=$mid AND GradTyp=$nach AND GradNummer=$nr";
                    cmd2.Parameters.AddWithValue("$mid", mitgliedId);
                    cmd2.Parameters.AddWithValue("$nach", nachTyp);
                    cmd2.Parameters.AddWithValue("$nr", nr);
                    // When the target grade already exists, the UNIQUE constraint would reject the
                    // change. This source row therefore keeps its old type and is only counted.
                    // For example, converting KG 1, 2 and 3 to SG while SG 2 exists turns KG 1 and
                    // 3 into SG 1 and 3, leaves KG 2 alone and returns (2, 1).
                    if ((long)(cmd2.ExecuteScalar() ?? 0L) > 0) { bereitsVorhanden++; continue; }

                    // Typ aendern
                    var cmd3 = con.CreateCommand();
                    cmd3.Transaction = tx;
                    cmd3.CommandText = "UPDATE Graduierungen SET GradTyp=$nach WHERE Id=$id";
                    cmd3.Parameters.AddWithValue("$nach", nachTyp);
                    cmd3.Parameters.AddWithValue("$id", id);
                    cmd3.ExecuteNonQuery();
                    umgewandelt++;
                }

                // Typ im Mitglied an den Ziel-Gradtyp anpassen
                string? neuerTyp = nachTyp switch { "KG" => "kind", "SG" => "erwachsen", _ => null };
                if (neuerTyp != null)
                {
                    var cmd4 = con.CreateCommand();
                    cmd4.Transaction = tx;
                    cmd4.CommandText = "UPDATE Mitglieder SET Typ=$typ WHERE Id=$id";
                    cmd4.Parameters.AddWithValue("$typ", neuerTyp);
                    cmd4.Parameters.AddWithValue("$id", mitgliedId);
                    cmd4.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch { tx.Rollback(); throw; }

            // Hoechsten Grad neu berechnen
            string hoechsten = HoechstenGradErmitteln(mitgliedId);
            if (!string.IsNullOrEmpty(hoechsten))
            {
                var c = con.CreateCommand();
                c.CommandText = "UPDATE Mitglieder SET Grad=$grad WHERE Id=$id";
                c.Parameters.AddWithValue("$grad", hoechsten);
                c.Parameters.AddWithValue("$id", mitgliedId);
                c.ExecuteNonQuery();
            }
            return (umgewandelt, bereitsVorhanden);
        }


        /// <summary>
        /// Returns the scheme in Sortierung order, which is the order NaechstenGradErmitteln walks.
        /// NULL columns fall back to "", "#CCCCCC" or 0, matching the table defaults, and errors
        /// give an empty list.
        /// </summary>
        public static List<GradKonfiguration> GradKonfigurationLaden()
        {
            var liste = new List<GradKonfiguration>();
            try
            {
                using var con = new SqliteConnection("Data Source=" + DbPfad);
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT Id, GradTyp, GradNummer, Bezeichnung, Kuerzel, Farbe, Sortierung FROM GradKonfiguration ORDER BY Sortierung";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    liste.Add(new GradKonfiguration
                    {
                        Id = r.GetInt32(0),
                        GradTyp = r.IsDBNull(1) ? "" : r.GetString(1),
                        GradNummer = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                        Bezeichnung = r.IsDBNull(3) ? "" : r.GetString(3),
                        Kuerzel = r.IsDBNull(4) ? "" : r.GetString(4),
                        Farbe = r.IsDBNull(5) ? "#CCCCCC" : r.GetString(5),
                        Sortierung = r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6))
                    });
            }
            catch { }
            return liste;
        }

        /// <summary>
        /// Id 0 inserts with INSERT OR REPLACE. If that type and number already exist, SQLite
        /// deletes the old row and inserts this one under a new Id, so a duplicate overwrites here,
        /// whereas a duplicate grade is dropped. A non-zero Id updates the row. Giving it the type
        /// and number of another row fails on the UNIQUE constraint.
        /// </summary>
        public static void GradKonfigurationSpeichern(GradKonfiguration k)
        {
            using var con = new SqliteConnection("Data Source=" + DbPfad);
            con.Open();
            var cmd = con.CreateCommand();
            if (k.Id == 0)
                cmd.CommandText = "INSERT OR REPLACE INTO GradKonfiguration (GradTyp, GradNummer, Bezeichnung, Kuerzel, Farbe, Sortierung) VALUES ($gt,$gn,$bez,$kz,$f,$s)";
            else
            {
                cmd.CommandText = "UPDATE GradKonfiguration SET GradTyp=$gt, GradNummer=$gn, Bezeichnung=$bez, Kuerzel=$kz, Farbe=$f, Sortierung=$s WHERE Id=$id";
                cmd.Parameters.AddWithValue("$id", k.Id);
            }
            cmd.Parameters.AddWithValue("$gt", k.GradTyp);
            cmd.Parameters.AddWithValue("$gn", k.GradNummer);
            cmd.Parameters.AddWithValue("$bez", k.Bezeichnung);
            cmd.Parameters.AddWithValue("$kz", k.Kuerzel);
            cmd.Parameters.AddWithValue("$f", k.Farbe);
            cmd.Parameters.AddWithValue("$s", k.Sortierung);
            cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Copies passed grades from the older database, where each mitglieder row holds them as
        /// JSON text, and returns how many inserts ran. Members are matched only by first and last
        /// name: the first match wins and unmatched rows are skipped. Malformed JSON skips only
        /// that member. A failure opening either database ends the import and returns the count
        /// reached so far.
        /// </summary>
        public static int GraduierungenAusV2Importieren(string v2DbPfad)
        {
            int importiert = 0;
            try
            {
                using var v2Con = new SqliteConnection("Data Source=" + v2DbPfad);
                v2Con.Open();
                var cmd = v2Con.CreateCommand();
                cmd.CommandText = "SELECT id, vorname, nachname, grades FROM mitglieder WHERE grades IS NOT NULL AND grades != '' AND grades != 'null'";
                using var r = cmd.ExecuteReader();
                using var con = new SqliteConnection("Data Source=" + DbPfad);
                con.Open();
                while (r.Read())
                {
                    string vn = r.IsDBNull(1) ? "" : r.GetString(1);
                    string nn = r.IsDBNull(2) ? "" : r.GetString(2);
                    string gradesJson = r.IsDBNull(3) ? "" : r.GetString(3);
                    if (string.IsNullOrEmpty(gradesJson)) continue;
                    // Mitglied in v3 suchen
                    var cmd2 = con.CreateCommand();
                    cmd2.CommandText = "SELECT Id FROM Mitglieder WHERE Vorname=$vn AND Nachname=$nn LIMIT 1";
                    cmd2.Parameters.AddWithValue("$vn", vn); cmd2.Parameters.AddWithValue("$nn", nn);
                    // ExecuteScalar yields null when no current member has that name.
                    var mId = cmd2.ExecuteScalar();
                    if (mId == null) continue;
                    int mitgliedId = Convert.ToInt32(mId);
                    // JSON parsen
                    try
                    {
                        var parsed = System.Text.Json.JsonDocument.Parse(gradesJson).RootElement;
                        // Each group is an array whose position becomes the grade number. Counting
                        // starts at 1 and includes every element, checked or not, but only
                        // elements with "checked": true are inserted. For example, "schueler":
                        // [{"checked":false},{"checked":true}] inserts SG 2.
                        void importGruppe(string gruppenName, string gradTyp)
                        {
                            if (!parsed.TryGetProperty(gruppenName, out var gruppe)) return;
                            int nr = 1;
                            foreach (var g in gruppe.EnumerateArray())
                            {
                                // A "checked" value that is not a boolean throws. The catch below
                                // then abandons the rest of this member, while grades already
                                // inserted for them remain.
                                if (g.TryGetProperty("checked", out var chk) && chk.GetBoolean())
                                {
                                    string datum = g.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
                                    var ins = con.CreateCommand();
                                    ins.CommandText = "INSERT OR IGNORE INTO Graduierungen (MitgliedId, GradTyp, GradNummer, Datum) VALUES ($mid,$gt,$gn,$d)";
                                    ins.Parameters.AddWithValue("$mid", mitgliedId);
                                    ins.Parameters.AddWithValue("$gt", gradTyp);
                                    ins.Parameters.AddWithValue("$gn", nr);
                                    ins.Parameters.AddWithValue("$d", datum);
                                    // The counter grows for every insert executed, including
                                    // inserts ignored because the member already had that grade.
                                    ins.ExecuteNonQuery(); importiert++;
                                }
                                nr++;
                            }
                        }
                        importGruppe("kinder", "KG");
                        importGruppe("schueler", "SG");
                        importGruppe("hoeher", "HG");
                        // Grad-Feld aktualisieren
                        string hGrad = HoechstenGradErmitteln(mitgliedId);
                        if (!string.IsNullOrEmpty(hGrad))
                        {
                            var c3 = con.CreateCommand();
                            c3.CommandText = "UPDATE Mitglieder SET Grad=$grad WHERE Id=$id";
                            c3.Parameters.AddWithValue("$grad", hGrad);
                            c3.Parameters.AddWithValue("$id", mitgliedId);
                            c3.ExecuteNonQuery();
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return importiert;
        }

        /// <summary>Stellt sicher dass alle Tabellen existieren.
        /// Kann mehrfach aufgerufen werden.</summary>
        public static void SchemaVervollstaendigen()
        {
            // Runs one table creator and swallows its exception, so a failing creator does not
            // stop the ones after it.
            void Sicher(System.Action a, string name)
            {
                try { a(); }
                catch (System.Exception ex)
                { System.Diagnostics.Trace.TraceError($"Tabelle '{name}' konnte nicht angelegt werden: {ex}"); }
            }
            // The creators run in this order. GraduierungTabellen is not called here and needs its
            // own call.
            Sicher(SchulprofilView.TabelleAnlegen, "Schulprofil");
            Sicher(UrkundenLayout.TabelleAnlegen, "UrkundenLayout");
            Sicher(EinstellungenView.TabelleAnlegen, "Benutzer");
            Sicher(TrainerView.TabelleAnlegen, "Trainer");
            Sicher(BeitraegeView.TabelleAnlegen, "Beitragszahlungen");
            Sicher(QuittungenView.TabelleAnlegen, "Quittungen");
            Sicher(OfficeView.TabellenAnlegen, "Office");
            Sicher(KontoauszugView.TabellenAnlegen, "Kontoauszug");
            Sicher(TrainerboardView.TabellenAnlegen, "Trainerboard");
            Sicher(GeburtstagTabellenAnlegen, "Geburtstage");
            Sicher(ZahlungsTabellenAnlegen, "Zahlungen");
        }
    }
}
