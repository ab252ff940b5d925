/*
 * Drives application startup in a fixed order: it installs global exception handlers, runs network
 * detection on first start, checks for updates, initializes database and licence, and starts the
 * web host and background services on the server PC only. Only after that do the tray icon and the
 * login appear. Login sets the static role and user that other code reads, and the tray menu can
 * reopen the login at any time. Both exit paths stop the web server and dispose the tray icon.
 */
using System.IO;
using System.Windows;
using System.Windows.Forms;
using SifuOrga.BlazorUI;

namespace SifuOrga;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Overwritten on every successful login, including logins started again from the tray, and
    /// empty until the first one.
    /// </summary>
    public static string AktuelleRolle { get; set; } = "";
    public static string AktuellerBenutzer { get; set; } = "";

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registered before anything else so that failures in the following startup steps are
        // already logged; marking the exception handled keeps the UI thread running after the
        // message box.
        this.DispatcherUnhandledException += (_, args) =>
        {
            FehlerProtokollieren(args.Exception, "Dispatcher");
            FehlerAnzeigen(args.Exception);
            args.Handled = true;
        };
        // This event has no handled flag, so exceptions from other threads are only logged here.
        System.AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            FehlerProtokollieren(args.ExceptionObject as System.Exception, "AppDomain");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            FehlerProtokollieren(args.Exception, "Task");
            args.SetObserved();
        };

        // 0. Netzwerk prüfen / Erstkonfiguration
        if (AppConfig.Instanz.Modus == "Unbekannt")
        {
            var netzSplash = new SplashWindow("Netzwerk wird erkannt...");
            netzSplash.Show();
            // Decides between Server and Client and saves the result, so this block runs only
            // while the saved mode is still unknown.
            await AppConfig.AutoErkennungAsync();
            netzSplash.Close();
            System.Windows.MessageBox.Show(
                AppConfig.Instanz.IstServer
                  ? "Dieser PC wurde als SERVER konfiguriert."
                  : $"Client-Modus – Server gefunden: {AppConfig.Instanz.ServerIp}",
                "Sifu-Orga Erstkonfiguration", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // 1. Splash starten
        var splash = new SplashWindow("Sifu-Orga wird gestartet...");
        splash.Show();

        // 2. Auto-Update prüfen
        if (await UpdateService.UpdatePrüfenUndInstallieren(splash))
            return;

        // 3. Datenbank initialisieren
        splash.StatusSetzen("Datenbank wird initialisiert...");
        // Reached only when the update check returned false; a true result ends OnStartup before
        // the database, services, tray icon or login are set up.
        try { DatenbankService.Initialisieren(); }
        catch (System.Exception ex)
        {
            FehlerProtokollieren(ex, "Datenbank");
            splash.Close();
            System.Windows.MessageBox.Show(
                $"Die Datenbank konnte nicht initialisiert werden.\n\nFehler: {ex.Message}\n\nDetails wurden gespeichert in:\n{CrashLogPfad}",
                "Sifu-Orga – Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }
        // A licence failure is only logged, so startup continues without it.
        try { LizenzService.Initialisieren(); }
        catch (System.Exception ex) { FehlerProtokollieren(ex, "Lizenz"); }

        splash.Close();

        // 4. REST-API + Hintergrunddienste + Tray-Icon starten
        if (AppConfig.Instanz.IstServer)
        {
            WebServer.StartenAsync(5100).ContinueWith(t =>   // Web-Anwendung (Blazor) + REST-API auf Port 5100
            {
                FehlerProtokollieren(t.Exception, "WebServer");
                FehlerAnzeigen(t.Exception!);
            }, System.Threading.CancellationToken.None,
               System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted,
               System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            ServerDiscovery.ServerStarten(5100);      // LAN-Auto-Erkennung

            // Server-only Hintergrunddienste
            ImapService.Starten();
            // These services and the discovery responder run only on the PC whose mode is Server.
            ProbetrainingErinnerungService.Starten();
            MitgliederSyncService.Starten();
            LeistungsbeurteilungService.Starten();
        }

        // The tray icon is created before the login, so it exists even when the login dialog is
        // cancelled.
        TrayIconEinrichten();
        ZeigeLoginUndHauptfenster();
    }

    /// <summary>
    /// On a successful login this stores role and user, opens the wizard for an admin whose school
    /// profile is still missing, runs the birthday check and opens a new MainWindow. A cancelled
    /// login opens nothing, and every tray call creates another main window.
    /// </summary>
    internal void ZeigeLoginUndHauptfenster()
    {
        var login = new LoginWindow();
        if (login.ShowDialog() == true)
        {
            AktuelleRolle = login.AktuelleRolle;
            AktuellerBenutzer = login.AktuellerBenutzer;

            if (AktuelleRolle == "Admin" && ErstStartErforderlich())
            {
                var wizard = new ErstStartWizard();
                wizard.ShowDialog();
            }

            GeburtstagService.PrüfenUndSenden();

            var main = new MainWindow();
            main.Show();
        }
    }

    private static NotifyIcon? _trayIcon;

    private void TrayIconEinrichten()
    {
        // Keeps a second call from adding another tray icon.
        if (_trayIcon != null) return;

        var iconPfad = Path.Combine(AppContext.BaseDirectory, "Resources", "SifuOrga.ico");
        var icon = File.Exists(iconPfad) ? new System.Drawing.Icon(iconPfad) : System.Drawing.SystemIcons.Application;

        var menu = new ContextMenuStrip();

        var menuAnzeigen = new ToolStripMenuItem("Anmelden...");
        // Menu clicks run their handler through the WPF dispatcher, so windows are created on the
        // WPF UI thread.
        menuAnzeigen.Click += (_, _) => Dispatcher.Invoke(ZeigeLoginUndHauptfenster);
        var menuBeenden = new ToolStripMenuItem("Beenden");
        menuBeenden.Click += (_, _) => Dispatcher.Invoke(BeendenUeberTray);
        menu.Items.Add(menuAnzeigen);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(menuBeenden);

        _trayIcon = new NotifyIcon
        {
            Icon = icon,
            Text = "Sifu-Orga (läuft im Hintergrund)",
            Visible = true,
            ContextMenuStrip = menu
        };
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ZeigeLoginUndHauptfenster);
    }

    /// <summary>
    /// Setting _trayIcon to null lets OnExit, which Shutdown triggers, skip a second dispose.
    /// </summary>
    private void BeendenUeberTray()
    {
        WebServer.Stoppen();
        if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayIcon = null; }
        Shutdown();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        WebServer.Stoppen();
        if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayIcon = null; }
        ServerDiscovery.ServerStoppen();
        base.OnExit(e);
    }

    // ----- Fehlerbehandlung: Programm darf nie ungefragt abstürzen -----

    /// <summary>Pfad der zentralen Fehlerprotokoll-Datei (für Support/Rückfragen).</summary>
    public static string CrashLogPfad => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        "SifuOrga", "crash.log");

    /// <summary>
    /// Appends one entry per exception with timestamp, source tag, the app version from the
    /// database service and the full exception text; a null exception writes nothing. Any error,
    /// including one from reading the version, is swallowed, so logging never throws inside a
    /// handler.
    /// </summary>
    public static void FehlerProtokollieren(System.Exception? ex, string quelle)
    {
        if (ex == null) return;
        try
        {
            var ordner = System.IO.Path.GetDirectoryName(CrashLogPfad)!;
            System.IO.Directory.CreateDirectory(ordner);
            var eintrag = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] ({quelle}) v{DatenbankService.AppVersionLaden()}\r\n{ex}\r\n\r\n";
            System.IO.File.AppendAllText(CrashLogPfad, eintrag);
        }
        catch { }
    }

    private static void FehlerAnzeigen(System.Exception ex)
    {
        try
        {
            // Follows the InnerException chain to its end and shows that message; e.g. an
            // exception that wraps one inner error shows the inner error's text.
            var innerste = ex;
            while (innerste.InnerException != null) innerste = innerste.InnerException;
            System.Windows.MessageBox.Show(
                "Es ist ein unerwarteter Fehler aufgetreten. Die Aktion wurde abgebrochen, Sifu-Orga läuft weiter.\n\n"
                + $"Fehler: {innerste.Message}\n\n"
                + $"Details wurden gespeichert in:\n{CrashLogPfad}\n\n"
                + "Bitte senden Sie diese Datei bei Rückfragen an den Support.",
                "Sifu-Orga – Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        catch { }
    }

    /// <summary>Prüft, ob die Erstkonfiguration noch aussteht.</summary>
    private static bool ErstStartErforderlich()
    {
        try
        {
            // An empty school name in the profile counts as not configured; a load
            // failure also returns true, so the wizard opens rather than being skipped.
            return string.IsNullOrEmpty(DatenbankService.SchulprofilLaden().Schulname);
        }
        catch 
        { 
            return true; 
        }
    }
    }
