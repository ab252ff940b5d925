/*
 * Startup window with a status text and an optional percentage bar. Each setter runs through
 * Dispatcher.Invoke, so background code such as the update download can call it; the call waits
 * until the UI thread has applied the change.
 */
using System.Windows;

namespace SifuOrga;

public partial class SplashWindow : Window
{
    public SplashWindow(string status = "Wird gestartet...")
    {
        InitializeComponent();
        TxtStatus.Text = status;
    }

    public void StatusSetzen(string text)
    {
        Dispatcher.Invoke(() => TxtStatus.Text = text);
    }

    public void FortschrittZeigen(bool sichtbar)
    {
        Dispatcher.Invoke(() =>
        {
            // Bar and percent text are always shown or hidden together.
            PrgFortschritt.Visibility = sichtbar ? Visibility.Visible : Visibility.Collapsed;
            TxtProzent.Visibility     = sichtbar ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    public void FortschrittSetzen(int prozent)
    {
        Dispatcher.Invoke(() =>
        {
            // The value is used as given, e.g. 42 shows "42%".
            PrgFortschritt.Value = prozent;
            TxtProzent.Text      = $"{prozent}%";
        });
    }
}
