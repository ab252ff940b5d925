/*
 * Reports active members with an e-mail address to the learning platform in the background.
 * Starten creates a single timer that fires first after one minute and then every 15 minutes. Each
 * tick starts AlleMeldenAsync on the thread pool, and that method can also be called directly. The
 * licence check runs on every pass, so a licence change takes effect at the next tick.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SifuOrga
{
    public static class MitgliederSyncService
    {
        /// <summary>
        /// The static field keeps the timer referenced for the life of the process and also shows
        /// that Starten has already run.
        /// </summary>
        private static Timer? _timer;

        // Alle 15 Minuten im Hintergrund aktive Mitglieder an die Lernplattform melden.
        // Der erste Lauf startet 1 Minute nach Start (Server muss hochgefahren sein).
        public static void Starten()
        {
            // Repeated calls do nothing, so only one timer is created.
            if (_timer != null) return;
            // The task is discarded, so a tick does not wait for the previous pass to finish.
            _timer = new Timer(_ => _ = Task.Run(AlleMeldenAsync),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(15));
        }

        public static async Task AlleMeldenAsync()
        {
            if (!LizenzModule.IstFreigeschaltet("Schnittstellen")) return;
            try
            {
                // The status is checked again in memory on top of the database filter, and members
                // with a blank e-mail are left out.
                var aktive = DatenbankService.MitgliederLaden("", "aktiv", "Alle")
                    .Where(m => m.Status == "aktiv" && !string.IsNullOrWhiteSpace(m.Email)).ToList();
                foreach (var m in aktive)
                {
                    // A failure for one member does not stop the reports for the others.
                    try { LernplattformSyncService.ZugangUndGradMelden(m); }
                    catch { /* Fehler protokolliert der Sync-Service selbst */ }
                    // 400 ms pause between members: 100 members take at least 40 seconds. No UI is
                    // touched, so the continuation may run on any thread.
                    await Task.Delay(400).ConfigureAwait(false);
                }
            }
            catch { }
        }
    }
}
