/*
 * Code-behind for a semi-transparent overlay with a spinning ring and two text lines: callers show
 * it with status texts, update the texts while it stays visible, and hide it by collapsing it.
 */
using System.Windows.Controls;

namespace SifuOrga
{
    public partial class BusyOverlay : UserControl
    {
        public BusyOverlay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Zeigt das Overlay mit optionalen Statustexten an.
        /// </summary>
        public void Zeigen(string status = "Bitte warten...", string subStatus = "")
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so background work
            // can call this and waits until it finishes.
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = status;
                TxtSubStatus.Text = subStatus;
                Visibility = System.Windows.Visibility.Visible;
            });
        }

        /// <summary>
        /// Blendet das Overlay aus.
        /// </summary>
        public void Verstecken()
        {
            Dispatcher.Invoke(() =>
            {
                // Collapsed takes the overlay out of layout and hit testing, so it stops blocking
                // clicks.
                Visibility = System.Windows.Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Aktualisiert nur die Statustexte, ohne Sichtbarkeit zu ändern.
        /// </summary>
        public void StatusSetzen(string status, string subStatus = "")
        {
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = status;
                TxtSubStatus.Text = subStatus;
            });
        }
    }
}
