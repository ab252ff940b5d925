/*
 * Renders a routed, server-interactive page that shows a login form until the injected auth state
 * reports a login, and then shows a header with student tiles grouped by target grade. Anmelden
 * checks credentials through the auth state and loads every progress record into _alle.
 * OnInitialized does the same load when a login already exists. On each render, Gruppiert groups
 * and sorts _alle. Tapping a tile runs DetailAnzeigen, which sets the selected student and fetches
 * their history, so the next render adds the history card. All render helpers draw into one shared
 * builder and use one shared range of sequence numbers.
 */
namespace SifuOrga.BlazorUI;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>UI-Komponente <c>Fortschritt</c>.</summary>
[Route("/fortschritt")]
[Fortschritt.InteractiveServerModusAttribute]
public class Fortschritt : ComponentBase
{
    /// <summary>
    /// Login state is read from this injected object on every render, so the page switches view as
    /// soon as its IstAngemeldet value changes.
    /// </summary>
    [Inject] private TabletAuthState Auth { get; set; } = default!;
    [Inject] private IEmpfangDienst LoginDienst { get; set; } = default!;
    [Inject] private IFortschrittDienst Dienst { get; set; } = default!;

    /// <summary>
    /// Prefilled into the username field; whitespace around the entered name is trimmed only when
    /// logging in.
    /// </summary>
    private string _loginBenutzer = "tablet";
    private string _loginPasswort = "";
    /// <summary>
    /// Null hides the error box; Anmelden resets it to null before each attempt, so a stale message
    /// never survives a retry.
    /// </summary>
    private string? _loginFehler;

    /// <summary>
    /// Holds every student's progress once loaded; grouping and the tile lookup in DetailAnzeigen
    /// both work from this list.
    /// </summary>
    private List<FortschrittMitglied> _alle = [];
    /// <summary>
    /// Set together with _historie by DetailAnzeigen; while null, no history card is drawn.
    /// </summary>
    private FortschrittMitglied? _ausgewaehlt;
    private List<FortschrittHistorieEintrag> _historie = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title is emitted before the login check, so both the login view and the overview set
        // it.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titel => titel.AddMarkupContent(2, "Sifu-Orga – Fortschritt")));
        builder.CloseComponent();

        if (!Auth.IstAngemeldet)
        {
            AnmeldungZeichnen(builder);
            // Returning here keeps the header, tiles and history out of the tree until login
            // succeeds.
            return;
        }

        KopfZeichnen(builder);

