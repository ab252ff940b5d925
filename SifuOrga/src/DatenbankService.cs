/*
 * Prepares the SQLite database at startup. It resolves the database and photo paths from the
 * configuration, falling back to standard paths. It then creates the base tables, seeds an admin
 * user and applies a long series of additive migrations, all on one open connection. Each
 * migration sits in its own try block whose error is discarded, so an ADD COLUMN that meets an
 * existing column or an absent table has no effect, and the method can run again on every start.
 * The one structural migration rebuilds TrainerEinsatz inside a transaction when its unique index
 * still lacks TrainerId. Server mode then starts discovery on the API port, and
 * SchemaVervollstaendigen runs, followed by the Schulprofil columns on the table it creates.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public static partial class DatenbankService
    {
        /// <summary>
        /// Sets two pieces of shared static state, DbPfad and FotoService.FotoOrdner, before
        /// opening a connection built from DbPfad. Every statement afterwards is either idempotent
        /// or guarded, so a fresh file and a file from an older schema both end with the same
        /// columns.
        /// </summary>
        public static void Initialisieren()
        {
            // An empty or null active path falls back to the standard path, so DbPfad is non-empty
            // by the time Path.GetDirectoryName and the connection string use it.
            DbPfad = AppConfig.Instanz.AktiverDbPfad;
            if (string.IsNullOrEmpty(DbPfad))
                DbPfad = AppConfig.StandardDbPfad;

            // Same fallback for the photo folder. It is assigned before FotoService.Initialisieren
            // is called, so that call sees the resolved folder.
            FotoService.FotoOrdner = AppConfig.Instanz.AktiverFotoPfad;
            if (string.IsNullOrEmpty(FotoService.FotoOrdner))
                FotoService.FotoOrdner = AppConfig.StandardFotoPfad;

            // Ordner anlegen falls nicht vorhanden
            Directory.CreateDirectory(Path.GetDirectoryName(DbPfad)!);

            // Runs after the database folder is created and before the connection opens. It sits
            // outside any try, so a throw here stops the whole setup.
            FotoService.Initialisieren();

            // SQLite creates the database file when it does not exist, which is why only the
            // directory had to be created beforehand.
            using var con = new SqliteConnection($"Data Source={DbPfad}");
            // A bad path or a locked file throws here, out of Initialisieren, after FotoService
            // has already been initialised.
            con.Open();
            // Base schema, executed in array order. The UNIQUE constraints carry rules the data
            // must keep: one attendance row per member, course and date; one fee row per member
            // and month; unique invoice numbers and user names; one trainer assignment per course,
            // date and trainer. INSERT OR IGNORE skips the admin seed when a user named admin
            // already exists, so an existing admin keeps its stored hash and role.
            string[] tabellen = {
                @"CREATE TABLE IF NOT EXISTS Mitglieder (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Vorname TEXT NOT NULL,
                    Nachname TEXT NOT NULL,
                    Geburt TEXT DEFAULT '',
                    Typ TEXT DEFAULT 'erwachsen',
                    Strasse TEXT DEFAULT '',
                    Plz TEXT DEFAULT '',
                    Ort TEXT DEFAULT '',
                    Telefon TEXT DEFAULT '',
                    Email TEXT DEFAULT '',
                    Status TEXT DEFAULT 'aktiv',
                    Grad TEXT DEFAULT '',
                    VBeginn TEXT DEFAULT '',
                    VLaufzeit TEXT DEFAULT '',
                    VPreis TEXT DEFAULT '',
                    Tshirt TEXT DEFAULT '',
                    ErzVorname TEXT DEFAULT '',
                    ErzNachname TEXT DEFAULT '',
                    ErzTelefon TEXT DEFAULT '',
                    ErzEmail TEXT DEFAULT '',
                    ErzAdresse TEXT DEFAULT '',
                    Notizen TEXT DEFAULT '',
                    KuendigungsDatum TEXT DEFAULT '',
                    FotoEinwilligung TEXT DEFAULT '',
                    FotoPfad TEXT DEFAULT '',
                    Barcode TEXT DEFAULT '' UNIQUE
                )",
                @"CREATE TABLE IF NOT EXISTS Kurse (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Tag TEXT DEFAULT '',
                    Zeit TEXT DEFAULT '',
                    Trainer TEXT DEFAULT '',
                    Beschreibung TEXT DEFAULT '',
                    Aktiv INTEGER DEFAULT 1
                )",
                @"CREATE TABLE IF NOT EXISTS Tarife (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Bezeichnung TEXT NOT NULL,
                    Typ TEXT DEFAULT 'erwachsen',
                    Laufzeit TEXT DEFAULT '',
                    Preis REAL DEFAULT 0,
                    Aktiv INTEGER DEFAULT 1
                )",
                @"CREATE TABLE IF NOT EXISTS Trainer (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Vorname TEXT NOT NULL,
                    Nachname TEXT NOT NULL,
                    Email TEXT DEFAULT '',
                    Telefon TEXT DEFAULT '',
                    Qualifikation TEXT DEFAULT '',
                    Notizen TEXT DEFAULT '',
                    Aktiv INTEGER DEFAULT 1
                )",
                @"CREATE TABLE IF NOT EXISTS Anwesenheit (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    MitgliedId INTEGER NOT NULL,
                    KursId INTEGER NOT NULL,
                    Datum TEXT NOT NULL,
                    Uhrzeit TEXT NOT NULL,
                    UNIQUE(MitgliedId, KursId, Datum)
                )",
                @"CREATE TABLE IF NOT EXISTS Pruefungen (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    MitgliedId INTEGER NOT NULL,
                    Datum TEXT NOT NULL,
                    Grad TEXT NOT NULL,
                    Ergebnis TEXT DEFAULT 'bestanden',
                    Pruefer TEXT DEFAULT '',
                    Notizen TEXT DEFAULT ''
                )",
                @"CREATE TABLE IF NOT EXISTS Beitragszahlungen (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    MitgliedId INTEGER NOT NULL,
                    MitgliedName TEXT DEFAULT '',
                    Monat TEXT NOT NULL,
                    Betrag REAL DEFAULT 0,
                    Bezahlt INTEGER DEFAULT 0,
                    BezahltAm TEXT DEFAULT '',
                    Zahlungsart TEXT DEFAULT '',
                    Notiz TEXT DEFAULT '',
                    UNIQUE(MitgliedId, Monat)
                )",
                @"CREATE TABLE IF NOT EXISTS Rechnungen (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    RechnungsNr TEXT NOT NULL UNIQUE,
                    Typ TEXT DEFAULT 'Rechnung',
                    MitgliedId INTEGER,
                    EmpfaengerName TEXT DEFAULT '',
                    EmpfaengerAdresse TEXT DEFAULT '',
                    EmpfaengerEmail TEXT DEFAULT '',
                    MitgliedName TEXT DEFAULT '',
                    Datum TEXT DEFAULT '',
                    FaelligAm TEXT DEFAULT '',
                    Zahlungsstatus TEXT DEFAULT 'Entwurf',
                    Anmerkungen TEXT DEFAULT '',
                    Netto REAL DEFAULT 0,
                    MwstBetrag REAL DEFAULT 0,
                    Brutto REAL DEFAULT 0
                )",
                @"CREATE TABLE IF NOT EXISTS RechnungsPositionen (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    RechnungId INTEGER NOT NULL,
                    Pos INTEGER DEFAULT 1,
                    Bezeichnung TEXT DEFAULT '',
                    Menge REAL DEFAULT 1,
                    Einzelpreis REAL DEFAULT 0,
                    MwstProzent REAL DEFAULT 19,
                    FOREIGN KEY(RechnungId) REFERENCES Rechnungen(Id) ON DELETE CASCADE
                )",
                // Artikelstamm (Beitragsart)
                @"CREATE TABLE IF NOT EXISTS Artikel (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Bezeichnung TEXT NOT NULL,
                    Beschreibung TEXT DEFAULT '',
                    Preis REAL DEFAULT 0,
                    MwstProzent REAL DEFAULT 19,
                    Kategorie TEXT DEFAULT '',
                    Aktiv INTEGER DEFAULT 1
                )",
                @"CREATE TABLE IF NOT EXISTS Benutzer (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Username TEXT NOT NULL UNIQUE,
                    PasswordHash TEXT NOT NULL,
                    Rolle TEXT DEFAULT 'Trainer',
                    Aktiv INTEGER DEFAULT 1,
                    LetzterLogin TEXT DEFAULT ''
                )",
                @"CREATE TABLE IF NOT EXISTS TrainerEinsatz (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    KursId INTEGER NOT NULL,
                    Datum TEXT NOT NULL,
                    TrainerId INTEGER DEFAULT 0,
                    TrainerName TEXT DEFAULT '',
                    UNIQUE(KursId, Datum, TrainerId)
                )",
                @"INSERT OR IGNORE INTO Benutzer (Username, PasswordHash, Rolle, Aktiv)
                    VALUES ('admin',
                    '240be518fabd2724ddb6f04eeb1da5967448d7e831c08c8fa822809f74c720a9',
                    'Admin', 1)",
            };
            // These statements run without a try, so any failure in the base schema propagates out
            // of Initialisieren; unlike the migrations below, they must succeed. The admin seed
            // works only because Benutzer is created earlier in the same array.
            foreach (var sql in tabellen)
            { var c = con.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
            // ── Graduierungs- & Technik-System ────────────────────────────────
            GraduierungTabellen(con);
            // Both helpers receive the already open connection. They run after the base tables
            // exist and before the column migrations below.
            InteressentenTabellenAnlegen(con);

            // Migration: FotoPfad-Spalte zu Mitglieder hinzufügen (falls DB älter)
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN FotoPfad TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Migration: Trainer-Tabelle
            try { var c = con.CreateCommand(); c.CommandText = "CREATE TABLE IF NOT EXISTS Trainer (Id INTEGER PRIMARY KEY AUTOINCREMENT, Vorname TEXT NOT NULL, Nachname TEXT NOT NULL, Email TEXT DEFAULT '', Telefon TEXT DEFAULT '', Qualifikation TEXT DEFAULT '', Notizen TEXT DEFAULT '', Aktiv INTEGER DEFAULT 1)"; c.ExecuteNonQuery(); } catch { }
            // Migration: Beitragszahlungen
            try { var c = con.CreateCommand(); c.CommandText = "CREATE TABLE IF NOT EXISTS Beitragszahlungen (Id INTEGER PRIMARY KEY AUTOINCREMENT, MitgliedId INTEGER NOT NULL, MitgliedName TEXT DEFAULT '', Monat TEXT NOT NULL, Betrag REAL DEFAULT 0, Bezahlt INTEGER DEFAULT 0, BezahltAm TEXT DEFAULT '', Zahlungsart TEXT DEFAULT '', Notiz TEXT DEFAULT '', UNIQUE(MitgliedId, Monat))"; c.ExecuteNonQuery(); } catch { }
            // On a fresh database the CREATE above already includes MitgliedName and Zahlungsart.
            // These ALTERs then fail with a duplicate-column error that the catch discards, so
            // they only add columns to tables built by an older schema.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN MitgliedName TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN Zahlungsart TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Migration: Artikelstamm
            try { var c = con.CreateCommand(); c.CommandText = "CREATE TABLE IF NOT EXISTS Artikel (Id INTEGER PRIMARY KEY AUTOINCREMENT, Bezeichnung TEXT NOT NULL, Beschreibung TEXT DEFAULT '', Preis REAL DEFAULT 0, MwstProzent REAL DEFAULT 19, Kategorie TEXT DEFAULT '', Aktiv INTEGER DEFAULT 1)"; c.ExecuteNonQuery(); } catch { }
            // Migration: Anzeigename für Benutzer
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Benutzer ADD COLUMN Anzeigename TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Migration: Barcode-Spalte für Mitglieder (für Check-In-Scanner)
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Barcode TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Bestehende Mitglieder ohne Barcode: Id als Fallback-Barcode setzen
            try { var c = con.CreateCommand(); c.CommandText = "UPDATE Mitglieder SET Barcode=CAST(Id AS TEXT) WHERE Barcode IS NULL OR Barcode=''"; c.ExecuteNonQuery(); } catch { }
            // Migration: TrainerEinsatz-Tabelle (Kursplan ↔ Trainer-Zuordnung)
            try { var c = con.CreateCommand(); c.CommandText = "CREATE TABLE IF NOT EXISTS TrainerEinsatz (Id INTEGER PRIMARY KEY AUTOINCREMENT, KursId INTEGER NOT NULL, Datum TEXT NOT NULL, TrainerId INTEGER DEFAULT 0, TrainerName TEXT DEFAULT '', UNIQUE(KursId, Datum, TrainerId))"; c.ExecuteNonQuery(); } catch { }

            // Migration: alter UNIQUE(KursId, Datum) → UNIQUE(KursId, Datum, TrainerId)
            // (ältere Installationen scheiterten beim Speichern per ON CONFLICT(KursId, Datum, TrainerId))
            try
            {
                // Feststellen, ob der alte Constraint noch existiert
                bool alterIndex = false;
                {
                    // Looks for a unique index that covers KursId and Datum but not TrainerId.
                    // SQLite backs each UNIQUE table constraint with an automatic index, so an
                    // older two-column constraint shows up in this list.
                    var chk = con.CreateCommand();
                    chk.CommandText = "PRAGMA index_list('TrainerEinsatz')";
                    using var r = chk.ExecuteReader();
                    while (r.Read())
                    {
                        // index_list reports 1 in its unique column for unique indexes; non-unique
                        // indexes are passed over without inspecting their columns.
                        if (Convert.ToInt32(r["unique"]) == 1)
                        {
                            string idxName = r["name"]!.ToString()!;
                            var q = con.CreateCommand();
                            q.CommandText = $"PRAGMA index_info('{idxName.Replace("'", "''")}')";
                            // index_info returns one row per indexed column, so the collected
                            // names describe exactly the column set of this index.
                            var spalten = new System.Collections.Generic.List<string>();
                            using var r2 = q.ExecuteReader();
                            while (r2.Read()) spalten.Add(r2["name"]!.ToString()!);
                            // For an index on (KursId, Datum) the test is true and the loop stops.
                            // For (KursId, Datum, TrainerId) it is false, so a table already
                            // rebuilt, or created fresh by the statements above, never triggers
                            // the rebuild.
                            if (spalten.Contains("KursId") && spalten.Contains("Datum") && !spalten.Contains("TrainerId"))
                            { alterIndex = true; break; }
                        }
                    }
                }
                // SQLite cannot change a table constraint in place, so the table is renamed,
                // recreated with the three-column constraint and refilled. If any step throws, the
                // transaction is disposed without Commit and rolled back, the outer catch discards
                // the error, and the old table stays as it was.
                if (alterIndex)
                {
                    // Tabelle mit dem korrekten Constraint neu anlegen und Daten übernehmen
                    using var tx = con.BeginTransaction();
                    // Microsoft.Data.Sqlite requires every command on a connection with an open
                    // transaction to carry that transaction, so the helper assigns tx to each
                    // command it creates.
                    void Exec(string sql) { var q = con.CreateCommand(); q.Transaction = tx; q.CommandText = sql; q.ExecuteNonQuery(); }
                    // Renaming first frees the name TrainerEinsatz for the new table, while the
                    // rows stay readable under TrainerEinsatz_Alt.
                    Exec("ALTER TABLE TrainerEinsatz RENAME TO TrainerEinsatz_Alt");
                    Exec(@"CREATE TABLE TrainerEinsatz (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        KursId INTEGER NOT NULL,
                        Datum TEXT NOT NULL,
                        TrainerId INTEGER DEFAULT 0,
                        TrainerName TEXT DEFAULT '',
                        UNIQUE(KursId, Datum, TrainerId)
                    )");
                    // Copying Id keeps existing row ids unchanged. Rows were already unique on
                    // KursId and Datum under the old constraint, so no copied row can violate the
                    // wider constraint that adds TrainerId.
                    Exec(@"INSERT INTO TrainerEinsatz (Id, KursId, Datum, TrainerId, TrainerName)
                        SELECT Id, KursId, Datum, TrainerId, TrainerName FROM TrainerEinsatz_Alt");
                    // The old table is dropped only after the copy and inside the same
                    // transaction, so a failed copy never loses rows.
                    Exec("DROP TABLE TrainerEinsatz_Alt");
                    // Commit makes the rename, create, copy and drop visible together. Until then
                    // other readers still see the old table.
                    tx.Commit();
                }
            }
            catch { }

            // Migration: Zahlungsweise, Fälligkeitstag, Verzugskosten, Mahnstufe, Erinnerungsdaten
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Zahlungsweise TEXT DEFAULT 'monatlich'"; c.ExecuteNonQuery(); } catch { }
            // SQLite fills a newly added column with its DEFAULT in every existing row. Older
            // members therefore read Faelligkeitstag 5, Verzugskosten 0 and Mahnstufe 0 rather
            // than NULL.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Faelligkeitstag INTEGER DEFAULT 5"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Verzugskosten REAL DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Mahnstufe INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN LetzteErinnerung TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Same pattern for fee rows: existing payments get an empty Faelligkeitsdatum,
            // 'monatlich' as Zahlungsweise, and 0 for Mahnstufe, MahnkostenBetrag and
            // ErinnerungGesendet.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN Faelligkeitsdatum TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN Zahlungsweise TEXT DEFAULT 'monatlich'"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN Mahnstufe INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN MahnkostenBetrag REAL DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN ErinnerungGesendet INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            // Tarife gets the same payment-schedule pair as Mitglieder, with the same defaults of
            // 'monatlich' and 5.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Tarife ADD COLUMN Zahlungsweise TEXT DEFAULT 'monatlich'"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Tarife ADD COLUMN Faelligkeitstag INTEGER DEFAULT 5"; c.ExecuteNonQuery(); } catch { }
            // ── Reserve-Felder (zukünftige Erweiterungen ohne DB-Migration) ──
            // Mitglieder: 3x Text, 2x Zahl, 2x Ganzzahl
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Reserve1 TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Reserve columns get neutral defaults, empty text or 0, so existing rows hold values
            // that read the same as unset.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Reserve2 TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Reserve3 TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN ReserveZahl1 REAL DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN ReserveZahl2 REAL DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN ReserveInt1 INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN ReserveInt2 INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            // Trainer-Barcode (für schnellere Identifikation per Barcodescanner)
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN TrainerBarcode TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }

            // Trainer-Vergütung: Stundensatz + Funktion
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Stundensatz TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Stundensatz is stored as TEXT here and on Trainer, so any arithmetic on it has to
            // parse the text first.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN Funktion TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }

            // SEPA / SDD-Felder für Mitglieder
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaIban TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // All SEPA text fields default to empty, so existing members carry no account data
            // until it is entered.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaBic TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaKontoinhaber TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaMandatsRef TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaMandatsDatum TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Existing members get 'FRST' as their direct-debit sequence type; under the SEPA
            // scheme FRST marks a first collection under a mandate.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaLastschriftart TEXT DEFAULT 'FRST'"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaBank TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // The mandate flag is an integer that defaults to 0, in the same 0/1 style as Aktiv
            // and Bezahlt elsewhere in the schema.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Mitglieder ADD COLUMN SepaMandatVorhanden INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }

            // Trainer: Stundensatz ergänzen
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Trainer ADD COLUMN Stundensatz TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Beitragszahlungen Reserve
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN Reserve1 TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Beitragszahlungen gets one reserve column of each type: text, real and integer.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN ReserveZahl1 REAL DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Beitragszahlungen ADD COLUMN ReserveInt1 INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            // Tarife Reserve
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Tarife ADD COLUMN Reserve1 TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Tarife gets only a text reserve and a real reserve.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Tarife ADD COLUMN ReserveZahl1 REAL DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            // Migration: Lizenz-Tabelle (1 Zeile, id=1)
            try { var c = con.CreateCommand(); c.CommandText = @"CREATE TABLE IF NOT EXISTS Lizenz (
                    Id INTEGER PRIMARY KEY CHECK (Id = 1),
                    Lizenznummer TEXT DEFAULT '',
                    Aktivierungscode TEXT DEFAULT '',
                    ServerInstallationsId TEXT DEFAULT '',
                    ServerName TEXT DEFAULT '',
                    AktiviertAm TEXT DEFAULT '')"; c.ExecuteNonQuery(); } catch { }

            // Migration: Uhrzeit-Spalte für TrainerEinsatz
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE TrainerEinsatz ADD COLUMN Uhrzeit TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }

            // ── Live-Bewertung beim Check-in ──
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Anwesenheit ADD COLUMN Bewertung INTEGER NULL DEFAULT NULL"; c.ExecuteNonQuery(); } catch { }
            // The rating columns are nullable with a NULL default, so older attendance rows carry
            // no rating at all, which stays distinguishable from an explicit 0.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Anwesenheit ADD COLUMN BewertungForm INTEGER NULL DEFAULT NULL"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Anwesenheit ADD COLUMN BewertungTechniken INTEGER NULL DEFAULT NULL"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Anwesenheit ADD COLUMN BewertungAnwendung INTEGER NULL DEFAULT NULL"; c.ExecuteNonQuery(); } catch { }

            // Server-Modus: Auto-Discovery-Responder
            if (AppConfig.Instanz.IstServer)
                ServerDiscovery.ServerStarten(AppConfig.Instanz.ApiPort);

            // Runs after the discovery start and every migration but the Schulprofil ones below,
            // which need the table it creates. It takes no connection
            // argument; con, declared with using var, is still open here and is disposed only when
            // Initialisieren returns.
            SchemaVervollstaendigen();

            // Schulprofil erweitert
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ErinnerungNachTagen INTEGER DEFAULT 5"; c.ExecuteNonQuery(); } catch { }
            // SchulprofilView.TabelleAnlegen in SchemaVervollstaendigen creates the table, so these
            // ALTERs run after it and a fresh database has every column on its first start.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN Verzugskosten REAL DEFAULT 5"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ErinnerungVorlage TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN Mahnung1Vorlage TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN Mahnung2Vorlage TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            // Schulprofil Reserve (falls Tabelle existiert)
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN Reserve1 TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }

            // Schulprofil: IMAP-Konfiguration
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ImapHost TEXT DEFAULT 'imap.ionos.de'"; c.ExecuteNonQuery(); } catch { }
            // 993 is the standard port for IMAP over TLS. Existing profiles get it together with
            // empty credentials and ImapAktiv set to 0.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ImapPort INTEGER DEFAULT 993"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ImapUser TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ImapPasswort TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ImapAktiv INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            // Schulprofil: zusätzliche Reserve-Felder
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN Reserve2 TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ReserveZahl1 REAL DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN ReserveInt1 INTEGER DEFAULT 0"; c.ExecuteNonQuery(); } catch { }
            // LetzterBeitragsAbgleich starts as empty text for existing profiles, like the other
            // date-like columns stored as TEXT.
            try { var c = con.CreateCommand(); c.CommandText = "ALTER TABLE Schulprofil ADD COLUMN LetzterBeitragsAbgleich TEXT DEFAULT ''"; c.ExecuteNonQuery(); } catch { }
        }
    }
}
