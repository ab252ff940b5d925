/*
 * Checks at startup whether a newer release is published. If the user agrees, it downloads the
 * installer to the temp folder, starts it and shuts the application down, reporting status and
 * progress through the given SplashWindow. It returns true only once the installer has been
 * started and shutdown requested. Any failure, such as an unreachable server, an unreadable
 * version or an HTTP error, yields false so startup can go on normally.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace SifuOrga;

public static class UpdateService
{
    private const string UpdateBaseUrl = "https://updates.example/Software/SifuOrga";
    private const string VersionUrl    = UpdateBaseUrl + "/version.txt";
    private const string SetupUrl      = UpdateBaseUrl + "/SifuOrga_Setup.exe";

    public static string AktuelleVersion =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "1.0.0";

    public static async Task<bool> UpdatePrüfenUndInstallieren(SplashWindow splash)
    {
        try
        {
            splash.StatusSetzen("Update wird geprüft...");
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);

            // Versionsdatei vom Server laden
            string serverVersion;
            try
            {
                // Trim drops surrounding whitespace such as a trailing newline, so the text can be
                // parsed as a version.
                serverVersion = (await http.GetStringAsync(VersionUrl)).Trim();
            }
            catch
            {
                // Server nicht erreichbar — kein Update-Hinweis für den Benutzer sinnvoll
                return false;
            }

            // Versionen vergleichen
            if (!NeuerAls(serverVersion, AktuelleVersion))
                return false;

            // Benutzer fragen
            var antwort = System.Windows.MessageBox.Show(
                $"Eine neue Version von Sifu-Orga ist verfügbar!\n\n" +
                $"Installierte Version: {AktuelleVersion}\n" +
                $"Neue Version: {serverVersion}\n\n" +
                $"Jetzt aktualisieren?",
                "Update verfügbar",
                MessageBoxButton.YesNo, MessageBoxImage.Information);

            // Any answer other than Yes skips the update.
            if (antwort != MessageBoxResult.Yes)
                return false;

            // Download mit Fortschritt
            splash.StatusSetzen($"Version {serverVersion} wird heruntergeladen...");
            splash.FortschrittZeigen(true);

            // A fixed file name, so a previous download is overwritten by FileMode.Create.
            var tempPfad = Path.Combine(Path.GetTempPath(), "SifuOrga_Update.exe");

            // ResponseHeadersRead returns once the headers arrive, so the body can be read in
            // chunks while progress is shown.
            using var response = await http.GetAsync(SetupUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            var gesamtBytes  = response.Content.Headers.ContentLength;
            using var stream = await response.Content.ReadAsStreamAsync();
            using var datei  = new FileStream(tempPfad, FileMode.Create, FileAccess.Write);

            var puffer      = new byte[81920];
            long geladenBytes = 0;
            int  gelesen;

            while ((gelesen = await stream.ReadAsync(puffer)) > 0)
            {
                await datei.WriteAsync(puffer, 0, gelesen);
                geladenBytes += gelesen;
                // Without a known length greater than zero no percentage is reported during the
                // download.
                if (gesamtBytes > 0)
                {
                    // For example 40,960 of 163,840 bytes gives 25.
                    int prozent = (int)(geladenBytes * 100 / gesamtBytes.Value);
                    splash.FortschrittSetzen(prozent);
                }
            }

            // The file is closed before launch so the installer is fully written and no longer
            // held open by this process.
            datei.Close();
            splash.FortschrittSetzen(100);
            splash.StatusSetzen("Update wird installiert...");

            // Installer starten und App beenden
            Process.Start(new ProcessStartInfo
            {
                FileName        = tempPfad,
                UseShellExecute = true,
            });

            // App sofort beenden, damit der Installer die EXE ersetzen kann
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Shutdown runs on the UI thread via the dispatcher.
                Application.Current.Shutdown();
            });

            return true;
        }
        catch (Exception)
        {
            return false; // Bei Fehler ganz normal starten
        }
    }

    private static bool NeuerAls(string serverVersion, string lokaleVersion)
    {
        try
        {
            // System.Version compares each part numerically, so "1.10.0" counts as newer than
            // "1.9.0"; text that does not parse returns false.
            var server = new Version(serverVersion);
            var lokal  = new Version(lokaleVersion);
            return server > lokal;
        }
        catch { return false; }
    }
}
