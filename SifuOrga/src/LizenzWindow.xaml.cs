/*
 * Dialog that shows the license state computed by LizenzService, lets the user enter a license
 * number and activation code, and prepares an activation request by e-mail. The constructor fills
 * the fields from the stored values. StatusAnzeigen rebuilds every status element from
 * LizenzService and runs again after each activation attempt.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace SifuOrga;

public partial class LizenzWindow : Window
{
    public const string SupportEmail = "info@lizenz-support.example";

    public LizenzWindow()
    {
        InitializeComponent();
        // The installation ID is computed on first access, which can happen here if nothing else
        // has read it yet.
        TxtInstallationsId.Text = LizenzService.InstallationsId;
        TxtLizenznummer.Text = LizenzService.Lizenznummer;
        TxtAktivierungscode.Text = LizenzService.Aktivierungscode;
        StatusAnzeigen();
    }

    void StatusAnzeigen()
    {
        TxtStatus.Text = LizenzService.StatusText;
        TxtStatusKopf.Text = LizenzService.StatusText;
        // StatusFarbe supplies the hex string. The background uses the same colour at alpha 24 of
        // 255, giving a light tint behind the border colour.
        var farbe = (Color)ColorConverter.ConvertFromString(LizenzService.StatusFarbe)!;
        PnlStatus.BorderBrush = new SolidColorBrush(farbe);
        PnlStatus.Background = new SolidColorBrush(Color.FromArgb(24, farbe.R, farbe.G, farbe.B));

        var lizenz = LizenzService.Lizenz;
        switch (LizenzService.AktuellerStatus)
        {
            case LizenzService.Status.Test:
                // The values 20 and 14 repeat the trial limits hard-coded in LizenzService, so
                // they must be changed together with them.
                TxtStatusDetail.Text = $"Sie nutzen Sifu-Orga im vollen Funktionsumfang als Testversion (max. {20} Mitglieder). " +
                    $"Die Testphase begann am {LizenzService.ErsterStart:dd.MM.yyyy} und endet nach {14} Tagen.";
                break;
            case LizenzService.Status.TestAbgelaufen:
                TxtStatusDetail.Text = "Die Testphase ist beendet. Bitte tragen Sie Ihre Lizenznummer ein und fordern Sie den Aktivierungscode an.";
                break;
            case LizenzService.Status.LizenzOhneAktivierung:
                TxtStatusDetail.Text = "Ihre Lizenznummer ist gültig. Für diesen Rechner fehlt noch der Aktivierungscode – bitte per E-Mail anfordern.";
                break;
            case LizenzService.Status.Aktiviert:
                // The local fields are locked because a client with a valid server license never
                // reads its own file in StatusBerechnen.
                if (LizenzService.LizenzVomServer)
                {
                    TxtStatusDetail.Text = "Dieser PC übernimmt die Lizenz automatisch vom Server" +
                        (LizenzService.ServerName == "" ? "" : " \"" + LizenzService.ServerName + "\"") + ". Hier muss nichts eingegeben werden.";
                    TxtLizenznummer.IsEnabled = false;
                    TxtAktivierungscode.IsEnabled = false;
                    BtnAktivieren.IsEnabled = false;
                }
                else
                {
                    TxtStatusDetail.Text = "Diese Installation ist aktiviert. Client-PCs im selben Netzwerk übernehmen die Lizenz automatisch.";
                }
                break;
            default:
                TxtStatusDetail.Text = "Lizenznummer oder Aktivierungscode sind ungültig.";
                break;
        }
        // Lizenz can also be set with LizenzOhneAktivierung or a mismatched code, so the package
        // details are shown in those states as well.
        TxtLizenzInfo.Text = lizenz == null ? "" :
            $"Paket: {LizenzFormat.PaketName(lizenz.Paket)} · Kunden-Nr. {lizenz.KundenNr} · Kaufdatum {lizenz.Kaufdatum:dd.MM.yyyy} · " +
            (lizenz.IstDauerlizenz ? "Dauerlizenz" : $"Support & Updates bis {lizenz.SupportBis:dd.MM.yyyy}") +
            $" · bis zu {lizenz.MaxInstallationen} Installationen";
    }

    void BtnIdKopieren_Click(object s, RoutedEventArgs e)
    {
        // Clipboard errors are ignored without any message.
        try { Clipboard.SetText(LizenzService.InstallationsId); } catch { }
    }

    void BtnAnfordern_Click(object s, RoutedEventArgs e)
    {
        string schule = "";
        // The school name is optional. Trim removes the trailing space from the subject when the
        // name is empty.
        try { schule = DatenbankService.SchulprofilLaden().Schulname; } catch { }
        string betreff = $"Sifu-Orga Aktivierung {schule}".Trim();
        string body =
            $"Bitte um Aktivierungscode.\n\nSchule: {schule}\nLizenznummer: {TxtLizenznummer.Text.Trim()}\n" +
            $"Installations-ID: {LizenzService.InstallationsId}\nRechner: {Environment.MachineName}\n";
        try
        {
            // EscapeDataString encodes the line breaks in the body, so the mail program keeps
            // them.
            string url = "mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString(betreff) + "&body=" + Uri.EscapeDataString(body);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Shown when no handler for mailto links could be started.
            MessageBox.Show($"Bitte senden Sie Lizenznummer und Installations-ID an {SupportEmail}.",
                "Aktivierung anfordern", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    void BtnAktivieren_Click(object s, RoutedEventArgs e)
    {
        // Eintragen saves and recomputes even when it reports a failure, so the display is
        // refreshed before the message appears.
        var (ok, meldung) = LizenzService.Eintragen(TxtLizenznummer.Text, TxtAktivierungscode.Text);
        StatusAnzeigen();
        MessageBox.Show(meldung, "Lizenz", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    void BtnSchliessen_Click(object s, RoutedEventArgs e) => Close();
}
