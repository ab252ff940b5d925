/*
 * Maps five-character postal codes to place names through an in-memory dictionary that is filled
 * once, lazily, on the first lookup. That first fill reads the PlzOrte table from the SQLite
 * database. Only if the table yields nothing is a semicolon-separated CSV searched in fixed
 * locations, parsed, written into the table in one transaction and copied into the dictionary, so
 * later starts read from the database. Load failures are swallowed and leave the dictionary empty
 * or partial. After that, lookups return null, and no reload is attempted for the rest of the
 * process.
 */
namespace SifuOrga;

/// <summary>
/// Offline-PLZ-Datenbank: PLZ → Ortsname.
///
/// Die Datenbank wird aus einer CSV-Datei importiert. Beim ersten Zugriff
/// wird geprueft, ob die PlzOrte-Tabelle in der SQLite-DB Daten enthaelt -
/// falls nicht, wird die CSV einmalig importiert.
/// </summary>
public static class PlzService
{
    /// <summary>Liefert den Ortsnamen zu einer PLZ, falls bekannt.</summary>
    public static string? OrtFuerPlz(string plz)
    {
        // No trimming is done, so "1234" or " 12345" return null without touching the database.
        if (string.IsNullOrWhiteSpace(plz) || plz.Length != 5) return null;
        EnsureLoaded();
        // Unknown codes also give null.
        return _cache is not null && _cache.TryGetValue(plz, out var ort) ? ort : null;
    }

    /// <summary>
    /// Stays null until the first load; once assigned it is never replaced, even when it ends up
    /// empty.
    /// </summary>
    private static Dictionary<string, string>? _cache = null;
    private static readonly object _lock = new();
    private static volatile bool _geladen = false;

    /// <summary>
    /// Double-checked: the outer test skips the lock once loaded, and the inner test stops a thread
    /// that waited on the lock from loading a second time.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_geladen) return;
        lock (_lock)
        {
            if (_cache is not null) return;
            // Assigned before loading because both loaders write straight into it.
            _cache = new Dictionary<string, string>();
            // A missing or unreadable database leaves the dictionary empty, which then triggers
            // the CSV import below.
            try { LadeAusDb(); } catch { }

            // Falls keine DB-Daten vorhanden, einmal aus CSV importieren
            if (_cache.Count == 0)
            {
                try { LadeAusCsv(); } catch { /* CSV fehlt - keine PLZ-Vorschlaege */ }
            }
            _geladen = true;
        }
    }

    private static void LadeAusDb()
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();
        var chk = conn.CreateCommand();
        chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='PlzOrte'";
        // Checking sqlite_master lets a database without the table return quietly instead of
        // failing on the SELECT.
        if ((long)(chk.ExecuteScalar() ?? 0L) == 0L) return; // Tabelle existiert noch nicht

        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Plz, Ort FROM PlzOrte";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            _cache![r.GetString(0)] = r.GetString(1);
    }

    private static void LadeAusCsv()
    {
        // Mehrere moegliche Pfade
        var moeglichePfade = new[]
        {
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plz_orte.csv"),
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "plz_orte.csv"),
            @"D:\SifuOrga\SifuOrga\SifuOrga\Resources\plz_orte.csv",
        };
        // The first path that exists wins, in the listed order.
        var pfad = moeglichePfade.FirstOrDefault(System.IO.File.Exists);
        if (pfad is null) return;

        // Werte parsen
        var daten = new Dictionary<string, string>();
        foreach (var zeile in System.IO.File.ReadLines(pfad, System.Text.Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(zeile) || zeile.StartsWith("#")) continue;
            // Only the first two fields are used, e.g. "12345";"Musterstadt" gives 12345 →
            // Musterstadt; short lines, codes not five long and empty names are skipped, and later
            // duplicates overwrite earlier ones.
            var teile = zeile.Split(';');
            if (teile.Length < 2) continue;
            var plz = teile[0].Trim().Trim('"');
            var ort = teile[1].Trim().Trim('"');
            if (plz.Length != 5 || string.IsNullOrEmpty(ort)) continue;
            daten[plz] = ort;
        }
        // With nothing parsed no table is created, so the CSV is tried again on the next process
        // start.
        if (daten.Count == 0) return;

        // Cache aktualisieren
        foreach (var kv in daten)
            _cache![kv.Key] = kv.Value;

        // In SQLite einspielen (Bulk-Insert)
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatenbankService.DbPfad);
        conn.Open();
        var create = conn.CreateCommand();
        create.CommandText = @"CREATE TABLE IF NOT EXISTS PlzOrte (Plz TEXT PRIMARY KEY, Ort TEXT NOT NULL)";
        create.ExecuteNonQuery();

        // One transaction commits all rows together; INSERT OR REPLACE lets a repeated import
        // overwrite rows by their primary key.
        using var tx = conn.BeginTransaction();
        foreach (var kv in daten)
        {
            var c = conn.CreateCommand();
            c.CommandText = "INSERT OR REPLACE INTO PlzOrte (Plz, Ort) VALUES ($p, $o)";
            c.Parameters.AddWithValue("$p", kv.Key);
            c.Parameters.AddWithValue("$o", kv.Value);
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
