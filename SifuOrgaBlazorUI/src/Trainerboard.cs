/*
 * Renders one interactive server page that has three states, all drawn by hand in BuildRenderTree
 * from private fields: a login form, a lesson editor and a scoring view. After login, the courses
 * and the full exercise catalogue are loaded once. Choosing a course fetches that week's set
 * exercises, which start ticked, and a bottom-sheet dialog adds further catalogue exercises as
 * extras. Archiving sends the ticked set exercises plus the extras to the service, keeps the
 * returned lesson id, loads today's attendees and relevant blocks, and switches to scoring mode.
 * Each score click is saved at once under that lesson id, and "Fertig" clears the scoring state
 * and returns to the course picker.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SifuOrga.BlazorUI;

/// <summary>
/// The nested attribute supplies InteractiveServer, so click and input handlers run on the server
/// and these fields keep their values between events while the page stays open.
/// </summary>
[Route("/trainerboard")]
[Trainerboard.ServerRenderModus]
public class Trainerboard : ComponentBase
{
    /// <summary>
    /// Login state lives in the injected service, not in this component, so IstAngemeldet and
    /// Benutzername are read again on every render.
    /// </summary>
    [Inject] private TabletAuthState Auth { get; set; } = null!;
    [Inject] private IEmpfangDienst LoginDienst { get; set; } = null!;
    [Inject] private ITrainerboardDienst Dienst { get; set; } = null!;

    /// <summary>
    /// Bound to the two login inputs. The password is cleared only after a successful sign-in;
    /// after a failed one it stays in the field.
    /// </summary>
    private string _loginBenutzer = "tablet", _loginPasswort = "";
    private string? _loginFehler;

    /// <summary>
    /// Filled by NachLoginLaden and not reloaded afterwards.
    /// </summary>
    private List<KursInfo> _kurse = new();
    /// <summary>
    /// 0 means no course is chosen, which hides the lesson editor. It is also set back to 0 after a
    /// lesson is archived.
    /// </summary>
    private int _kursId;
    /// <summary>
    /// Set only by VorgabeLaden and shown as the week label while a course is chosen.
    /// </summary>
    private int _kw;
    /// <summary>
    /// The week's set exercises as editable rows. A click flips Gewaehlt, and only ticked rows are
    /// archived.
    /// </summary>
    private List<VorgabeZeile> _vorgabeListe = new();
    /// <summary>
    /// Extras taken from the dialog. They are always shown ticked and leave the list only through
    /// the ✕ button or a reset.
    /// </summary>
    private List<UebungInfo> _ergListe = new();
    /// <summary>
    /// The whole catalogue, loaded once after login. The dialog filters it, and
    /// ErgaenzungenUebernehmen copies the chosen items out of it.
    /// </summary>
    private List<UebungInfo> _alleUebungen = new();
    private string _notiz = "";
    private string? _fehler;
    /// <summary>
    /// While true, the archive button is disabled and shows the saving label.
    /// </summary>
    private bool _speichertGerade;

    private bool _modalOffen;
    private string _modalSuche = "";
    /// <summary>
    /// Catalogue ids ticked in the dialog. ModalOeffnen replaces the set on every opening.
    /// </summary>
    private HashSet<int> _modalAuswahl = new();

    /// <summary>
    /// A non-null value shows the toast; ZeigeToastAsync sets it and clears it again.
    /// </summary>
    private string? _toastText;

    /// <summary>
    /// Switches the content area from the course picker and editor to the scoring view.
    /// _bewertungEinheitId holds the id returned by StundeArchivieren, and every saved score refers
    /// to it.
    /// </summary>
    private bool _bewertungModus;
    private int _bewertungEinheitId;
    private List<MitgliedKurz> _bewertungsMitglieder = new();
    private List<BlockKurz> _bewertungsBloecke = new();
    /// <summary>
    /// Punkte-Matrix: Mitglied-Id → Block-Id → Punkte. Nur das, was der Trainer bewertet hat.
    /// </summary>
    private Dictionary<int, Dictionary<int, int>> _bewertungen = new();

    /// <summary>
    /// A mutable copy of each set exercise with its own tick flag. Because it is a class, the click
    /// lambda captures the row object itself, so ToggleVorgabe changes the instance that is
    /// rendered.
    /// </summary>
    private sealed class VorgabeZeile
    {
        public int Id;
        public string Titel = "";
        public string Block = "";
        public bool Gewaehlt;
    }

    /// <summary>
    /// Overrides Mode to return InteractiveServer; the page applies it through
    /// [Trainerboard.ServerRenderModus].
    /// </summary>
    private sealed class ServerRenderModusAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to source positions, so the diff can match elements
    /// between renders; loops reuse the same numbers on every pass. The page title comes first,
    /// then either the login card or the main area, then the dialog and the toast, which sit
    /// outside the login check.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle takes its text through a ChildContent fragment.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titel => titel.AddContent(2, "Sifu-Orga – Trainerboard")));
        builder.CloseComponent();

        // Without a login, only the login card is drawn; the editor, scoring view and course list
        // are skipped.
        if (!Auth.IstAngemeldet)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "anmelde-wrap");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "anmelde-karte");
            builder.AddMarkupContent(7, "<div class=\"anmelde-icon\">🥋</div>");
            builder.AddMarkupContent(8, "<div class=\"anmelde-titel\">Sifu-Orga<br>Trainerboard</div>");
            builder.AddMarkupContent(9, "<label>Benutzername</label>");
            builder.OpenElement(10, "input");
            // Together, value, the oninput binder and SetUpdatesAttributeName do what
            // @bind:event="oninput" does: the field is updated on every keystroke, and the
            // renderer knows the element itself changes value.
            builder.AddAttribute(11, "value", BindConverter.FormatValue(_loginBenutzer));
            builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, wert => _loginBenutzer = wert, _loginBenutzer));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(14, "<label>Passwort</label>");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "type", "password");
            // Enter in the password field calls LoginTasteGedrueckt, which signs in without the
            // button.
            builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, LoginTasteGedrueckt));
            builder.AddAttribute(18, "value", BindConverter.FormatValue(_loginPasswort));
            builder.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, wert => _loginPasswort = wert, _loginPasswort));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // Shown only after a failed attempt, because Anmelden clears the message at the start
            // of each try.
            if (_loginFehler != null)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "fehler-box");
                builder.AddContent(22, _loginFehler);
                builder.CloseElement();
            }
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn btn-blau");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Anmelden));
            builder.AddContent(26, "Anmelden");
            builder.CloseElement();
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "anmelde-version");
            builder.AddContent(30, "Version ");
            // The version text is fetched from the login service on every render of the card.
            builder.AddContent(31, LoginDienst.AktuelleVersion());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Header with the trainer's name, a link back to /empfang and a sign-out button.
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "kopf");
            builder.OpenElement(34, "div");
            builder.AddMarkupContent(35, "<div class=\"kopf-titel\">🥋 Trainerboard</div>");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "kopf-sub");
            builder.AddContent(38, "Trainer: ");
            builder.AddContent(39, Auth.Benutzername);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "style", "display:flex;gap:8px");
            builder.AddMarkupContent(43, "<a class=\"btn-abmelden\" style=\"text-decoration:none\" href=\"/empfang\">← Start</a>");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "btn-abmelden");
            // Calls Auth.Abmelden only and resets no component fields. The next render reads
            // IstAngemeldet to choose the login card.
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Auth.Abmelden()));
            builder.AddContent(47, "Abmelden");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "inhalt");

            // The course picker is hidden while scoring.
            if (!_bewertungModus)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "karte");
                builder.AddMarkupContent(52, "<div class=\"karte-titel\">Kurs wählen</div>");
                builder.OpenElement(53, "select");
                // Option "0" is the placeholder. KursGewaehlt parses the chosen value, and
                // anything that does not parse becomes 0 as well.
                builder.AddAttribute(54, "value", _kursId);
                builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, KursGewaehlt));
                builder.OpenElement(56, "option");
                builder.AddAttribute(57, "value", "0");
                builder.AddContent(58, "— Kurs wählen —");
                builder.CloseElement();
                foreach (var kurs in _kurse)
                {
                    builder.OpenElement(59, "option");
                    builder.AddAttribute(60, "value", kurs.Id);
                    builder.AddContent(61, kurs.Name);
                    builder.AddContent(62, " (");
                    builder.AddContent(63, kurs.Tag);
                    builder.AddContent(64, " ");
                    builder.AddContent(65, kurs.Zeit);
                    builder.AddContent(66, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // The editor needs a chosen course and must not be in scoring mode. After archiving,
            // _kursId is 0, so only the scoring view remains.
            if (_kursId != 0 && !_bewertungModus)
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "vorgabe-box");
                builder.AddMarkupContent(69, "<h3>📅 Wochenvorgabe</h3>");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "vorgabe-kw");
                builder.AddContent(72, "KW ");
                builder.AddContent(73, _kw);
                builder.AddContent(74, " · ");
                // Counts every set row, ticked or not. The total badge further down counts only
                // the ticked ones.
                builder.AddContent(75, _vorgabeListe.Count);
                builder.AddContent(76, " Übungen");
                builder.CloseElement();
                builder.CloseElement();

                if (_vorgabeListe.Count == 0)
                {
                    builder.AddMarkupContent(77, "<div class=\"leer\">Keine Wochenvorgabe für diese Woche</div>");
                }
                else
                {
                    foreach (var zeile in _vorgabeListe)
                    {
                        builder.OpenElement(78, "div");
                        builder.AddAttribute(79, "class", "checkbox-zeile " + (zeile.Gewaehlt ? "aktiv" : ""));
                        // The foreach variable is fresh on each pass, so every row's handler flips
                        // its own VorgabeZeile.
                        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleVorgabe(zeile)));
                        builder.OpenElement(81, "div");
                        builder.AddAttribute(82, "class", "cb-kasten");
                        builder.AddContent(83, zeile.Gewaehlt ? "✓" : "");
                        builder.CloseElement();
                        builder.OpenElement(85, "div");
                        builder.OpenElement(86, "div");
                        builder.AddAttribute(87, "style", "font-weight:600");
                        builder.AddContent(88, zeile.Titel);
                        builder.CloseElement();
                        builder.OpenElement(90, "div");
                        builder.AddAttribute(91, "style", "font-size:12px;color:#9E9E9E;margin-top:2px");
                        builder.AddContent(92, zeile.Block);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "karte");
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "erg-header");
                builder.AddMarkupContent(97, "<div class=\"karte-titel\" style=\"margin-bottom:0\">➕ Ergänzungen</div>");
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "btn-sm btn-blau");
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ModalOeffnen));
                builder.AddContent(101, "Aus Datenbank");
                builder.CloseElement();
                builder.CloseElement();
                // Extras have no tick box to clear. They can only be removed.
                if (_ergListe.Count == 0)
                {
                    builder.AddMarkupContent(102, "<div class=\"leer\">Noch keine Ergänzungen</div>");
                }
                else
                {
                    foreach (var uebung in _ergListe)
                    {
                        builder.OpenElement(103, "div");
                        builder.AddAttribute(104, "class", "checkbox-zeile aktiv");
                        builder.AddAttribute(105, "style", "background:#E3F2FD;border-color:#90CAF9");
                        builder.AddMarkupContent(106, "<div class=\"cb-kasten\" style=\"background:#1976D2;border-color:#1976D2;color:white\">✓</div>");
                        builder.OpenElement(107, "div");
                        builder.AddAttribute(108, "style", "flex:1");
                        builder.OpenElement(109, "div");
                        builder.AddAttribute(110, "style", "font-weight:600");
                        builder.AddContent(111, uebung.Titel);
                        builder.CloseElement();
                        builder.OpenElement(113, "div");
                        builder.AddAttribute(114, "style", "font-size:12px;color:#9E9E9E;margin-top:2px");
                        builder.AddContent(115, uebung.Block);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(117, "button");
                        builder.AddAttribute(118, "class", "btn-sm");
                        builder.AddAttribute(119, "style", "background:#FFEBEE;color:#C62828;border-radius:50%;width:36px;height:36px;padding:0");
                        // Removes by reference, so only this entry goes, even if an equal one is
                        // in the list.
                        builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ErgEntfernen(uebung)));
                        builder.AddContent(121, "✕");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "style", "text-align:center;margin-bottom:12px");
                builder.OpenElement(124, "span");
                builder.AddAttribute(125, "style", "background:#E3F2FD;color:#1976D2;padding:6px 16px;border-radius:20px;font-size:14px;font-weight:700");
                // AnzahlGesamt is used for both the number and the plural suffix. For example, 1
                // gives "1 Übung gesamt" and 3 gives "3 Übungen gesamt".
                builder.AddContent(126, AnzahlGesamt());
                builder.AddContent(127, " Übung");
                builder.AddContent(128, AnzahlGesamt() != 1 ? "en" : "");
                builder.AddContent(129, " gesamt");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "karte");
                builder.AddMarkupContent(132, "<div class=\"karte-titel\">Notiz zur Stunde</div>");
                builder.OpenElement(133, "textarea");
                builder.AddAttribute(134, "rows", "3");
                builder.AddAttribute(135, "placeholder", "Besonderheiten, Beobachtungen...");
                // Bound on every keystroke. StundeArchivieren trims the text before sending it.
                builder.AddAttribute(136, "value", BindConverter.FormatValue(_notiz));
                builder.AddAttribute(137, "oninput", EventCallback.Factory.CreateBinder(this, wert => _notiz = wert, _notiz));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                if (_fehler != null)
                {
                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "fehler-box");
                    builder.AddContent(140, _fehler);
                    builder.CloseElement();
                }

                builder.OpenElement(141, "button");
                builder.AddAttribute(142, "class", "btn btn-gruen");
                // Blocks further clicks while _speichertGerade is set in StundeArchivieren.
                builder.AddAttribute(143, "disabled", _speichertGerade);
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StundeArchivieren));
                builder.AddContent(145, _speichertGerade ? "Wird gespeichert..." : "✓ Stunde archivieren");
                builder.CloseElement();
            }

            // Scoring view, entered only after a successful archive.
            if (_bewertungModus)
            {
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "karte");
                builder.AddMarkupContent(148, "<div class=\"karte-titel\">Punkte für heute (1–10, optional)</div>");
                // Blocks are checked before members, so with no relevant blocks the block message
                // appears even when members were present.
                if (_bewertungsBloecke.Count == 0)
                {
                    builder.AddMarkupContent(149, "<div class=\"leer\">Heute keine prüfungsrelevanten Inhalte (Form, Techniken, Selbstverteidigung, Realitätstraining) trainiert</div>");
                }
                else if (_bewertungsMitglieder.Count == 0)
                {
                    builder.AddMarkupContent(150, "<div class=\"leer\">Keine Anwesenheit für heute eingetragen</div>");
                }
                else
                {
                    foreach (var mitglied in _bewertungsMitglieder)
                    {
                        builder.OpenElement(151, "div");
                        builder.AddAttribute(152, "class", "bewertung-karte");
                        builder.OpenElement(153, "div");
                        builder.AddAttribute(154, "class", "bewertung-kopf");
                        // With a photo file name, the image is loaded from /fotos/; otherwise a
                        // placeholder icon is drawn.
                        if (!string.IsNullOrEmpty(mitglied.FotoDatei))
                        {
                            builder.OpenElement(155, "img");
                            builder.AddAttribute(156, "class", "bewertung-foto");
                            builder.AddAttribute(157, "src", "/fotos/" + mitglied.FotoDatei);
                            builder.AddAttribute(158, "alt");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(159, "<div class=\"bewertung-foto-platzhalter\">🥋</div>");
                        }
                        builder.OpenElement(160, "div");
                        builder.AddAttribute(161, "class", "bewertung-name");
                        builder.AddContent(162, mitglied.Name);
                        builder.CloseElement();
                        builder.CloseElement();

                        foreach (var block in _bewertungsBloecke)
                        {
                            builder.OpenElement(163, "div");
                            builder.AddAttribute(164, "class", "bewertung-block-zeile");
                            builder.OpenElement(165, "div");
                            builder.AddAttribute(166, "class", "bewertung-block-name");
                            builder.AddContent(167, block.Name);
                            builder.CloseElement();
                            builder.OpenElement(169, "div");
                            builder.AddAttribute(170, "class", "punkte-reihe");
                            // Ten buttons, 1 to 10, for each member and block pair.
                            for (int i = 1; i <= 10; i++)
                            {
                                // Copied because a for loop has one shared i. If the lambdas
                                // captured i, every button would send 11, the value i has when the
                                // loop ends.
                                int punkt = i;
                                // A button is highlighted only when a stored score equals its
                                // number. Pairs that were never scored have no entry, so none of
                                // their buttons are highlighted.
                                bool aktiv = _bewertungen.TryGetValue(mitglied.Id, out var map)
                                             && map.TryGetValue(block.Id, out var vergeben)
                                             && vergeben == punkt;
                                builder.OpenElement(171, "button");
                                builder.AddAttribute(172, "class", "punkt-btn " + (aktiv ? "aktiv" : ""));
                                // Each click saves at once; there is no separate save step for
                                // scores.
                                builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PunkteVergeben(mitglied.Id, block.Id, punkt)));
                                builder.AddContent(174, punkt);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                // "Fertig" ends scoring whether or not anything was scored.
                builder.OpenElement(175, "button");
                builder.AddAttribute(176, "class", "btn btn-blau");
                builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BewertungAbschliessen));
                builder.AddContent(178, "Fertig");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Drawn at the top level whenever _modalOffen is true; only the editor's button opens it.
        if (_modalOffen)
        {
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "style", "position:fixed;inset:0;background:rgba(0,0,0,0.55);z-index:300;display:flex;align-items:flex-end");
            // Clicking the dark backdrop closes the dialog and takes nothing over.
            builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ModalSchliessen));
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "style", "background:white;border-radius:20px 20px 0 0;padding:20px;width:100%;max-height:80vh;display:flex;flex-direction:column;margin:0 auto;max-width:680px");
            // Stops clicks inside the sheet from bubbling to the backdrop, which would otherwise
            // close the dialog on every tick.
            builder.AddEventStopPropagationAttribute(184, "onclick", true);
            builder.AddMarkupContent(185, "<h3 style=\"font-size:17px;font-weight:700;margin-bottom:12px\">Übung hinzufügen</h3>");
            builder.OpenElement(186, "input");
            builder.AddAttribute(187, "placeholder", "Suchen...");
            builder.AddAttribute(188, "style", "margin-bottom:10px");
            builder.AddAttribute(189, "value", BindConverter.FormatValue(_modalSuche));
            // The search field updates on each keystroke, and ModalGefiltert runs again on the
            // render that follows.
            builder.AddAttribute(190, "oninput", EventCallback.Factory.CreateBinder(this, wert => _modalSuche = wert, _modalSuche));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "style", "overflow-y:auto;flex:1");
            // Grouped by block name, one heading per group.
            var gruppen = ModalGefiltert();
            if (gruppen.Count == 0)
            {
                builder.AddMarkupContent(194, "<div class=\"leer\">Keine Übungen gefunden</div>");
            }
            else
            {
                foreach (var gruppe in gruppen)
                {
                    builder.OpenElement(195, "div");
                    builder.AddAttribute(196, "style", "font-size:11px;font-weight:700;color:#9E9E9E;text-transform:uppercase;letter-spacing:0.5px;padding:8px 0 4px");
                    builder.AddContent(197, gruppe.Key);
                    builder.CloseElement();
                    foreach (var uebung in gruppe.Value)
                    {
                        bool ausgewaehlt = _modalAuswahl.Contains(uebung.Id);
                        builder.OpenElement(198, "div");
                        builder.AddAttribute(199, "class", "checkbox-zeile " + (ausgewaehlt ? "aktiv" : ""));
                        // Toggles the id in _modalAuswahl; the list itself does not change until
                        // "Hinzufügen".
                        builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ModalAuswahlUmschalten(uebung.Id)));
                        builder.OpenElement(201, "div");
                        builder.AddAttribute(202, "class", "cb-kasten");
                        builder.AddContent(203, ausgewaehlt ? "✓" : "");
                        builder.CloseElement();
                        builder.OpenElement(205, "div");
                        builder.AddAttribute(206, "style", "font-weight:600");
                        builder.AddContent(207, uebung.Titel);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();

            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "style", "display:flex;gap:10px;margin-top:14px;padding-top:12px;border-top:1px solid #F0F0F0");
            builder.OpenElement(211, "button");
            builder.AddAttribute(212, "class", "btn btn-grau");
            builder.AddAttribute(213, "style", "margin-top:0");
            builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ModalSchliessen));
            builder.AddContent(215, "Abbrechen");
            builder.CloseElement();
            builder.OpenElement(217, "button");
            builder.AddAttribute(218, "class", "btn btn-blau");
            builder.AddAttribute(219, "style", "margin-top:0");
            // Copies the ticked exercises into the extras and closes the dialog.
            builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ErgaenzungenUebernehmen));
            builder.AddContent(221, "Hinzufügen");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_toastText != null)
        {
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "toast");
            builder.AddContent(224, _toastText);
            builder.CloseElement();
        }
    }

    private void LoginTasteGedrueckt(KeyboardEventArgs e)
    {
        // Any key other than Enter does nothing.
        if (e.Key == "Enter") Anmelden();
    }

    private void Anmelden()
    {
        // Clears the old message first, so a success never shows a stale error.
        _loginFehler = null;
        // Only the user name is trimmed; the password is sent exactly as typed.
        if (!Auth.Anmelden(LoginDienst, _loginBenutzer.Trim(), _loginPasswort))
        {
            _loginFehler = "Ungültige Anmeldedaten.";
            return;
        }
        _loginPasswort = "";
        NachLoginLaden();
    }

    /// <summary>
    /// Loads the course list and the exercise catalogue. It is called after a successful login and
    /// at start-up when already signed in.
    /// </summary>
    private void NachLoginLaden()
    {
        _kurse = Dienst.KurseLaden();
        _alleUebungen = Dienst.UebungenLaden();
    }

    protected override void OnInitialized()
    {
        // If Auth already reports a login at first render, the data loads at once; otherwise
        // loading waits for Anmelden.
        if (Auth.IstAngemeldet) NachLoginLaden();
    }

    private void KursGewaehlt(ChangeEventArgs e)
    {
        // A null, empty or non-numeric value becomes 0.
        _kursId = int.TryParse(e.Value?.ToString(), out var id) ? id : 0;
        // Extras, set rows, note and error are discarded before anything else, so switching
        // courses, even to the placeholder, drops unsaved choices.
        _ergListe = new List<UebungInfo>();
        _vorgabeListe = new List<VorgabeZeile>();
        _notiz = "";
        _fehler = null;
        // The placeholder option stops here, and the editor is hidden because _kursId is 0.
        if (_kursId == 0) return;

        // The service returns the week number and the set exercises. Each becomes a row that
        // starts ticked.
        var (kw, vorgabe) = Dienst.VorgabeLaden(_kursId);
        _kw = kw;
        _vorgabeListe = vorgabe.Select(u => new VorgabeZeile
        {
            Id = u.Id, Titel = u.Titel, Block = u.Block, Gewaehlt = true
        }).ToList();
    }

    private void ToggleVorgabe(VorgabeZeile zeile) => zeile.Gewaehlt = !zeile.Gewaehlt;

    private void ErgEntfernen(UebungInfo u) => _ergListe.Remove(u);

    /// <summary>
    /// Ticked set rows plus all extras. For example, 5 set rows with 2 unticked and 1 extra gives 3
    /// + 1 = 4.
    /// </summary>
    private int AnzahlGesamt() => _vorgabeListe.Count(v => v.Gewaehlt) + _ergListe.Count;

    /// <summary>
    /// Selection and search start empty on each opening, so a cancelled choice does not carry over.
    /// </summary>
    private void ModalOeffnen()
    {
        _modalAuswahl = new();
        _modalSuche = "";
        _modalOffen = true;
    }

    private void ModalSchliessen() => _modalOffen = false;

    private void ModalAuswahlUmschalten(int id)
    {
        // HashSet.Add returns false when the id is already there, and the id is then removed, so
        // each click toggles it.
        if (!_modalAuswahl.Add(id)) _modalAuswahl.Remove(id);
    }

    /// <summary>
    /// Leaves out every exercise already in the set list, ticked or not, or among the extras, so
    /// the same id cannot be added twice through the dialog. Matching ignores case and looks for
    /// the search text inside the title or block. For example, " Kick " becomes "kick" and matches
    /// "Front Kick". An empty search keeps everything that remains.
    /// </summary>
    private Dictionary<string, List<UebungInfo>> ModalGefiltert()
    {
        var bereitsVorgabe = _vorgabeListe.Select(v => v.Id).ToHashSet();
        var bereitsErg = _ergListe.Select(u => u.Id).ToHashSet();
        var suche = _modalSuche.Trim().ToLowerInvariant();

        var gefiltert = _alleUebungen.Where(u =>
            !bereitsVorgabe.Contains(u.Id) && !bereitsErg.Contains(u.Id) &&
            (suche == "" ||
             u.Titel.ToLowerInvariant().Contains(suche) ||
             u.Block.ToLowerInvariant().Contains(suche)));

        var gruppen = new Dictionary<string, List<UebungInfo>>();
        foreach (var u in gefiltert)
        {
            // The groups are keyed by the exact Block string, so block names that differ only in
            // case form separate groups.
            if (!gruppen.TryGetValue(u.Block, out var liste))
            {
                liste = new List<UebungInfo>();
                gruppen[u.Block] = liste;
            }
            liste.Add(u);
        }
        return gruppen;
    }

    private void ErgaenzungenUebernehmen()
    {
        // With nothing ticked, the button does nothing and the dialog stays open.
        if (_modalAuswahl.Count == 0) return;
        // Items are taken in catalogue order, not in the order they were ticked.
        var ausgewaehlt = _alleUebungen.Where(u => _modalAuswahl.Contains(u.Id));
        _ergListe.AddRange(ausgewaehlt);
        _modalOffen = false;
    }

    private async void StundeArchivieren()
    {
        // Ticked set ids come first, then the extras, in list order.
        var gewaehlteIds = _vorgabeListe.Where(v => v.Gewaehlt).Select(v => v.Id)
            .Concat(_ergListe.Select(u => u.Id)).ToList();

        // With no exercise chosen, only the error is set and the service is not called.
        if (gewaehlteIds.Count == 0)
        {
            _fehler = "Bitte mindestens eine Übung auswählen.";
            return;
        }

        _fehler = null;
        _speichertGerade = true;
        // Requests a render so the disabled, saving state of the button can appear.
        StateHasChanged();
        try
        {
            // The returned id becomes the lesson that every later score is saved against.
            _bewertungEinheitId = Dienst.StundeArchivieren(_kursId, Auth.Benutzername, _notiz.Trim(), gewaehlteIds);
            var anzahl = gewaehlteIds.Count;
            _notiz = "";
            _ergListe = new();
            // After saving, the form returns to its starting state: empty note, no extras and
            // every set row ticked again.
            foreach (var v in _vorgabeListe) v.Gewaehlt = true;

            // Keeps only members whose id is among today's attendees for this course, in the order
            // AlleMitgliederLaden returns them.
            var anwesendeIds = Dienst.AnwesendeHeuteFuerKurs(_kursId).ToHashSet();
            var alleMitglieder = Dienst.AlleMitgliederLaden();
            _bewertungsMitglieder = alleMitglieder.Where(m => anwesendeIds.Contains(m.Id)).ToList();
            _bewertungsBloecke = Dienst.RelevanteBloeckeFuerEinheit(_bewertungEinheitId);
            // A new empty matrix for the new lesson, so no button starts highlighted.
            _bewertungen = new Dictionary<int, Dictionary<int, int>>();
            _bewertungModus = true;
            // Setting _kursId to 0 hides the editor. After "Fertig" the picker appears with no
            // course chosen.
            _kursId = 0;
            // Not awaited, so the handler finishes while the toast timer runs. The count is the
            // number of ids sent; for example, 3 ticked plus 2 extras gives "5 Übungen".
            _ = ZeigeToastAsync($"✓ Stunde archiviert! {anzahl} Übungen gespeichert.");
        }
        catch (Exception ex)
        {
            // Any exception shows its message in the editor's error box. If it is thrown after the
            // archive call returns, the fields already reset stay reset and scoring mode is not
            // entered.
            _fehler = "Fehler beim Speichern: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the button is always enabled again.
            _speichertGerade = false;
            StateHasChanged();
        }
    }

    /// <summary>Setzt/ändert die Bewertung und speichert sie sofort.</summary>
    private void PunkteVergeben(int mitgliedId, int blockId, int punkte)
    {
        // The inner map for a member is created on that member's first score.
        if (!_bewertungen.TryGetValue(mitgliedId, out var map))
        {
            map = new Dictionary<int, int>();
            _bewertungen[mitgliedId] = map;
        }
        // A click on another number overwrites the stored value, and a click on the same number
        // saves it again. The local matrix is updated before the service call.
        map[blockId] = punkte;
        Dienst.BewertungSpeichern(_bewertungEinheitId, mitgliedId, blockId, punkte);
    }

    private void BewertungAbschliessen()
    {
        // Clears the scoring lists and matrix. _bewertungEinheitId keeps its value, but it is only
        // read while scoring.
        _bewertungModus = false;
        _bewertungsMitglieder = new();
        _bewertungsBloecke = new();
        _bewertungen = new();
    }

    /// <summary>
    /// Shows the text for 3000 ms. If a second toast starts 2 s after the first, the first timer
    /// still clears the text at 3 s, so the second is shown for about 1 s.
    /// </summary>
    private async Task ZeigeToastAsync(string text)
    {
        _toastText = text;
        StateHasChanged();
        await Task.Delay(3000);
        _toastText = null;
        StateHasChanged();
    }
}
