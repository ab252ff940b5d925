/*
 * Holds the machine-wide network configuration as one lazily loaded instance stored as JSON under
 * CommonApplicationData. On first start, auto-detection either finds a server in the LAN and
 * becomes Client with its address, or, after three failed searches, becomes Server, and then saves
 * the result. From mode and server address it derives the database, photo and certificate folder
 * paths and the connection status shown in the UI.
 */
using System.IO;
using System.Text.Json;

namespace SifuOrga;

public class AppConfig
{
    private static AppConfig? _instanz;
    /// <summary>
    /// Config, database, photos and certificates share one SifuOrga folder, which clients reach
    /// through the server's SifuOrga share.
    /// </summary>
    private static readonly string KonfigPfad = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SifuOrga", "config.json");

    public static readonly string StandardDbPfad = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SifuOrga", "sifu_orga.db");

    public static readonly string StandardFotoPfad = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SifuOrga", "Fotos");

    public static readonly string StandardUrkundenPfad = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SifuOrga", "Urkunden", "Sammelmappe");

    public string Modus { get; set; } = "Unbekannt"; // "Server", "Client", "Unbekannt"
    public string ServerIp { get; set; } = "";
    public int ApiPort { get; set; } = 5100;
    public string Version { get; set; } = "1.0.0";
    // Basisadressen der Webdienste von Lernplattform und Marketing-Seite
    public string LernplattformUrl { get; set; } = "https://lernplattform.example";
    public string MarketingUrl { get; set; } = "https://sync.example";

    public List<string> Favoriten { get; set; } = new();
    public void FavoritenSpeichern(IEnumerable<string> favoriten) { Favoriten = favoriten.ToList(); Speichern(); }

    public bool IstServer => Modus == "Server";
    public bool IstClient => Modus == "Client";

    /// <summary>
    /// Loaded from disk on first access; AutoErkennungAsync and ServerIpSetzen replace the cached
    /// instance.
    /// </summary>
    public static AppConfig Instanz => _instanz ??= Laden();

    /// <summary>
    /// Auto-Erkennung: Suche 3x für je 3 Sekunden nach einem Server im LAN.
    /// Kein Server gefunden → dieser PC wird Server.
    /// Server gefunden → dieser PC wird Client mit Server-IP.
    /// </summary>
    public static async System.Threading.Tasks.Task<AppConfig> AutoErkennungAsync()
    {
        // Falls bereits eine Konfiguration existiert → diese verwenden
        if (File.Exists(KonfigPfad))
        {
            // A saved file with a known mode wins over a new search, so a stored result stays
            // fixed.
            var gespeichert = Laden();
            if (gespeichert.Modus != "Unbekannt")
            {
                _instanz = gespeichert;
                return gespeichert;
            }
        }

        // Server suchen: 3 Versuche à 3 Sekunden
        string? serverIp = await ServerSuchenAsync();

        AppConfig neueConfig;
        if (serverIp != null)
        {
            neueConfig = new AppConfig
            {
                Modus = "Client",
                ServerIp = serverIp,
                ApiPort = 5100
            };
        }
        else
        {
            neueConfig = new AppConfig
            {
                Modus = "Server",
                ServerIp = "",
                ApiPort = 5100
            };
        }
        // Saved before caching; if saving fails, this run still uses the new mode but the next
        // start detects again.
        neueConfig.Speichern();
        _instanz = neueConfig;
        return neueConfig;
    }

    private static async System.Threading.Tasks.Task<string?> ServerSuchenAsync()
    {
        // 3 Versuche, jeweils 3 Sekunden Wartezeit
        for (int versuch = 0; versuch < 3; versuch++)
        {
            // Each call gets 3 as its argument; up to three calls are made, and the first
            // non-blank answer ends the loop.
            var endpoint = await ServerDiscovery.ServerSuchenAsync(3);
            if (!string.IsNullOrWhiteSpace(endpoint))
            {
                // Format "192.168.1.50:5100" → nur IP extrahieren
                var doppelpunkt = endpoint.LastIndexOf(':');
                // Cuts at the last colon to drop the port, e.g. "server:5100" becomes "server";
                // without a colon, or with one at the start, the whole trimmed text is kept.
                return doppelpunkt > 0 ? endpoint[..doppelpunkt].Trim() : endpoint.Trim();
            }
        }
        return null;
    }

    /// <summary>Manuelle Server-IP setzen (z.B. vom Einrichtungsdialog) und Client-Modus aktivieren.</summary>
    public static void ServerIpSetzen(string ip)
    {
        var cfg = Instanz;
        cfg.Modus = "Client";
        cfg.ServerIp = ip;
        cfg.Speichern();
        _instanz = cfg;
    }

    /// <summary>
    /// A client with a known server address uses the server's share, e.g. ServerIp "pc1" gives
    /// \\pc1\SifuOrga\sifu_orga.db; the server, or a client without an address, uses the local
    /// standard path. The two path properties below follow the same rule.
    /// </summary>
    public string AktiverDbPfad =>
        IstClient && !string.IsNullOrEmpty(ServerIp)
            ? $@"\\{ServerIp}\SifuOrga\sifu_orga.db"
            : StandardDbPfad;

    /// <summary>
    /// Share paths end with a backslash, the local standard paths do not.
    /// </summary>
    public string AktiverFotoPfad =>
        IstClient && !string.IsNullOrEmpty(ServerIp)
            ? $@"\\{ServerIp}\SifuOrga\Fotos\"
            : StandardFotoPfad;

    // Gemeinsamer Urkunden-Sammelordner.
    public string AktiverUrkundenPfad =>
        IstClient && !string.IsNullOrEmpty(ServerIp)
            ? $@"\\{ServerIp}\SifuOrga\Urkunden\Sammelmappe\"
            : StandardUrkundenPfad;

    /// <summary>Ist der zentrale Server-Ordner aktuell erreichbar (Client) bzw. dieser PC der Server?</summary>
    public bool ServerErreichbar
    {
        get
        {
            if (IstServer) return true;
            if (string.IsNullOrEmpty(ServerIp)) return false;
            // Checks the share over the network on every read, and so do the status properties
            // below; any I/O error counts as unreachable.
            try { return System.IO.Directory.Exists($@"\\{ServerIp}\SifuOrga"); }
            catch { return false; }
        }
    }

    /// <summary>Kurzer Anzeige-Text für den Verbindungsstatus.</summary>
    public string VerbindungsStatusText =>
        IstServer ? "Server-Modus" :
        ServerErreichbar ? $"Verbunden mit {ServerIp}" :
        "Keine Verbindung zum Server";

    public string VerbindungsStatusFarbe =>
        IstServer ? "#2E7D32" :
        ServerErreichbar ? "#2E7D32" : "#C62828";

    /// <summary>
    /// A missing, unreadable or invalid file, or JSON null, yields a fresh instance in Unknown
    /// mode, which makes the next startup run auto-detection.
    /// </summary>
    public static AppConfig Laden()
    {
        try
        {
            if (File.Exists(KonfigPfad))
            {
                var json = File.ReadAllText(KonfigPfad);
                var cfg = JsonSerializer.Deserialize<AppConfig>(json);
                if (cfg != null) return cfg;
            }
        }
        catch { }
        return new AppConfig { Modus = "Unbekannt" };
    }

    public void Speichern()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KonfigPfad)!);
            // System.Text.Json also writes public read-only properties, so saving evaluates the
            // derived paths and ServerErreichbar as well; loading does not read them back.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // Errors are swallowed, so the in-memory values then apply to this run only.
            File.WriteAllText(KonfigPfad, json);
        }
        catch { }
    }
}
