/*
 * Modal status picker built entirely in code, with one button per option string. Labels come from
 * a fixed table of display names, and the current status is highlighted. A click stores that
 * option's raw key in GewaehlterStatus and closes with DialogResult true. Abbrechen closes with
 * false and leaves GewaehlterStatus null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SifuOrga;

public class StatusAuswahlDialog : Window
{
    public string? GewaehlterStatus { get; private set; }
    private ListBox _lst = new();

    // Anzeige-Texte für jeden Status-String
    private static readonly Dictionary<string,string> _anzeige = new Dictionary<string,string>
    {
        { "Entwurf",        "Entwurf"          },
        { "Erwartet",       "Zahlung erwartet"  },
        { "Bezahlt",        "Zahlung erfolgt"   },
        { "Ueberfaellig",   "Zahlung überfällig"},
        { "MahnungFaellig", "Mahnung fällig"    },
        { "Uneinbringlich", "Uneinbringlich"    },
        { "Offen",          "Offen"             },
        { "Angenommen",     "Angenommen"        },
        { "Abgelehnt",      "Abgelehnt"         },
    };

    public StatusAuswahlDialog(string[] optionen, string aktuellerStatus)
    {
        Title = "Status ändern";
        Width = 280; SizeToContent = SizeToContent.Height;
        // CenterOwner only centres the dialog when the caller sets Owner before showing it.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Neuen Status wählen:", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,10) });

        foreach (var opt in optionen)
        {
            // Keys missing from the table are shown as they are; "Erwartet" becomes "Zahlung
            // erwartet".
            var text = _anzeige.TryGetValue(opt, out var a) ? a : opt;
            var btn = new Button
            {
                Content = text,
                Tag     = opt,
                Height  = 32,
                Margin  = new Thickness(0,3,0,3),
                FontSize = 12,
                Background = opt == aktuellerStatus ? Brushes.LightBlue : Brushes.WhiteSmoke,
                BorderThickness = new Thickness(1),
                Cursor  = System.Windows.Input.Cursors.Hand,
            };
            // Tag holds the raw key, so the result is the key rather than the label. Setting
            // DialogResult requires the window to have been opened with ShowDialog.
            btn.Click += (_, _) => { GewaehlterStatus = btn.Tag?.ToString(); DialogResult = true; Close(); };
            panel.Children.Add(btn);
        }

        var btnAb = new Button { Content = "Abbrechen", Height=30, Margin=new Thickness(0,10,0,0), FontSize=12 };
        btnAb.Click += (_, _) => { DialogResult = false; Close(); };
        panel.Children.Add(btnAb);

        Content = panel;
    }
}
