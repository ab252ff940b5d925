/*
 * Background job that first runs 45 seconds after Starten and then every 30 minutes. Each run asks
 * DatenbankService for attendances older than 100 minutes that have no rating and sets the default
 * rating on each one. Errors are swallowed, so a failed entry or a failed run is simply picked up
 * again on the next tick.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SifuOrga;

/// <summary>
/// Setzt nach ~100 Minuten automatisch eine Standard-Bewertung, falls fuer ein
/// Mitglied nach seinem letzten Check-in noch keine Leistungsbeurteilung vorliegt.
/// </summary>
public static class LeistungsbeurteilungService
{
    /// <summary>
    /// Age threshold in minutes passed to the query; younger attendances are left for staff to rate
    /// by hand.
    /// </summary>
    private const int MindestalterMinuten = 100;
    /// <summary>
    /// Held in a static field so the timer stays referenced and so Starten can detect a repeated
    /// call.
    /// </summary>
    private static Timer? _timer;

    /// <summary>Startet den Hintergrund-Timer (idempotent).</summary>
    public static void Starten()
    {
        if (_timer != null) return;
        // Alle 30 Minuten pruefen, erste Pruefung ~45 Sekunden nach Startup.
        _timer = new Timer(_ => Task.Run(() => PruefenUndSetzenAsync()),
                           null,
                           TimeSpan.FromSeconds(45),
                           TimeSpan.FromMinutes(30));
    }

    /// <summary>
    /// The work runs synchronously and a completed task is always returned, so by the time a caller
    /// awaits it the run has already finished.
    /// </summary>
    public static Task PruefenUndSetzenAsync()
    {
        try
        {
            foreach (int anwesenheitId in DatenbankService.AnwesenheitMitOffenerBewertungAeltereAlsMinuten(MindestalterMinuten))
            {
                try { DatenbankService.AnwesenheitStandardBewertungSetzen(anwesenheitId); }
                catch { /* einzelnen Eintrag ueberspringen, naechsten Lauf erneut versuchen */ }
            }
        }
        catch
        {
            // Lauf fehlgeschlagen - naechster Lauf versucht es erneut.
        }
        return Task.CompletedTask;
    }
}