        // Sequence numbers pick up at 47 after KopfZeichnen's 32 to 46, so each source position
        // across all helper methods keeps its own fixed number, which Blazor's diffing uses to
        // match elements between renders.
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "inhalt");
        // Each group becomes one card, and groups are drawn in the order Gruppiert inserted them
        // into its dictionary.
        foreach (var gruppe in Gruppiert())
        {
            GruppeZeichnen(builder, gruppe.Key, gruppe.Value);
        }
        if (_ausgewaehlt is not null)
        {
            VerlaufZeichnen(builder, _ausgewaehlt);
        }
        builder.CloseElement();
    }

    private void AnmeldungZeichnen(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "anmelde-wrap");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "anmelde-karte");
        builder.AddMarkupContent(7, "<div class=\"anmelde-icon\">📈</div>\n            ");
        builder.AddMarkupContent(8, "<div class=\"anmelde-titel\">Sifu-Orga<br>Fortschritt</div>\n            ");
        builder.AddMarkupContent(9, "<label>Benutzername</label>\n            ");

        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_loginBenutzer));
        // The binder writes each typed value back into the field, so the next render formats the
        // current value; this line and the next reproduce what a two-way value binding compiles
        // to.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, wert => _loginBenutzer = wert, _loginBenutzer));
        // Marks value as updated by the oninput handler, so the renderer keeps the browser's typed
        // text in step with the field instead of overwriting it.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n            ");
        builder.AddMarkupContent(14, "<label>Passwort</label>\n            ");

        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "password");
        // Pressing Enter in the password field logs in just like the button; the earlier
        // keystrokes have already reached _loginPasswort through its oninput binder.
        builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, LoginTasteGedrueckt));
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_loginPasswort));
        builder.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, wert => _loginPasswort = wert, _loginPasswort));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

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

        builder.AddMarkupContent(27, "\n            ");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "anmelde-version");
        builder.AddContent(30, "Version ");
        // Called on every render of the login card, so the shown version comes from the service
        // each time.
        builder.AddContent(31, LoginDienst.AktuelleVersion());
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void KopfZeichnen(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "kopf");

        builder.OpenElement(34, "div");
        builder.AddMarkupContent(35, "<div class=\"kopf-titel\">📈 Fortschritt</div>\n            ");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "kopf-sub");
        builder.AddContent(38, Auth.Benutzername);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(39, "\n        ");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "style", "display:flex;gap:8px");
        builder.AddMarkupContent(42, "<a class=\"btn-abmelden\" style=\"text-decoration:none\" href=\"/empfang\">← Start</a>\n            ");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "class", "btn-abmelden");
        // After the click, the component re-renders and BuildRenderTree checks IstAngemeldet again
        // to decide between the login form and the overview.
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Auth.Abmelden()));
        builder.AddContent(46, "Abmelden");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one card per target grade. Its title shows the grade and the student count, followed
    /// by one tile per student with a photo or placeholder, the name, a fill gauge and the
    /// percentage.
    /// </summary>
    private void GruppeZeichnen(RenderTreeBuilder builder, string zielGrad, List<FortschrittMitglied> mitglieder)
    {
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "karte");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "karte-titel");
        builder.AddContent(53, "Ziel: ");
        builder.AddContent(54, zielGrad);
        builder.AddContent(55, " · ");
        builder.AddContent(56, mitglieder.Count);
        builder.AddMarkupContent(57, " Schüler");
        builder.CloseElement();

        builder.AddMarkupContent(58, "\n                ");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "fortschritt-grid");
        foreach (var mitglied in mitglieder)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "fortschritt-kachel");
            // Each loop iteration has its own mitglied variable, so every tile's lambda passes its
            // own Id.
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DetailAnzeigen(mitglied.Id)));

            // A null or empty file name falls back to the placeholder, so no image points at a
            // bare /fotos/ path.
            if (!string.IsNullOrEmpty(mitglied.FotoDatei))
            {
                builder.OpenElement(64, "img");
                builder.AddAttribute(65, "class", "fortschritt-foto");
                builder.AddAttribute(66, "src", "/fotos/" + mitglied.FotoDatei);
                builder.AddAttribute(67, "alt");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(68, "<div class=\"fortschritt-foto-platzhalter\">🥋</div>");
            }

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "fortschritt-name");
            builder.AddContent(71, mitglied.Name);
            builder.CloseElement();

            builder.AddMarkupContent(72, "\n                            ");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "glas");
            builder.OpenElement(75, "div");
            // Prozent drives both the colour class and the fill height; for example, 55 gives
            // class "glas-fuellung blau" and style "height:55%".
            builder.AddAttribute(76, "class", "glas-fuellung " + FarbKlasse(mitglied.Prozent));
            builder.AddAttribute(77, "style", "height:" + mitglied.Prozent.ToString() + "%");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(78, "\n                            ");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "fortschritt-prozent");
            builder.AddContent(81, mitglied.Prozent);
            builder.AddContent(82, "%");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the history card for the selected student from _historie, which DetailAnzeigen filled
    /// for that same student.
    /// </summary>
    private void VerlaufZeichnen(RenderTreeBuilder builder, FortschrittMitglied ausgewaehlt)
    {
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "karte");

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "karte-titel");
        builder.AddMarkupContent(87, "Verlauf seit letzter Prüfung &mdash; ");
        builder.AddContent(88, ausgewaehlt.Name);
        builder.CloseElement();

        // An empty history shows a single notice line instead of rows.
        if (_historie.Count == 0)
        {
            builder.AddMarkupContent(89, "<div class=\"leer\">Noch keine Bewertungen in diesem Zyklus</div>");
        }
        else
        {
            foreach (var eintrag in _historie)
            {
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "verlauf-zeile");

                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "verlauf-datum");
                builder.AddContent(94, eintrag.Datum);
                builder.CloseElement();

                builder.AddMarkupContent(95, "\n                            ");
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "verlauf-kurs");
                builder.AddContent(98, eintrag.Kurs);
                builder.CloseElement();

                builder.AddMarkupContent(99, "\n                            ");
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "verlauf-block");
                builder.AddContent(102, eintrag.Block);
                builder.CloseElement();

                builder.AddMarkupContent(103, "\n                            ");
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "verlauf-punkte");
                builder.AddContent(106, eintrag.Punkte);
                // Points are always written as out of 10, whatever value Punkte holds.
                builder.AddContent(107, "/10");
                builder.CloseElement();

                // Rows without notes leave out the note element entirely rather than rendering an
                // empty one.
                if (!string.IsNullOrEmpty(eintrag.Notizen))
                {
                    builder.OpenElement(108, "div");
                    builder.AddAttribute(109, "class", "verlauf-notiz");
                    builder.AddContent(110, eintrag.Notizen);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void LoginTasteGedrueckt(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") Anmelden();
    }

    /// <summary>
    /// Runs from both the button and the Enter key. Because it is invoked as an event callback, the
    /// component re-renders afterwards, so the view switch or the error box appears without an
    /// explicit StateHasChanged.
    /// </summary>
    private void Anmelden()
    {
        _loginFehler = null;
        // Only the username is trimmed; the password is passed exactly as typed.
        if (!Auth.Anmelden(LoginDienst, _loginBenutzer.Trim(), _loginPasswort))
        {
            // On failure the typed password stays in the field, so the user can correct it and
            // retry.
            _loginFehler = "Ungültige Anmeldedaten.";
            return;
        }
        // Clearing the password on success empties the field before the overview is drawn.
        _loginPasswort = "";
        // Loading happens here because OnInitialized ran before the login and skipped the fetch.
        _alle = Dienst.AlleFortschritte();
    }

    protected override void OnInitialized()
    {
        // Loads data only when a login already exists at initialization; otherwise Anmelden
        // fetches it after a successful login.
        if (Auth.IstAngemeldet) _alle = Dienst.AlleFortschritte();
    }

    // KG-Prüfungen stehen ganz oben, dann Schwerpunktgrade.
    private Dictionary<string, List<FortschrittMitglied>> Gruppiert() =>
        _alle.GroupBy(m => m.ZielGrad)
             .OrderBy(g => TypSortSchluessel(g.Key))
             .ThenBy(g => NummerSortSchluessel(g.Key))
             .ToDictionary(
                 g => g.Key,
                 g => g.OrderBy(m => m.Name).ToList()
             );

    /// <summary>
    /// Primary group order: any grade string containing "KG" ranks 0, otherwise one containing "SG"
    /// ranks 1, and everything else ranks 2. The check is case-sensitive, and a string containing
    /// both counts as 0.
    /// </summary>
    private static int TypSortSchluessel(string zielGrad)
    {
        if (zielGrad.Contains("KG")) return 0;
        if (zielGrad.Contains("SG")) return 1;
        return 2; // Kyu/Dan
    }

    /// <summary>
    /// Secondary group order is the integer before the first dot, so " 3. Kyu" gives 3 after
    /// trimming. A string with no parsable leading number, such as "Dan" or an empty string, gives
    /// 99 and sorts after the numbered grades of the same type.
    /// </summary>
    private static int NummerSortSchluessel(string zielGrad)
    {
        var teile = zielGrad.Split('.');
        return teile.Length > 0 && int.TryParse(teile[0].Trim(), out int n) ? n : 99;
    }

    /// <summary>
    /// Maps a percentage to the gauge's colour class: 80 and above gives "gruen", 40 to 79 gives
    /// "blau", and anything below 40, negatives included, gives "rot"; 79 therefore still shows
    /// "blau".
    /// </summary>
    private static string FarbKlasse(int prozent) => prozent switch
    {
        >= 80 => "gruen",
        >= 40 => "blau",
        _ => "rot"
    };

    /// <summary>
    /// Looks the student up in the already loaded list; an Id that is not found clears both the
    /// selection and the history without calling the service.
    /// </summary>
    private void DetailAnzeigen(int mitgliedId)
    {
        _ausgewaehlt = _alle.FirstOrDefault(m => m.Id == mitgliedId);
        _historie = _ausgewaehlt is null ? [] : Dienst.HistorieFuerMitglied(mitgliedId);
    }

    /// <summary>
    /// Applied to the component class above, it sets the render mode to interactive server, which
    /// is what lets the click, input and key handlers run.
    /// </summary>
    private sealed class InteractiveServerModusAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
