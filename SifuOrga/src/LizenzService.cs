/*
 * Works out the license state from three sources: a JSON file under common application data, a
 * per-user registry value holding the first-start date, and, on network clients, the Lizenz row of
 * the shared SQLite database. Initialisieren must run first; it loads the file, settles the trial
 * start date and computes the status. Every other member reads that status, and Eintragen rewrites
 * it. An activated server copies its license into the database, and clients validate that row
 * against the server's installation ID.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SifuOrga;

/// <summary>
/// Thrown by MitgliederLimitPruefen; the message is complete, user-facing text.
/// </summary>
public class LizenzLimitException : Exception
{
    public LizenzLimitException(string meldung) : base(meldung) { }
}

// Zentrale Lizenzverwaltung: 14-Tage-Testphase, Lizenznummer + Aktivierungscode (je Installations-ID),
// Server-/Client-: der Server ist die alleinige Lizenzquelle; die Clients im Schulnetz erben die
// Lizenz automatisch aus der Datenbank (Tabelle Lizenz) – eine Lizenznummer für das ganze Netzwerk.
public static class LizenzService
{
    /// <summary>
    /// This path is machine-wide, so all Windows users of the PC share one license file. The
    /// registry copy of the start date is per user.
    /// </summary>
    static readonly string LizenzPfad = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SifuOrga", "lizenz.json");
    const string RegPfad = @"Software\SifuOrga";

    /// <summary>
    /// JSON shape of the license file. ErsterStart is kept as yyyy-MM-dd text so DatumParsen can
    /// read it back exactly.
    /// </summary>
    private sealed class Datei
    {
        public string Lizenznummer { get; set; } = "";
        public string Aktivierungscode { get; set; } = "";
        public string ErsterStart { get; set; } = ""; // yyyy-MM-dd
    }

    /// <summary>
    /// Ungueltig covers both an unparseable license number and an activation code that doesn't
    /// match. LizenzOhneAktivierung means a valid number with an empty code.
    /// </summary>
    public enum Status { Test, TestAbgelaufen, Aktiviert, LizenzOhneAktivierung, Ungueltig }

    /// <summary>
    /// Laden replaces this object as a whole. ErsterStartFestlegen and Eintragen modify it and then
    /// call Speichern.
    /// </summary>
    static Datei _datei = new();
    /// <summary>
    /// Filled on first access to InstallationsId and reused for the rest of the process.
    /// </summary>
    static string? _installationsId;

    public static Status AktuellerStatus { get; private set; } = Status.Test;
    /// <summary>
    /// Holds today's date until ErsterStartFestlegen sets the real start.
    /// </summary>
    public static DateTime ErsterStart { get; private set; } = DateTime.Today;
    public static LizenzFormat.Lizenz? Lizenz { get; private set; }
    public static string Lizenznummer => _datei.Lizenznummer;
    public static string Aktivierungscode => _datei.Aktivierungscode;
    /// <summary>
    /// Example: a start 10 days ago leaves 4 days. From 14 days on the value stays at 0 instead of
    /// going negative.
    /// </summary>
    public static int TestRestTage => Math.Max(0, 14 - (DateTime.Today - ErsterStart).Days);
    public static bool IstAktiviert => AktuellerStatus == Status.Aktiviert;
    public static bool IstTest => AktuellerStatus == Status.Test;

    // Lizenz kam vom Server (gemeinsamer Netzbetrieb) und wo installiert
    public static bool LizenzVomServer { get; private set; }
    public static string ServerName { get; private set; } = "";
    /// <summary>
    /// Any failure while reading the configuration counts as "not a client", so the local license
    /// file is used.
    /// </summary>
    static bool IstClient { get { try { return AppConfig.Instanz.IstClient; } catch { return false; } } }

    // effektives Paket: Testversion = Vollumfang (Pro), ohne Aktivierung = Starter
    public static LizenzFormat.Paket AktivesPaket =>
        IstAktiviert && Lizenz != null ? Lizenz.Paket :
        (IstTest ? LizenzFormat.Paket.Pro : LizenzFormat.Paket.Starter);

    /// <summary>
    /// False for TestAbgelaufen, LizenzOhneAktivierung and Ungueltig.
    /// </summary>
    public static bool DarfSchreiben => IstAktiviert || IstTest;

    /// <summary>
    /// The trial allows 20 members even though its package counts as Pro. Pro returns int.MaxValue,
    /// which MitgliederLimitPruefen treats as unlimited.
    /// </summary>
    public static int MaxMitglieder => IstTest ? 20 : LizenzModule.MaxMitglieder(AktivesPaket);

    // Prüft die Obergrenze aktiver Mitglieder – ehemalige Mitglieder zählen nicht.
    public static void MitgliederLimitPruefen()
    {
        int max = MaxMitglieder;
        if (max == int.MaxValue) return;
        int aktiv;
        try
        {
            using var con = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            // A NULL status counts as active. Any value other than exactly 'aktiv' is excluded.
            cmd.CommandText = "SELECT COUNT(*) FROM Mitglieder WHERE COALESCE(Status,'aktiv') = 'aktiv'";
            aktiv = Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch { return; }
        // Throws once the count reaches the maximum. Example: with a limit of 50, 49 active
        // members pass and 50 throw.
        if (aktiv < max) return;
        string quelle = IstTest ? "Testversion" : $"Paket {LizenzFormat.PaketName(AktivesPaket)}";
        throw new LizenzLimitException(
            $"Das Mitgliederlimit ist erreicht: {aktiv} aktive Mitglieder, erlaubt sind {max} ({quelle}).\n\n"
            + "Bitte ein Mitglied auf „ehemalig“ setzen oder ein größeres Paket wählen (info@lizenz-support.example).");
    }

    // Änderung der Lizenzsituation (Anzeige aktualisieren)
    public static event Action? StatusGeaendert;

    /// <summary>
    /// The order is required: ErsterStartFestlegen reads the loaded file, and StatusBerechnen needs
    /// ErsterStart for TestRestTage.
    /// </summary>
    public static void Initialisieren()
    {
        Laden();
        ErsterStartFestlegen();
        StatusBerechnen();
    }

    static void Laden()
    {
        try
        {
            // A missing file keeps the current object. An unreadable file or a null result resets
            // it to empty values.
            if (File.Exists(LizenzPfad))
                _datei = JsonSerializer.Deserialize<Datei>(File.ReadAllText(LizenzPfad)) ?? new();
        }
        catch { _datei = new(); }
    }

    /// <summary>
    /// Write errors are ignored, so the in-memory state can differ from the file until the next
    /// successful save.
    /// </summary>
    static void Speichern()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LizenzPfad)!);
            File.WriteAllText(LizenzPfad, JsonSerializer.Serialize(_datei, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    // Erster Start: aus der Datei, aus der Registry – der frühere Termin zählt (Verstellen der
    // Systemzeit bringt keine neue Testphase). max. bis heute.
    static void ErsterStartFestlegen()
    {
        DateTime? fromFile = DatumParsen(_datei.ErsterStart);
        DateTime? fromReg = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPfad);
            fromReg = DatumParsen(key?.GetValue("ErsterStart") as string);
        }
        catch { }

        // Example: the file says 3 days ago and the registry says 10 days ago, so the start is 10
        // days ago and 4 trial days remain. A date in the future is clamped to today.
        DateTime erster = DateTime.Today;
        if (fromFile.HasValue) erster = fromFile.Value;
        if (fromReg.HasValue && fromReg.Value < erster) erster = fromReg.Value;
        if (erster > DateTime.Today) erster = DateTime.Today;
        ErsterStart = erster;

        string s = erster.ToString("yyyy-MM-dd");
        // Both stores are rewritten with the earliest date, so deleting one of them is undone from
        // the other on the next start.
        if (_datei.ErsterStart != s) { _datei.ErsterStart = s; Speichern(); }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPfad);
            if (key?.GetValue("ErsterStart") as string != s) key?.SetValue("ErsterStart", s);
        }
        catch { }
    }

    /// <summary>
    /// Returns null for null, empty or differently formatted text. The null provider means the
    /// current culture is used.
    /// </summary>
    static DateTime? DatumParsen(string? s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    // ----------------------------------------------------------------- statusberechnung
    static void StatusBerechnen()
    {
        // Reset on every call, so a client that can no longer read a valid server license falls
        // back to its own file with a clean state.
        LizenzVomServer = false;
        ServerName = "";

        // Client im Schulnetz: Lizenz aus der Datenbank des Servers (eine Lizenz für alle PCs)
        if (IstClient)
        {
            // The code is checked against the server's installation ID, not this PC's, so one
            // activation on the server covers every client.
            var (lz, code, serverId, serverName) = LizenzAusDbLesen();
            var l = LizenzFormat.LizenzPruefen(lz);
            if (l != null && LizenzFormat.AktivierungPruefen(lz, code, serverId))
            {
                Lizenz = l;
                LizenzVomServer = true;
                ServerName = serverName;
                AktuellerStatus = Status.Aktiviert;
                return;
            }
            // kein verwertbarer Lizenzstand in der Datenbank erreichbar/gültig → eigene Datei des Clients
        }

        // Example: a valid number with an empty code gives LizenzOhneAktivierung, and a valid
        // number with a wrong code gives Ungueltig. A trial is only reached when no number is
        // stored at all, so a saved but unactivated number ends the trial package immediately.
        Lizenz = LizenzFormat.LizenzPruefen(_datei.Lizenznummer);
        if (!string.IsNullOrWhiteSpace(_datei.Lizenznummer) && Lizenz == null)
            AktuellerStatus = Status.Ungueltig;
        else if (Lizenz != null && LizenzFormat.AktivierungPruefen(_datei.Lizenznummer, _datei.Aktivierungscode, InstallationsId))
            AktuellerStatus = Status.Aktiviert;
        else if (Lizenz != null)
            AktuellerStatus = string.IsNullOrWhiteSpace(_datei.Aktivierungscode) ? Status.LizenzOhneAktivierung : Status.Ungueltig;
        else
            AktuellerStatus = TestRestTage > 0 ? Status.Test : Status.TestAbgelaufen;

        // Der Server schreibt eine gültige Aktivierung in die Datenbank – damit übernehmen die
        // Clients die Lizenz automatisch (alleinige Lizenzquelle).
        if (!IstClient && AktuellerStatus == Status.Aktiviert)
            LizenzInDbSchreiben();
    }

    /// <summary>
    /// Reads only the row with Id 1. An error or a missing row returns four empty strings.
    /// </summary>
    static (string lz, string code, string serverId, string name) LizenzAusDbLesen()
    {
        try
        {
            using var con = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT Lizenznummer, Aktivierungscode, ServerInstallationsId, ServerName FROM Lizenz WHERE Id=1";
            using var r = cmd.ExecuteReader();
            if (r.Read())
                return (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
                        r.IsDBNull(2) ? "" : r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3));
        }
        catch { }
        return ("", "", "", "");
    }

    /// <summary>
    /// The upsert keeps a single row. It runs on every status computation of an activated server,
    /// so AktiviertAm holds the latest run, not the first activation.
    /// </summary>
    static void LizenzInDbSchreiben()
    {
        try
        {
            using var con = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatenbankService.DbPfad}");
            con.Open();
            var cmd = con.CreateCommand();
            cmd.CommandText = @"INSERT INTO Lizenz (Id, Lizenznummer, Aktivierungscode, ServerInstallationsId, ServerName, AktiviertAm)
                                    VALUES (1, $lz, $code, $id, $name, $am)
                                    ON CONFLICT(Id) DO UPDATE SET Lizenznummer=$lz, Aktivierungscode=$code,
                                        ServerInstallationsId=$id, ServerName=$name, AktiviertAm=$am";
            cmd.Parameters.AddWithValue("$lz", _datei.Lizenznummer);
            cmd.Parameters.AddWithValue("$code", _datei.Aktivierungscode);
            cmd.Parameters.AddWithValue("$id", InstallationsId);
            cmd.Parameters.AddWithValue("$name", System.Environment.MachineName);
            cmd.Parameters.AddWithValue("$am", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    // Lizenznummer/Aktivierungscode übernehmen ("" löscht den Code, die Testphase bleibt)
    public static (bool Ok, string Meldung) Eintragen(string lizenznummer, string aktivierungscode)
    {
        // Only the number is validated here. A wrong code is still saved, and StatusBerechnen then
        // reports Ungueltig.
        var prüf = LizenzFormat.LizenzPruefen(lizenznummer);
        if (prüf == null)
            return (false, "Die Lizenznummer ist ungültig. Bitte prüfen Sie die Eingabe " +
                           "(Groß-/Kleinschreibung und Bindestriche sind egal).");
        _datei.Lizenznummer = lizenznummer.Trim();
        _datei.Aktivierungscode = aktivierungscode.Trim();
        Speichern();
        StatusBerechnen();
        StatusGeaendert?.Invoke();
        // The message is built from prüf, which was parsed from the input, rather than from the
        // Lizenz property.
        if (AktuellerStatus == Status.Aktiviert)
            return (true, "Aktivierung erfolgreich: Paket " + LizenzFormat.PaketName(prüf.Paket) +
                   (prüf.IstDauerlizenz ? " (Dauerlizenz)." : $", Support & Updates bis {prüf.SupportBis:dd.MM.yyyy}."));
        // Returns success with an empty code although the status is then LizenzOhneAktivierung.
        if (string.IsNullOrWhiteSpace(aktivierungscode))
            return (true, "Lizenznummer gespeichert. Bitte senden Sie Lizenznummer und " +
                          "Installations-ID an den Support, Sie erhalten dann den Aktivierungscode für diesen Rechner.");
        return (false, "Der Aktivierungscode passt nicht zu dieser Lizenznummer und Installations-ID. " +
                       "Bitte prüfen Sie, ob der Code für genau diesen Rechner ausgestellt wurde.");
    }

    /// <summary>
    /// A license taken over from the server is described first, before the permanent and
    /// support-date variants.
    /// </summary>
    public static string StatusText => AktuellerStatus switch
    {
        Status.Aktiviert => LizenzVomServer && Lizenz != null
            ? "Lizenz: " + LizenzFormat.PaketName(Lizenz.Paket) + " (über Server)"
            : Lizenz?.IstDauerlizenz == true
                ? "Lizenz: " + LizenzFormat.PaketName(Lizenz.Paket) + " (Dauerlizenz)"
                : Lizenz != null
                    ? $"Lizenz: {LizenzFormat.PaketName(Lizenz.Paket)} · Support bis {Lizenz.SupportBis:dd.MM.yyyy}"
                    : "Lizenz ungültig",
        Status.Test => TestRestTage == 1 ? "Testversion – noch 1 Tag" : $"Testversion – noch {TestRestTage} Tage",
        Status.TestAbgelaufen => "Testphase abgelaufen – bitte Lizenz eingeben",
        Status.LizenzOhneAktivierung => "Lizenz eingetragen – Aktivierungscode fehlt",
        _ => "Lizenz ungültig"
    };

    /// <summary>
    /// These hex strings are parsed by the license window. In the trial, 4 or more remaining days
    /// use the first value, and 3 or fewer use the same value as the error states.
    /// </summary>
    public static string StatusFarbe => AktuellerStatus switch
    {
        Status.Aktiviert => "#2E7D32",
        Status.Test => TestRestTage > 3 ? "#EF6C00" : "#C62828",
        _ => "#C62828"
    };

    // ----------------------------------------------------------------- Installations-ID
    // Kombination aus Windows-MachineGuid und der Seriennummer des Systemlaufwerks.
    // Der Code wird daraus per SHA-256 abgeleitet und in Vierergruppen lesbar dargestellt.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPath, System.Text.StringBuilder volumeName, int volumeNameSize,
        out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, System.Text.StringBuilder fileSystemName, int fileSystemNameSize);

    public static string InstallationsId
    {
        get
        {
            // Computed once. Later changes to the hardware or registry take effect only after a
            // restart.
            if (_installationsId != null) return _installationsId;
            string machineGuid = "";
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = key?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            uint serial = 0;
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                var name = new System.Text.StringBuilder(261);
                var fs = new System.Text.StringBuilder(261);
                // The return value is ignored. On failure serial stays 0.
                GetVolumeInformationW(root, name, name.Capacity, out serial, out _, out _, fs, fs.Capacity);
            }
            catch { }
            // When both sources are missing, the machine name is used so that such PCs don't all
            // hash to the same ID.
            if (machineGuid == "" && serial == 0) machineGuid = Environment.MachineName;

            string raw = "SIFUORGA|" + machineGuid + "|" + serial;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // Only the first 10 bytes of the hash are kept. The ID therefore depends solely on
            // MachineGuid and the system volume serial, and both are needed to reproduce it.
            string code = LizenzFormat.Base32Encode(hash[..10]);   // 80 Bit
            _installationsId = LizenzFormat.Gruppieren("", code, 4);
            return _installationsId;
        }
    }
}
