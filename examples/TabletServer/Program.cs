/*
 * Startet nur den Server-Teil von App.OnStartup ohne WPF: Datenbank, Lizenz und den Webserver
 * der Tablet-Seiten auf Port 5100. Läuft bis Strg+C. Der letzte Schritt von
 * DatenbankService.Initialisieren nennt WPF-Ansichten; nur dieser Fehler wird durchgelassen.
 */
using SifuOrga;

try { DatenbankService.Initialisieren(); }
catch (FileNotFoundException ex) when (ex.Message.Contains("PresentationFramework")) { }
LizenzService.Initialisieren();
await WebServer.StartenAsync(5100);
Console.WriteLine("Tablet-Server auf http://localhost:5100/empfang – Ende mit Strg+C");

var ende = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; ende.TrySetResult(); };
await ende.Task;
WebServer.Stoppen();
