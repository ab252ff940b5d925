/*
 * Builds and runs the sidebar navigation and status area of the main window. The static registry
 * _allePunkte is the only source of menu rows. MenüAufbauen turns each visible entry into a
 * label-plus-star row in its group panel, and also copies starred keys from _favoriten into the
 * favourites panel. Clicks go through NavigiereZu, which checks the licence and puts a new view
 * into ContentArea. RolleAnwenden only collapses rows that already exist, so every menu rebuild
 * must be followed by RolleAnwenden, as the star handler and the licence-status callback do. Logo,
 * version, licence and connection display are filled once the window has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;


namespace SifuOrga
{
    public partial class MainWindow : Window
    {
        // ── Menüpunkt-Registry ──
        private static readonly List<MenuPunkt> _allePunkte = new()
        {
            new() { Key="AlleMitglieder",   Label="👥  Alle Mitglieder",    Gruppe="PnlStammdaten", HandlerKey="AlleMitglieder"   },
            new() { Key="Ehemalige",        Label="📁  Ehemalige",          Gruppe="PnlStammdaten", HandlerKey="Ehemalige"        },
            new() { Key="Interessenten",    Label="🎯  Interessenten",      Gruppe="PnlStammdaten", HandlerKey="Interessenten"    },
            new() { Key="Trainer",          Label="🥋  Trainer",            Gruppe="PnlStammdaten", HandlerKey="Trainer"          },
            new() { Key="Kurse",            Label="📅  Kurse & Tarife",     Gruppe="PnlStammdaten", HandlerKey="Kurse"            },
            new() { Key="Schulprofil",      Label="🏫  Schulprofil",        Gruppe="PnlStammdaten", HandlerKey="Schulprofil"      },
            new() { Key="Artikel",          Label="🛒  Artikel",            Gruppe="PnlStammdaten", HandlerKey="Artikel"          },
            new() { Key="Import",           Label="📥  Daten-Import",     Gruppe="PnlStammdaten", HandlerKey="Import"           },
            new() { Key="Einstellungen",    Label="⚙  Einstellungen",     Gruppe="PnlStammdaten", HandlerKey="Einstellungen"    },
            new() { Key="Anwesenheit",      Label="✅  Anwesenheit",        Gruppe="PnlTraining",   HandlerKey="Anwesenheit"      },
            new() { Key="Pruefungen",       Label="🏅  Prüfungen",          Gruppe="PnlTraining",   HandlerKey="Pruefungen"       },
            new() { Key="Pruefungstage",    Label="📆  Prüfungstage",      Gruppe="PnlTraining",   HandlerKey="Pruefungstage"    },
            new() { Key="Kursvorbereitung", Label="📝  Kursvorbereitung",   Gruppe="PnlTraining",   HandlerKey="Kursvorbereitung" },
            new() { Key="Trainerboard",     Label="📊  Trainerboard",       Gruppe="PnlTraining",   HandlerKey="Trainerboard"     },
            new() { Key="Vertraege",        Label="📄  Verträge",           Gruppe="PnlVerkauf",    HandlerKey="Vertraege"        },
            new() { Key="Quittungen",       Label="🧾  Quittungen",         Gruppe="PnlVerkauf",    HandlerKey="Quittungen"       },
            new() { Key="Rechnungen",       Label="📑  Rechnungen & Angebote", Gruppe="PnlVerkauf",   HandlerKey="Rechnungen"       },
            new() { Key="Beitraege",        Label="💳  Beitragscontrolling",Gruppe="PnlFinanzen",   HandlerKey="Beitraege"        },
            new() { Key="OffenePosten",     Label="⚠  Offene Posten",      Gruppe="PnlFinanzen",   HandlerKey="OffenePosten"     },
            new() { Key="Kontoauszug",      Label="🏧  Kontoauszug",        Gruppe="PnlFinanzen",   HandlerKey="Kontoauszug"      },
            new() { Key="TrainerAbrechnung",Label="💰  Trainer-Abrechnung",  Gruppe="PnlFinanzen",   HandlerKey="TrainerAbrechnung"},
            new() { Key="Newsletter",       Label="📧  Newsletter / Serienmail", Gruppe="PnlMarketing",HandlerKey="Newsletter"     },
            new() { Key="Geburtstage",      Label="🎂  Geburtstagsliste",   Gruppe="PnlMarketing",  HandlerKey="Geburtstage"      },
            new() { Key="Werbebereich",     Label="📈  Werbebereich",       Gruppe="PnlMarketing",  HandlerKey="Werbebereich"     },
            new() { Key="Listen",           Label="📊  Listen & Statistiken",Gruppe="PnlListen",    HandlerKey="Listen"           },
            new() { Key="Briefe",           Label="✉  Briefe",             Gruppe="PnlOffice",     HandlerKey="Briefe"           },
            new() { Key="Kalender",         Label="📆  Kalender",           Gruppe="PnlOffice",     HandlerKey="Kalender"         },
            new() { Key="Aufgaben",         Label="☑  Aufgaben",           Gruppe="PnlOffice",     HandlerKey="Aufgaben"         },
        };

        /// <summary>
        /// Fallback favourites, used when the stored list is null, empty or cannot be read.
        /// "Dashboard" is not in _allePunkte, so the loop in MenüAufbauen never adds a second row
        /// for it; the Dashboard row is always added separately.
        /// </summary>
        private static readonly List<string> _standardFavoriten = new()
        {
            "Dashboard","AlleMitglieder","Anwesenheit"
        };

        /// <summary>
        /// Keys of starred entries. A HashSet means toggling a star cannot create duplicates.
        /// FavoritenLaden replaces the whole set, while SternBtn_Click changes it in place and then
        /// saves it.
        /// </summary>
        private HashSet<string> _favoriten = new();

        public MainWindow()
        {
            InitializeComponent();
            // Favourites must be loaded before the menu is built, because MenüAufbauen reads
            // _favoriten to choose star states and favourites rows.
            FavoritenLaden();
            MenüAufbauen();
            // The dashboard is placed directly here, without the licence check that NavigiereZu
            // applies.
            ContentArea.Content = new DashboardView();
            // This work waits for Loaded. RolleAnwenden collapses rows created by MenüAufbauen
            // above, so it must run after the menu exists. VersionAnzeigen subscribes to licence
            // status changes each time this handler runs.
            Loaded += (_, _) => { SidebarLogoLaden(); RolleAnwenden(); VersionAnzeigen(); };
        }

        // ═════════════════════════════════════════════════════════════════
        // MENÜ AUFBAUEN AUS FAVORITEN
        // ═════════════════════════════════════════════════════════════════

        private void FavoritenLaden()
        {
            // An empty stored list counts as no favourites and falls back to the defaults. For
            // example, a user who unstars every entry saves an empty set, and the next start shows
            // Dashboard, AlleMitglieder and Anwesenheit again. Any exception while reading the
            // config also gives the defaults.
            try
            {
                var f = AppConfig.Instanz.Favoriten;
                _favoriten = f != null && f.Count > 0
                    ? new HashSet<string>(f)
                    : new HashSet<string>(_standardFavoriten);
            }
            catch { _favoriten = new HashSet<string>(_standardFavoriten); }
        }

        private void FavoritenSpeichern()
        {
            // Save errors are swallowed, so a failed save leaves the in-memory set changed while
            // the stored list stays as it was.
            try { AppConfig.Instanz.FavoritenSpeichern(_favoriten); }
            catch { }
        }

        /// <summary>
        /// Rebuilds every row from scratch on each call, so repeated calls never duplicate rows.
        /// New rows start visible, so role-based hiding is lost until RolleAnwenden runs again.
        /// Panel visibility itself is not touched, so groups collapsed by role or by the accordion
        /// stay collapsed.
        /// </summary>
        private void MenüAufbauen()
        {
            // Favoriten-Panel
            PnlFavoriten.Children.Clear();

            // Gruppen-Panels leeren
            foreach (var n in new[]{"PnlStammdaten","PnlTraining","PnlVerkauf",
                "PnlFinanzen","PnlMarketing","PnlListen","PnlOffice"})
            {
                // FindName resolves the x:Name elements from the XAML. A name that does not
                // resolve to a StackPanel is skipped without error.
                if (FindName(n) is StackPanel sp) sp.Children.Clear();
            }

            // Dashboard immer zuerst in Favoriten
            PnlFavoriten.Children.Add(ErstelleNavRow("🏠  Dashboard", "Dashboard", true, false));

            // Registry order sets the row order in the group panels and in favourites. A starred
            // entry appears twice: once in its group with a filled star, and once in favourites.
            foreach (var p in _allePunkte)
            {
                // Entries whose IstSichtbar is false get no row anywhere, including favourites,
                // even when their key is in _favoriten.
                if (!p.IstSichtbar) continue;
                bool istFav = _favoriten.Contains(p.Key);

                // Gruppe
                if (FindName(p.Gruppe) is StackPanel gp)
                    gp.Children.Add(ErstelleNavRow(p.Label, p.Key, istFav, false));

                // Favoriten
                if (istFav)
                    PnlFavoriten.Children.Add(ErstelleNavRow(p.Label, p.Key, true, istFavRow: true));
            }
        }

        /// <summary>
        /// Erstellt eine Zeile mit Name + Stern-Button.
        /// istFav: Stern ausgefüllt (Favorit) oder leer
        /// istFavRow: true = Zeile im Favoriten-Panel, false = Zeile in einer Gruppe
        /// </summary>
        private Grid ErstelleNavRow(string label, string key, bool istFav, bool istFavRow)
        {
            // Two columns: the label button stretches to fill the space, and the star takes a
            // fixed 28 units.
            var grid = new Grid { Height = 34 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            // Name-Button
            var btn = new Button
            {
                Content = label,
                Style   = (Style)FindResource("NavButton"),
                Tag     = key
            };
            // Locked rows keep this handler, so clicking them still reaches NavigiereZu, which
            // shows the licence hint instead of navigating.
            btn.Click += NavBtn_Click;
            Grid.SetColumn(btn, 0);

            // Lizenz-Sperre: Menüpunkt außerhalb des Pakets ausgrauen
            if (!LizenzModule.IstFreigeschaltet(key))
            {
                // A locked entry is only marked and dimmed to 45 % opacity, not disabled, so its
                // tooltip and click hint still work.
                btn.Content = label + "  🔒";
                btn.Opacity = .45;
                btn.ToolTip = LizenzModule.SperrHinweis(key);
            }

            // Stern-Button — nicht für Dashboard
            if (key != "Dashboard")
            {
                // The star carries the same key in Tag as the label button. Its glyph and brush
                // follow istFav, not istFavRow, so a row in favourites always shows a filled star,
                // and clicking that star unstars the entry.
                var star = new Button
                {
                    Content     = istFav ? "★" : "☆",
                    Foreground  = istFav
                        ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07))
                        : new SolidColorBrush(Color.FromRgb(0xBD, 0xBD, 0xBD)),
                    FontSize    = 14,
                    Background  = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor      = System.Windows.Input.Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag         = key
                };
                star.Click += SternBtn_Click;
                Grid.SetColumn(star, 1);
                // The star is added before the label button, so it is the first Button child with
                // a string Tag. VersteckePunkte only reads the key, which both buttons share, so
                // either match gives the same result.
                grid.Children.Add(star);
            }

            grid.Children.Add(btn);
            return grid;
        }

        private void NavBtn_Click(object sender, RoutedEventArgs e)
        {
            // The key is the Tag that ErstelleNavRow set on the label button.
            if (sender is Button btn && btn.Tag is string key)
                NavigiereZu(key);
        }

        private void SternBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles membership: a starred key is removed, and any other key is added. Example:
            // clicking the hollow star of "Kurse" adds it, the save runs, and after the rebuild
            // Kurse appears in favourites with filled stars in both places.
            if (sender is not Button btn || btn.Tag is not string key) return;
            if (_favoriten.Contains(key)) _favoriten.Remove(key);
            else _favoriten.Add(key);
            FavoritenSpeichern();
            MenüAufbauen();
            // Needed after the rebuild, because the fresh rows are all visible and would otherwise
            // show entries the current role must not see.
            RolleAnwenden();
        }

        private void NavigiereZu(string key)
        {
            // Lizenz-Sperre: nicht im aktiven Paket → Hinweis, keine Navigation.
            if (!LizenzModule.IstFreigeschaltet(key))
            {
                // Returns before the switch, so no view is created and ContentArea keeps its
                // current content.
                MessageBox.Show(LizenzModule.SperrHinweis(key),
                    "Nicht im Paket enthalten", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each navigation creates a new view instance, so nothing carries over between visits.
            // Unknown keys fall back to a new dashboard. "Import" and "Beitraege" go through
            // helpers that may open a dialog or ask the user first.
            ContentArea.Content = key switch
            {
                "Dashboard"        => new DashboardView(),
                "AlleMitglieder"   => new MitgliederView(),
                "Ehemalige"        => new EhemaligeView(),
                "Interessenten"    => new InteressentenView(),
                "Trainer"          => new TrainerView(),
                "Kurse"            => new KurseView(),
                "Schulprofil"      => new SchulprofilView(),
                "Artikel"          => new ArtikelView(),
                "Import"           => LaunchImport(),
                "Einstellungen"    => new EinstellungenView(),
                "Anwesenheit"      => new AnwesenheitView(),
                "Pruefungen"       => new GraduierungUebersichtView(),
                "Pruefungstage"    => new PruefungstageView(),
                "Kursvorbereitung" => new TrainerboardView(),
                "Trainerboard"     => new TrainerboardView(),
                "Vertraege"        => new VertraegeView(),
                "Quittungen"       => new QuittungenView(),
                "Rechnungen"       => new RechnungenView(),
                "Beitraege"        => BeitraegeNavigieren(),
                "OffenePosten"     => new OffenePostenView(),
                "Kontoauszug"      => new KontoauszugView(),
                "TrainerAbrechnung"=> new TrainerAbrechnungView(),
                "Newsletter"       => new NewsletterView(),
                "Geburtstage"      => new GeburtstageView(),
                "Werbebereich"     => new WerbebereichView(),
                "Listen"           => new ListenView(),
                "Briefe"           => new OfficeView(tabIndex: 2),
                "Kalender"         => new OfficeView(tabIndex: 1),
                "Aufgaben"         => new OfficeView(tabIndex: 0),
                _                  => new DashboardView()
            };
        }

        private object LaunchImport()
        {
            // ShowDialog blocks until the import window closes. Returning the current content
            // means the assignment in NavigiereZu leaves the content area unchanged.
            new ImportV2Window().ShowDialog();
            return ContentArea.Content;
        }

        private object BeitraegeNavigieren()
        {
            // The count of unassigned transactions only decides which question is asked. In both
            // branches, Yes opens the statement view, and any other answer opens the contributions
            // view.
            int offen = KontoauszugView.OffeneTransaktionenPruefen();
            if (offen > 0)
            {
                // Example: with 3 open transactions the message names 3. Answering Yes returns
                // KontoauszugView; answering No falls through to BeitraegeView.
                var ok = MessageBox.Show(
                    $"Es gibt noch {offen} nicht zugeordnete Transaktion(en).\n\nZuerst Kontoauszug abgleichen?",
                    "Kontoauszug ausstehend", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ok == MessageBoxResult.Yes) return new KontoauszugView();
            }
            else
            {
                // Even with nothing open, the user is offered a fresh statement import first.
                var ok = MessageBox.Show(
                    "Vor dem Beitragscontrolling einen aktuellen Kontoauszug importieren?",
                    "Kontoauszug importieren?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ok == MessageBoxResult.Yes) return new KontoauszugView();
            }
            return new BeitraegeView();
        }

        // ═════════════════════════════════════════════════════════════════
        // STATUSLEISTE — Version, Benutzer, Lizenz
        // ═════════════════════════════════════════════════════════════════
        private void VersionAnzeigen()
        {
            try
            {
                // Version and user text share one try block, so an exception while loading the
                // version also leaves the user line unset.
                TxtVersion.Text = $"v{DatenbankService.AppVersionLaden()}";
                TxtBenutzerInfo.Text = $"{App.AktuellerBenutzer} · {App.AktuelleRolle}";
            }
            catch { }
            // The licence display runs outside that try block, so it updates even if loading the
            // version fails.
            LizenzAnzeigen();
            // Nach Aktivierung/Verifizierung aktualisieren
            LizenzService.StatusGeaendert += () => Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs this block on the window's thread before any control is
                // touched. The menu is rebuilt because ErstelleNavRow decides lock marks from the
                // licence state, and RolleAnwenden follows to hide rows again.
                LizenzAnzeigen();
                MenüAufbauen();      // Menü mit frischem Status neu rendern (greift, wenn Info-Abruf fertig ist)
                RolleAnwenden();
            });
        }

        /// <summary>Clientzugang/Trial-Tage in der Statusleiste (klickbar → Lizenzdialog).</summary>
        private void LizenzAnzeigen()
        {
            try
            {
                // The text is set before the colour is parsed, so an unparsable StatusFarbe still
                // updates the text but keeps the previous colours.
                TxtLizenz.Text = LizenzService.StatusText;
                var c = (Color)ColorConverter.ConvertFromString(LizenzService.StatusFarbe);
                TxtLizenz.Foreground = new SolidColorBrush(c);
                // The badge reuses the status colour with alpha 24 of 255, about 9 % opacity, so
                // it tints the panel without covering the text.
                PnlLizenz.Background = new SolidColorBrush(
                    Color.FromArgb(24, c.R, c.G, c.B));     // dezentes Farb-Badge
            }
            catch { }
        }

        private void PnlLizenz_Click(object sender, MouseButtonEventArgs e)
        {
            // The dialog is modal with this window as its owner. The badge is refreshed afterwards
            // in case the dialog changed the status.
            new LizenzWindow { Owner = this }.ShowDialog();
            LizenzAnzeigen();    // ggf. nach Änderungen aktualisieren
        }

        private void SidebarLogoLaden()
        {
            try
            {
                // SchulprofilLaden returns a 14-element tuple. Only the first, second and ninth
                // elements are used here, so any change to the tuple's shape or order must be
                // copied into this deconstruction.
                var (schulname, untertitel, _, _, _, _, _, _, logoPfad, _, _, _, _, _) =
                    DatenbankService.SchulprofilLaden();

                // Empty values leave the existing labels as they are instead of blanking them.
                if (!string.IsNullOrEmpty(schulname))  TxtSchulname.Text = schulname;
                if (!string.IsNullOrEmpty(untertitel)) TxtSchulUntertitel.Text = untertitel;

                // The logo panel stays collapsed unless a non-empty path points to an existing
                // file.
                if (!string.IsNullOrEmpty(logoPfad) && File.Exists(logoPfad))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // UriKind.Absolute throws on a relative path. The catch below swallows that
                    // exception, so no logo is shown.
                    bitmap.UriSource = new Uri(logoPfad, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file is not kept open
                    // while the window displays it.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    ImgSidebarLogo.Source = bitmap;
                    PnlSidebarLogo.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        private void RolleAnwenden()
        {
            // App hat eigenen Login-Screen. Rolle kommt aus App.AktuelleRolle.
            var rolle = App.AktuelleRolle;

            // Client-Modus wird nur im Empfang verwendet, NICHT im Trainerbereich
            bool istClient = AppConfig.Instanz.IstClient;

            // Traces: Admin on a client gets the reception restrictions. Admin elsewhere falls to
            // default, and nothing is hidden. Trainer gets trainer restrictions on any machine.
            // Any other role, or none, gets reception restrictions on a client and nothing hidden
            // elsewhere.
            switch (rolle)
            {
                case "Admin" when istClient:
                    KlientenModus();
                    break;
                case "Trainer":
                    TrainerModus();
                    break;
                case "Empfang":
                    EmpfangsModus();
                    break;
                default:
                    if (istClient) { KlientenModus(); } // Fallback für nicht angemeldet
                    break;
            }

            // Runs on every role pass, so every rebuild path also refreshes the connection
            // display.
            VerbindungsStatusAnzeigen();
        }

        private void VerbindungsStatusAnzeigen()
        {
            var cfg = AppConfig.Instanz;
            TxtVerbindung.Text = cfg.VerbindungsStatusText;

            // A server machine counts as connected without any reachability check. On other
            // machines, ServerErreichbar chooses between the two brush sets.
            if (cfg.IstServer || cfg.ServerErreichbar)
            {
                DotVerbindung.Fill = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                PnlVerbindung.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
                TxtVerbindung.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
            }
            else
            {
                DotVerbindung.Fill = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
                PnlVerbindung.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE));
                TxtVerbindung.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
            }
        }

        /// <summary>
        /// Empfang — Bürokratie + Anwesenheit. Kein Trainingsplan, kein Finanzen, Newsletter, Listen oder Einstellungen.
        /// </summary>
        private void EmpfangsModus()
        {
            // Hides these keys in every group and in favourites. The panel calls below then
            // collapse whole groups.
            VersteckePunkte("Beitraege","OffenePosten","Kontoauszug","TrainerAbrechnung",
                            "Newsletter","Geburtstage","Listen","Import","Einstellungen","Schulprofil",
                            "Artikel","Pruefungen","Pruefungstage","Kursvorbereitung","Trainerboard");
            VersteckePanel("PnlFinanzen");
            VersteckePanel("PnlMarketing");
            VersteckePanel("PnlListen");
        }

        /// <summary>
        /// Trainer — App hat eigenen Login. Trainer sieht Kurse, Anwesenheit, Trainingsplan.
        /// </summary>
        private void TrainerModus()
        {
            // Trainer sieht alles AUSSER Finanzen, Verkauf, Marketing, Listen + Einstellungen
            VersteckePunkte("Beitraege", "OffenePosten", "Kontoauszug", "TrainerAbrechnung", "Newsletter",
                            "Geburtstage", "Listen", "Import", "Einstellungen", "Schulprofil",
                            "Artikel", "Ehemalige", "Vertraege", "Quittungen", "Rechnungen");
            // Hiding a panel also hides its header, but only when a header button matches the
            // naming pattern in VersteckePanel.
            VersteckePanel("PnlFinanzen");
            VersteckePanel("PnlMarketing");
            VersteckePanel("PnlListen");
            VersteckePanel("PnlVerkauf");
        }

        private void KlientenModus()
        {
            // Client mode applies exactly the reception restrictions.
            EmpfangsModus();
        }

        private void VersteckePunkte(params string[] keys)
        {
            // The favourites panel is included so a hidden entry cannot be reached through its
            // favourites row.
            foreach (var panel in new[] { "PnlStammdaten", "PnlTraining", "PnlVerkauf",
                "PnlFinanzen", "PnlMarketing", "PnlListen", "PnlOffice", "PnlFavoriten" })
            {
                if (FindName(panel) is not StackPanel sp) continue;
                foreach (var child in sp.Children.OfType<UIElement>())
                {
                    if (child is Grid grid)
                    {
                        // Both buttons in a row carry the same key, so whichever is found first
                        // identifies the row. Grids without such a button are skipped.
                        var btn = grid.Children.OfType<Button>().FirstOrDefault(b => b.Tag is string);
                        // Only the row grid is collapsed; its buttons stay wired. The next
                        // MenüAufbauen replaces the row with a visible one.
                        if (btn != null && keys.Contains(btn.Tag?.ToString()))
                            grid.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        private void VersteckePanel(string name)
        {
            if (FindName(name) is StackPanel p) p.Visibility = Visibility.Collapsed;
            // The header name is built by convention: "PnlFinanzen" becomes "BtnFinanzenHeader".
            // Only headers whose x:Name follows this pattern are found.
            var headerName = name.Replace("Pnl", "Btn") + "Header";
            if (FindName(headerName) is Button h) h.Visibility = Visibility.Collapsed;
        }

        // ═══ Accordion-Gruppen ═══
        private void BtnGruppe_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string panelName)
            {
                // Accordion toggle: the header's Tag names the panel to show or collapse, so each
                // header's Tag must match its panel's x:Name.
                if (FindName(panelName) is StackPanel panel)
                    panel.Visibility = panel.Visibility == Visibility.Visible
                        ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // ═══ Navigation ═══
        private void BtnAbmelden_Click(object s, RoutedEventArgs e)
        {
            // Closes this window, then the login opens a new main window for the next user, as the
            // tray's "Anmelden..." does.
            Close(); ((App)Application.Current).ZeigeLoginUndHauptfenster();
        }
        /// <summary>
        /// Like the row buttons, these handlers go through NavigiereZu and so through its licence
        /// check.
        /// </summary>
        private void BtnDashboard_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Dashboard");

        private void BtnMitglieder_Click(object s, RoutedEventArgs e)
            => NavigiereZu("AlleMitglieder");

        private void BtnAnwesenheitFav_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Anwesenheit");

        private void BtnAlleMitglieder_Click(object s, RoutedEventArgs e)
            => NavigiereZu("AlleMitglieder");

        private void BtnEhemalige_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Ehemalige");

        private void BtnInteressenten_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Interessenten");

        private void BtnTrainer_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Trainer");

        private void BtnKurse_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Kurse");

        private void BtnSchulprofil_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Schulprofil");

        private void BtnArtikel_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Artikel");

        private void BtnImport_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Import");

        private void BtnEinstellungen_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Einstellungen");

        private void BtnAnwesenheit_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Anwesenheit");

        private void BtnPruefungen_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Pruefungen");

        private void BtnKursvorbereitung_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Kursvorbereitung");

        private void BtnTrainerboard_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Trainerboard");

        private void BtnVertraege_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Vertraege");

        private void BtnQuittungen_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Quittungen");

        private void BtnRechnungen_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Rechnungen");

        private void BtnBeitraege_Click(object s, RoutedEventArgs e)
        {
            // Sets the content from BeitraegeNavigieren directly, without going through
            // NavigiereZu.
            ContentArea.Content = BeitraegeNavigieren();
        }

        private void BtnOffenePosten_Click(object s, RoutedEventArgs e)
            => NavigiereZu("OffenePosten");

        private void BtnKontoauszug_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Kontoauszug");

        private void BtnNewsletter_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Newsletter");

        // Newsletter-Seite ersetzt Serienmail-Dialog
        private void BtnSerienmail_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Newsletter");

        private void BtnGeburtstage_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Geburtstage");

        private void BtnListen_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Listen");

        /// <summary>
        /// Several handlers share the "Listen" key, so they all open the same ListenView.
        /// </summary>
        private void BtnUmsatz_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Listen");

        private void BtnMitgliederStat_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Listen");

        private void BtnBriefe_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Briefe");

        private void BtnKalender_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Kalender");

        private void BtnAufgaben_Click(object s, RoutedEventArgs e)
            => NavigiereZu("Aufgaben");

        // Leere Stubs für alte Designer-Controls
        private Button BtnEhemalige => null;
        /// <summary>
        /// These properties always return null.
        /// </summary>
        private Button BtnSchulprofil => null;
        private Button BtnArtikel => null;
        private Button BtnImport => null;
        private Button BtnEinstellungen => null;
        private Button BtnPruefungen => null;
        private Button BtnKursvorbereitung => null;
        private Button BtnTrainerboard => null;
    }
}
