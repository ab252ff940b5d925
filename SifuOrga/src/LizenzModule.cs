/*
 * Decides which feature areas the current license unlocks, how many active members and
 * installations a package allows, and what text to show when an area is locked. Every answer
 * depends on the live state in LizenzService, so it changes as soon as the license status is
 * recomputed.
 */
namespace SifuOrga;

public static class LizenzModule
{
    public const string Schnittstellen = "Schnittstellen";
    public const string Tablet = "Tablet";

    // Mitglieder-Obergrenze je Paket (Standardversion). Testversion: 20 (siehe LizenzService.MaxMitglieder).
    public static int MaxMitglieder(LizenzFormat.Paket p) => p switch
    {
        LizenzFormat.Paket.Starter => 50,
        LizenzFormat.Paket.Standard => 250,
        LizenzFormat.Paket.Pro => int.MaxValue,
        _ => 50
    };

    // gleichzeitig einsetzbare Installationen je Lizenz
    public static int MaxInstallationen(LizenzFormat.Paket p) => p == LizenzFormat.Paket.Pro ? 3 : 1;

    /// <summary>
    /// Minimum package per feature key. Keys missing from this table fall back to Starter in
    /// BenoetigtesPaket.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, LizenzFormat.Paket> MinPaket = new()
    {
        ["Quittungen"] = LizenzFormat.Paket.Standard,
        ["Rechnungen"] = LizenzFormat.Paket.Standard,
        ["Kontoauszug"] = LizenzFormat.Paket.Standard,
        ["TrainerAbrechnung"] = LizenzFormat.Paket.Standard,
        ["Newsletter"] = LizenzFormat.Paket.Standard,
        ["Werbebereich"] = LizenzFormat.Paket.Standard,
        ["Listen"] = LizenzFormat.Paket.Standard,
        ["Pruefungen"] = LizenzFormat.Paket.Pro,
        ["Pruefungstage"] = LizenzFormat.Paket.Pro,
        ["Trainerboard"] = LizenzFormat.Paket.Pro,
        ["Kursvorbereitung"] = LizenzFormat.Paket.Pro,
        [Schnittstellen] = LizenzFormat.Paket.Pro,
        [Tablet] = LizenzFormat.Paket.Pro
    };

    public static LizenzFormat.Paket BenoetigtesPaket(string key) =>
        MinPaket.TryGetValue(key, out var p) ? p : LizenzFormat.Paket.Starter;

    /// <summary>
    /// AktivesPaket is Pro during the trial and Starter when there is no activation, so this result
    /// follows the license status without any caching here.
    /// </summary>
    public static bool IstFreigeschaltet(string key) => LizenzService.AktivesPaket >= BenoetigtesPaket(key);

    public static string SperrHinweis(string key)
    {
        string p = LizenzFormat.PaketName(BenoetigtesPaket(key));
        // After an expired trial the text asks for a license entry instead of naming the current
        // package, which would only read Starter at that point.
        return LizenzService.AktuellerStatus == LizenzService.Status.TestAbgelaufen
            ? $"Die Testphase ist abgelaufen. Dieser Bereich ist ab Paket {p} verfügbar – bitte Lizenz eingeben (Schlüssel-Symbol unten links)."
            : $"Dieser Bereich ist ab Paket {p} verfügbar. Ihr aktuelles Paket: {LizenzFormat.PaketName(LizenzService.AktivesPaket)}. "
            + "Upgrade: info@lizenz-support.example";
    }
}
