/*
 * Runs the tablet reception page. It shows a login card until the injected TabletAuthState reports
 * a login, then a tile menu, and on request a sign-up wizard whose whole state lives in this
 * component's private fields. BuildRenderTree draws every view by hand and picks one of three
 * renderers, with small helpers drawing repeated pieces inside their own regions. Input events
 * write straight into the fields, and ValidiereSchritt gates each step. Registrieren hands the
 * trimmed data and the optional photo bytes to IEmpfangDienst and then shows the new id.
 * NeuanmeldungStarten must run before the wizard opens, because it clears old input and loads
 * tariffs and terms.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SifuOrga.BlazorUI;

[Route("/empfang")]
[Empfang.ServerRenderModus]
public class Empfang : ComponentBase
{
    /// <summary>
    /// Holds the login state that BuildRenderTree reads through IstAngemeldet; it also supplies the
    /// user name for the header and the print token for the contract link.
    /// </summary>
    [Inject] private TabletAuthState Auth { get; set; } = default!;
    /// <summary>
    /// Every data access goes through this service: the login check, tariffs, terms text, postcode
    /// lookup, the version label and saving the member.
    /// </summary>
    [Inject] private IEmpfangDienst Dienst { get; set; } = default!;

    /// <summary>
    /// The user name field starts with this preset value, so staff usually only need to type the
    /// password.
    /// </summary>
    private string _loginBenutzer = "tablet";
    private string _loginPasswort = "";
    private string? _loginFehler;
    /// <summary>
    /// Chooses between the tile menu and the wizard once logged in; when this is false the wizard's
    /// fields keep their values until NeuanmeldungStarten resets them.
    /// </summary>
    private bool _registrierungOffen = false;
    /// <summary>
    /// One error slot shared by all wizard steps. Each step's renderer shows it, WeiterZuSchritt
    /// overwrites it on every attempt, and FotoAusgewaehlt and Registrieren set it on failure.
    /// </summary>
    private string? _fehler;
    private bool _speichertGerade;
    /// <summary>
    /// Set only after a successful save; the final screen uses it in the success text and in the
    /// contract link.
    /// </summary>
    private int? _neuesMitgliedId;

    // Felder des Registrierungs-Assistenten (Mitglieds- und
    // Erziehungsberechtigten-Daten, Tarif und Einwilligungen).
    private int _schritt = 1;
    /// <summary>
    /// These start as empty strings and are reset to empty strings, so the Trim calls in
    /// Registrieren find a value even for optional fields such as the street.
    /// </summary>
    private string? _vorname = "", _nachname = "";
    private DateTime? _geburt;
    private string _typ = "erwachsen";
    private string? _strasse = "", _plz = "", _ort = "", _telefon = "", _email = "";
    private string? _erzVorname = "", _erzNachname = "", _erzTelefon = "", _erzEmail = "";
    /// <summary>
    /// Only a data URL used for the preview image; once it is set, the photo card swaps the camera
    /// placeholder for the picture and a retake button.
    /// </summary>
    private string? _fotoBase64;
    /// <summary>
    /// The raw image bytes that MitgliedAnlegen receives; they stay null when no photo was taken.
    /// </summary>
    private byte[]? _fotoBytes;
    private DateTime _vBeginn = DateTime.Today;
    private List<TarifDto> _tarife = new();
    /// <summary>
    /// Compared with the listed tariffs by Id to highlight the chosen card; step 2 requires it and
    /// Registrieren reads its Laufzeit and Preis.
    /// </summary>
    private TarifDto? _gewaehlterTarif;
    private string? _tshirt = "";
    private bool _agbAkzeptiert;
    /// <summary>
    /// Stays null until one of the two consent rows is tapped, and is then either "erteilt" or
    /// "verweigert"; step 3 rejects null or empty.
    /// </summary>
    private string? _fotoEinwilligung;
    /// <summary>
    /// Placeholder text shown until NeuanmeldungStarten replaces it with the terms loaded from the
    /// service.
    /// </summary>
    private string _agbText = "Wird geladen...";

    /// <summary>
    /// Size lists for the shirt dropdown, chosen by member type. The leading empty entry becomes
    /// the "please choose" option, and since no step checks the size, an empty size is passed on
    /// unchanged.
    /// </summary>
    private static readonly string[] TshirtKind = { "", "116", "128", "140", "152", "158" };
    private static readonly string[] TshirtErwachsen = { "", "XS", "S", "M", "L", "XL", "XXL" };

    // Kontaktfelder (Telefon / E-Mail) des Mitglieds und des
    // Erziehungsberechtigten werden vorab geprüft: Telefon nur Ziffern und die
    // üblichen Trenner (+ - / Leerzeichen), mind. 6 Ziffern; E-Mail im Format
    // name@domain.tld.
    private static readonly Regex TelefonErlaubteZeichen = new(@"^[0-9+\-/() ]+$", RegexOptions.Compiled);
    private static readonly Regex EmailMuster = new(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.Compiled);

    // Tariftypen gelten in mehreren Schreibweisen als Kind-Tarif.
    private static bool IstKindTyp(string? t) =>
        (t ?? "").ToLowerInvariant().Trim() is "kind" or "kids" or "kinder" or "kind/jugendlicher";

    /// <summary>
    /// Trims the input and rejects it when it is empty or has any character outside the allowed
    /// set. It then counts only the digits: "+49 (0) 30/1234" has nine digits and passes, while
    /// "12-34-5" has five and fails.
    /// </summary>
    private static bool IstGueltigeTelefonnummer(string? telefon)
    {
        var t = (telefon ?? "").Trim();
        if (t.Length == 0) return false;
        if (!TelefonErlaubteZeichen.IsMatch(t)) return false;
        // Mindestens 6 Ziffern (einige Länder haben auch 6-stellige Festnetznummern).
        return t.Count(char.IsDigit) >= 6;
    }

    /// <summary>
    /// A null or whitespace-only address becomes empty after trimming and is rejected before the
    /// pattern runs.
    /// </summary>
    private static bool IstGueltigeEmail(string? email)
    {
        var e = (email ?? "").Trim();
        return e.Length > 0 && EmailMuster.IsMatch(e);
    }

    /// <summary>
    /// Lets the Enter key in the password field log in. The password is already in _loginPasswort,
    /// because the oninput binder updates it on every keystroke.
    /// </summary>
    private void LoginTasteGedrueckt(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") Anmelden();
    }

    /// <summary>
    /// Clears the previous error first so that a retry starts clean. The user name is trimmed but
    /// the password is passed exactly as typed.
    /// </summary>
    private void Anmelden()
    {
        _loginFehler = null;
        if (!Auth.Anmelden(Dienst, _loginBenutzer.Trim(), _loginPasswort))
        {
            _loginFehler = "Ungültige Anmeldedaten.";
            return;
        }
        // The password field is emptied only after a successful login; after a failure it keeps
        // its text so staff can correct it.
        _loginPasswort = "";
    }

    // Öffnet den Registrierungs-Assistenten und setzt jede Eingabe
    // zurück, damit er frisch startet.
    private void NeuanmeldungStarten()
    {
        // Resets every wizard field to its starting value. The reset matters because "Nächstes
        // Mitglied" on the final screen calls this method again right after a save.
        _schritt = 1;
        _fehler = null;
        _vorname = _nachname = ""; _geburt = null; _typ = "erwachsen";
        _strasse = _plz = _ort = _telefon = _email = "";
        _erzVorname = _erzNachname = _erzTelefon = _erzEmail = "";
        _fotoBase64 = null; _fotoBytes = null;
        _vBeginn = DateTime.Today; _gewaehlterTarif = null;
        _tshirt = ""; _agbAkzeptiert = false; _fotoEinwilligung = null;
        // Clearing the id keeps the previous member's id off the screen when a new sign-up starts.
        _neuesMitgliedId = null;
        // Tariffs and terms are reloaded on every start, so changes made in the master data appear
        // with the next sign-up without reopening the page.
        _tarife = Dienst.TarifeLaden();
        _agbText = Dienst.AgbLaden();
        // The wizard becomes visible only after the reset and the loading are done, so its first
        // render never shows old input.
        _registrierungOffen = true;
    }

    /// <summary>
    /// Only hides the wizard and keeps the typed data; the next start still clears it.
    /// </summary>
    private void RegistrierungAbbrechen() => _registrierungOffen = false;

    private async Task FotoAusgewaehlt(InputFileChangeEventArgs e)
    {
        try
        {
            var datei = e.File;
            // OpenReadStream throws when the file is larger than 8,000,000 bytes, and the catch
            // below turns that into the photo error.
            using var stream = datei.OpenReadStream(maxAllowedSize: 8_000_000);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // The bytes are copied into memory first, because they are needed twice: raw for
            // saving and as Base64 for the preview.
            _fotoBytes = ms.ToArray();
            var base64 = Convert.ToBase64String(_fotoBytes);
            // The data URL embeds the whole image in the page, using the content type the browser
            // reported for the file.
            _fotoBase64 = $"data:{datei.ContentType};base64,{base64}";
        }
        catch
        {
            _fehler = "Foto konnte nicht gelesen werden (Datei evtl. zu groß).";
        }
    }

    /// <summary>
    /// Runs on each keystroke in the postcode field. It looks up the town only when the postcode
    /// has exactly five digits and the town field is still blank, so a town the user typed is never
    /// overwritten. For example, "1011" does nothing, while "10115" with an empty town fills in
    /// whatever OrtFuerPlz returns, unless that is null or empty.
    /// </summary>
    private void PlzGeaendert()
    {
        if (_plz?.Length == 5 && _plz.All(char.IsDigit) && string.IsNullOrWhiteSpace(_ort))
        {
            var ort = Dienst.OrtFuerPlz(_plz);
            if (!string.IsNullOrEmpty(ort)) _ort = ort;
        }
    }

    /// <summary>
    /// Only the current step is checked, and the target step is set only when that check passes.
    /// Going back is handled by ZurueckKnopfRendern and skips validation.
    /// </summary>
    private void WeiterZuSchritt(int ziel)
    {
        _fehler = ValidiereSchritt(_schritt);
        if (_fehler != null) return;
        _schritt = ziel;
    }

    /// <summary>
    /// Returns the first problem found as a message, or null when the step is complete. The order
    /// of the checks decides which message appears when several fields are wrong.
    /// </summary>
    private string? ValidiereSchritt(int schritt)
    {
        if (schritt == 1)
        {
            if (string.IsNullOrWhiteSpace(_vorname)) return "Bitte Vorname eingeben.";
            if (string.IsNullOrWhiteSpace(_nachname)) return "Bitte Nachname eingeben.";
            if (_geburt == null) return "Bitte Geburtsdatum eingeben.";
            // The postcode check here does not trim; a leading space makes the length or the digit
            // test fail.
            if (_plz == null || _plz.Length != 5 || !_plz.All(char.IsDigit)) return "Die PLZ muss genau 5 Ziffern haben.";
            // A postcode that is well formed but that OrtFuerPlz cannot resolve (it returns null)
            // blocks the step, even when the town field is filled in.
            if (Dienst.OrtFuerPlz(_plz) == null) return "Diese PLZ ist nicht bekannt. Bitte prüfen.";
            if (string.IsNullOrWhiteSpace(_ort)) return "Bitte den Ort eingeben.";
            if (!IstGueltigeTelefonnummer(_telefon)) return "Bitte eine gültige Telefonnummer eingeben (nur Ziffern, mind. 6 Stellen).";
            if (!IstGueltigeEmail(_email)) return "Bitte eine gültige E-Mail-Adresse eingeben.";
            // Guardian data is required only for the "kind" type; for adults those fields keep
            // their empty reset values and are saved as empty strings.
            if (_typ == "kind")
            {
                if (string.IsNullOrWhiteSpace(_erzVorname)) return "Bitte Vorname des Erziehungsberechtigten eingeben.";
                if (string.IsNullOrWhiteSpace(_erzNachname)) return "Bitte Nachname des Erziehungsberechtigten eingeben.";
                if (!IstGueltigeTelefonnummer(_erzTelefon)) return "Bitte eine gültige Telefonnummer des Erziehungsberechtigten eingeben (nur Ziffern, mind. 6 Stellen).";
                if (!IstGueltigeEmail(_erzEmail)) return "Bitte eine gültige E-Mail-Adresse des Erziehungsberechtigten eingeben.";
            }
        }
        else if (schritt == 2)
        {
            if (_gewaehlterTarif == null) return "Bitte einen Tarif wählen.";
            if (IstKindTyp(_gewaehlterTarif.Typ) != (_typ == "kind")) return "Bitte einen Tarif wählen.";
        }
        else if (schritt == 3)
        {
            if (!_agbAkzeptiert) return "Bitte AGB akzeptieren.";
            if (string.IsNullOrEmpty(_fotoEinwilligung)) return "Bitte Foto-Einwilligung wählen.";
        }
        return null;
    }

    /// <summary>
    /// The final button calls this directly, so all three steps are checked again in order. The
    /// first failing step becomes current and shows its message; this also catches fields changed
    /// after going back.
    /// </summary>
    private void Registrieren()
    {
        // Schritt 1-3 nochmals prüfen; springt zum ersten Fehler zurück.
        foreach (var s in new[] { 1, 2, 3 })
        {
            var err = ValidiereSchritt(s);
            if (err != null) { _schritt = s; _fehler = err; return; }
        }
        // The flag drives the disabled state and the label of the register button and is always
        // cleared in finally, whatever the outcome.
        _speichertGerade = true;
        _fehler = null;
        try
        {
            // The null-forgiving operators depend on the checks above and on the empty-string
            // resets; any exception while building the record or saving it ends in the catch and
            // shows its message.
            var dto = new NeuesMitgliedDto(
                _vorname!.Trim(), _nachname!.Trim(),
                _geburt!.Value.ToString("yyyy-MM-dd"), _typ,
                _strasse!.Trim(), _plz!.Trim(), _ort!.Trim(),
                _telefon!.Trim(), _email!.Trim(),
                _typ == "kind" ? _erzVorname!.Trim() : "", _typ == "kind" ? _erzNachname!.Trim() : "",
                _typ == "kind" ? _erzTelefon!.Trim() : "", _typ == "kind" ? _erzEmail!.Trim() : "",
                _vBeginn.ToString("yyyy-MM-dd"),
                _gewaehlterTarif!.Laufzeit,
                _gewaehlterTarif.Preis.ToString(CultureInfo.InvariantCulture),
                Array.IndexOf(_typ == "kind" ? TshirtKind : TshirtErwachsen, _tshirt) >= 0 ? _tshirt! : "", _fotoEinwilligung ?? "");

            _neuesMitgliedId = Dienst.MitgliedAnlegen(dto, _fotoBytes);
            // Step 4 is reached only when MitgliedAnlegen returns without throwing; the returned
            // id feeds the final screen.
            _schritt = 4;
        }
        catch (Exception ex)
        {
            _fehler = "Fehler beim Speichern: " + ex.Message;
        }
        finally
        {
            _speichertGerade = false;
        }
    }

    /// <summary>
    /// The page title is always set. Then exactly one of three views is drawn, each in its own
    /// region so their inner sequence numbers cannot clash.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titel => titel.AddContent(0, "Sifu-Orga – Empfang")));
        builder.CloseComponent();

        if (!Auth.IstAngemeldet)
        {
            builder.OpenRegion(2);
            AnmeldungRendern(builder);
            builder.CloseRegion();
        }
        else if (!_registrierungOffen)
        {
            builder.OpenRegion(3);
            StartseiteRendern(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(4);
            AssistentRendern(builder);
            builder.CloseRegion();
        }

        // The style block is added after the view and is rendered with every view, including the
        // login card.
        builder.AddMarkupContent(5, Stile);
    }

    /// <summary>
    /// Draws the login card. The password input is bound by hand so that it can also handle
    /// keydown; the user name uses the shared text field helper.
    /// </summary>
    private void AnmeldungRendern(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "anmelde-wrap");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "anmelde-karte");
        b.AddMarkupContent(4, "<div class=\"anmelde-icon\">🥋</div>\n<div class=\"anmelde-titel\">Sifu-Orga<br>Empfang</div>\n");
        Textfeld(b, 5, "Benutzername", _loginBenutzer, wert => _loginBenutzer = wert!);
        b.AddMarkupContent(6, "\n<label>Passwort</label>\n");
        b.OpenElement(7, "input");
        b.AddAttribute(8, "type", "password");
        b.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, LoginTasteGedrueckt));
        b.AddAttribute(10, "value", BindConverter.FormatValue(_loginPasswort));
        // The binder writes on every input event; together with the value attribute and
        // SetUpdatesAttributeName this is two-way binding, so the field empties when Anmelden
        // clears the password.
        b.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, (string? wert) => _loginPasswort = wert!, _loginPasswort));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        FehlerRendern(b, 12, _loginFehler);
        b.OpenElement(13, "button");
        b.AddAttribute(14, "class", "btn btn-blau");
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create(this, Anmelden));
        b.AddContent(16, "Anmelden");
        b.CloseElement();
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "anmelde-version");
        b.AddContent(19, "Version ");
        // The label text comes from the service on every render of the login card.
        b.AddContent(20, Dienst.AktuelleVersion());
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Draws the header with a logout button and the tile menu. The other tools are plain links to
    /// their pages.
    /// </summary>
    private void StartseiteRendern(RenderTreeBuilder b)
    {
        // After Abmelden the next render falls back to the login card once Auth.IstAngemeldet
        // reports false.
        KopfRendern(b, 0, "🥋 Sifu-Orga", "Angemeldet: " + Auth.Benutzername, "Abmelden", () => { Auth.Abmelden(); });

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "start-grid");
        b.AddMarkupContent(3,
            "<a class=\"start-kachel\" href=\"/trainerboard\" target=\"_self\"><div class=\"start-icon\">🥋</div>\n<h2>Trainerboard</h2>\n<p>Stunde vorbereiten und archivieren</p></a>\n" +
            "<a class=\"start-kachel\" href=\"/anwesenheit\" target=\"_self\"><div class=\"start-icon\">✅</div>\n<h2>Anwesenheit</h2>\n<p>Manuell eintragen, falls Karte fehlt</p></a>\n");
        // The sign-up tile is a div with a click handler rather than a link, because it opens the
        // wizard inside this component instead of going to another page.
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "start-kachel");
        b.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, NeuanmeldungStarten));
        b.AddMarkupContent(7, "<div class=\"start-icon\">📝</div>\n<h2>Neues Mitglied</h2>\n<p>Vertrag aufnehmen und Foto machen</p>");
        b.CloseElement();
        b.AddMarkupContent(8,
            "\n<a class=\"start-kachel\" href=\"/pruefungstag\" target=\"_self\"><div class=\"start-icon\">🎓</div>\n<h2>Prüfungstag</h2>\n<p>Prüfungen dokumentieren und Urkunden drucken</p></a>\n" +
            "<a class=\"start-kachel\" href=\"/fortschritt\" target=\"_self\"><div class=\"start-icon\">📈</div>\n<h2>Fortschritt</h2>\n<p>Füllstand je Schüler zur nächsten Prüfung</p></a>");
        b.CloseElement();
    }

    /// <summary>
    /// Draws the header, a progress row of four markers and the body of the current step. The
    /// header button only closes the wizard, even on the final screen.
    /// </summary>
    private void AssistentRendern(RenderTreeBuilder b)
    {
        KopfRendern(b, 0, "📝 Neues Mitglied",
            _schritt < 4 ? $"Schritt {_schritt} von 3" : "Abgeschlossen",
            "✕ Abbrechen", RegistrierungAbbrechen);

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "fortschritt");
        for (var nr = 1; nr <= 4; nr++)
        {
            // Earlier steps count as done, the current one as active, later ones get no state
            // class. With _schritt = 3, markers 1 and 2 show a check mark, 3 is active and 4 shows
            // its number; after a save all earlier markers are done and "Fertig" is active.
            var zustand = nr < _schritt ? "fertig" : nr == _schritt ? "aktiv" : "";
            // Each pass reuses the same sequence numbers without keys, so the diff matches the
            // markers by their position in the loop.
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "fs-schritt");
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "fs-kreis " + zustand);
            b.AddContent(7, nr < _schritt ? "✓" : nr.ToString());
            b.CloseElement();
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "fs-label " + zustand);
            b.AddContent(10, nr switch { 1 => "Daten", 2 => "Tarif", 3 => "AGB", _ => "Fertig" });
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "inhalt");
        switch (_schritt)
        {
            case 1:
                b.OpenRegion(13);
                DatenSchrittRendern(b);
                b.CloseRegion();
                break;
            case 2:
                b.OpenRegion(14);
                TarifSchrittRendern(b);
                b.CloseRegion();
                break;
            case 3:
                b.OpenRegion(15);
                AgbSchrittRendern(b);
                b.CloseRegion();
                break;
            case 4:
                b.OpenRegion(16);
                AbschlussRendern(b);
                b.CloseRegion();
                break;
        }
        b.CloseElement();
    }

    /// <summary>
    /// Draws the photo card, the personal data, the address and contact fields and, for children
    /// only, the guardian card, followed by the shared error and the next button.
    /// </summary>
    private void DatenSchrittRendern(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "karte");
        b.AddAttribute(2, "style", "text-align:center");
        b.AddMarkupContent(3, "<div class=\"karte-titel\">Foto (optional)</div>");
        if (string.IsNullOrEmpty(_fotoBase64))
        {
            // The file input is hidden inside the label, so tapping the label opens the picker.
            // The same input is rendered again under the preview for retakes.
            b.OpenElement(4, "label");
            b.AddAttribute(5, "class", "foto-platzhalter");
            b.AddContent(6, "📷");
            FotoEingabeRendern(b, 7);
            b.CloseElement();
        }
        else
        {
            b.OpenElement(8, "img");
            b.AddAttribute(9, "class", "foto-vorschau");
            b.AddAttribute(10, "src", _fotoBase64);
            b.AddAttribute(11, "alt", "Foto");
            b.CloseElement();
            b.OpenElement(12, "div");
            b.OpenElement(13, "label");
            b.AddAttribute(14, "class", "btn-sm btn-grau");
            b.AddContent(15, "Neu aufnehmen");
            FotoEingabeRendern(b, 16);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "karte");
        b.AddMarkupContent(19, "<div class=\"karte-titel\">Persönliche Daten</div>\n");
        Textfeld(b, 20, "Vorname *", _vorname, wert => _vorname = wert);
        Textfeld(b, 21, "Nachname *", _nachname, wert => _nachname = wert);
        b.AddMarkupContent(22, "\n<label>Geburtsdatum *</label>\n");
        b.OpenElement(23, "input");
        b.AddAttribute(24, "type", "date");
        // yyyy-MM-dd is the value format of an HTML date input; the binder parses the same format
        // back into the nullable date.
        b.AddAttribute(25, "value", BindConverter.FormatValue(_geburt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, (DateTime? wert) => _geburt = wert, _geburt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(27, "\n<label>Typ</label>\n");
        b.OpenElement(28, "select");
        b.AddAttribute(29, "value", BindConverter.FormatValue(_typ));
        // Changing the type re-renders at once, which shows or hides the guardian card below;
        // hidden guardian values are kept.
        b.AddAttribute(30, "oninput", EventCallback.Factory.CreateBinder(this, (string? wert) => _typ = wert!, _typ));
        b.SetUpdatesAttributeName("value");
        OptionRendern(b, 31, "erwachsen", "Erwachsen");
        OptionRendern(b, 32, "kind", "Kind / Jugendlicher");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "karte");
        b.AddMarkupContent(35, "<div class=\"karte-titel\">Adresse und Kontakt</div>\n");
        Textfeld(b, 36, "Straße und Hausnummer", _strasse, wert => _strasse = wert);
        // Besides storing the value, every keystroke runs PlzGeaendert; maxlength stops the field
        // at five characters.
        Textfeld(b, 37, "PLZ *", _plz, wert => { _plz = wert; PlzGeaendert(); }, maxLaenge: "5");
        Textfeld(b, 38, "Ort *", _ort, wert => _ort = wert);
        Textfeld(b, 39, "Telefon *", _telefon, wert => _telefon = wert);
        Textfeld(b, 40, "E-Mail *", _email, wert => _email = wert);
        b.CloseElement();

        if (_typ == "kind")
        {
            b.OpenElement(41, "div");
            b.AddAttribute(42, "class", "karte");
            b.AddMarkupContent(43, "<div class=\"karte-titel\">Erziehungsberechtigte/r *</div>\n");
            Textfeld(b, 44, "Vorname *", _erzVorname, wert => _erzVorname = wert);
            Textfeld(b, 45, "Nachname *", _erzNachname, wert => _erzNachname = wert);
            Textfeld(b, 46, "Telefon *", _erzTelefon, wert => _erzTelefon = wert);
            Textfeld(b, 47, "E-Mail *", _erzEmail, wert => _erzEmail = wert);
            b.CloseElement();
        }

        FehlerRendern(b, 48, _fehler);
        b.OpenElement(49, "button");
        b.AddAttribute(50, "class", "btn btn-blau");
        b.AddAttribute(51, "onclick", EventCallback.Factory.Create(this, () => { WeiterZuSchritt(2); }));
        b.AddContent(52, "Weiter – Tarif wählen");
        b.CloseElement();
    }

    /// <summary>
    /// Draws the contract start date, the tariff cards, the shirt size select and the back and next
    /// buttons. Only tariffs of the member's kind are offered.
    /// </summary>
    private void TarifSchrittRendern(RenderTreeBuilder b)
    {
        var kindGewaehlt = _typ == "kind";
        // The tariff's own type is matched through IstKindTyp, because tariffs may spell the child
        // type several ways, while the member's type is only "kind" or "erwachsen".
        var passendeTarife = _tarife.Where(t => IstKindTyp(t.Typ) == kindGewaehlt).ToList();

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "karte");
        b.AddMarkupContent(2, "<div class=\"karte-titel\">Vertragsbeginn</div>\n");
        b.OpenElement(3, "input");
        b.AddAttribute(4, "type", "date");
        b.AddAttribute(5, "value", BindConverter.FormatValue(_vBeginn, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(6, "oninput", EventCallback.Factory.CreateBinder(this, (DateTime wert) => _vBeginn = wert, _vBeginn, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "karte");
        b.AddMarkupContent(9, "<div class=\"karte-titel\">Tarif wählen *</div>\n");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "tarif-grid");
        foreach (var tarif in passendeTarife)
        {
            var gewaehlt = _gewaehlterTarif?.Id == tarif.Id;
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "tarif-karte " + (gewaehlt ? "gewaehlt" : ""));
            // The foreach variable is captured afresh for each pass, so each card's click stores
            // its own tariff.
            b.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, () => { _gewaehlterTarif = tarif; }));
            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "tarif-name");
            b.AddContent(17, tarif.Bezeichnung);
            b.CloseElement();
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "tarif-preis");
            // Format F2 uses the current culture, then any dot becomes a comma: a price of 39.9
            // shows as "39,90 €".
            b.AddContent(20, tarif.Preis.ToString("F2").Replace(".", ",") + " €");
            b.CloseElement();
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "tarif-info");
            b.AddContent(23, $"{tarif.Laufzeit} Monate Laufzeit");
            b.CloseElement();
            b.CloseElement();
        }
        // With no matching tariff the grid shows a hint instead, and step 2 cannot be passed
        // because nothing can be selected.
        if (passendeTarife.Count == 0)
        {
            b.OpenElement(24, "div");
            b.AddAttribute(25, "style", "color:#9E9E9E;font-size:14px;padding:20px");
            b.AddContent(26, $"Keine Tarife für \"{(kindGewaehlt ? "Kind" : "Erwachsen")}\" vorhanden. Bitte in Stammdaten > Tarife prüfen.");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "karte");
        b.AddMarkupContent(29, "<div class=\"karte-titel\">T-Shirt Größe</div>\n");
        b.OpenElement(30, "select");
        b.AddAttribute(31, "value", BindConverter.FormatValue(_tshirt));
        b.AddAttribute(32, "oninput", EventCallback.Factory.CreateBinder(this, (string? wert) => _tshirt = wert, _tshirt));
        b.SetUpdatesAttributeName("value");
        // The list of sizes follows the member type chosen in step 1.
        foreach (var groesse in kindGewaehlt ? TshirtKind : TshirtErwachsen)
        {
            OptionRendern(b, 33, groesse, groesse == "" ? "-- bitte wählen --" : groesse);
        }
        b.CloseElement();
        b.CloseElement();

        FehlerRendern(b, 34, _fehler);
        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "nav-zeile");
        ZurueckKnopfRendern(b, 37, 1);
        b.OpenElement(38, "button");
        b.AddAttribute(39, "class", "btn btn-blau");
        b.AddAttribute(40, "onclick", EventCallback.Factory.Create(this, () => { WeiterZuSchritt(3); }));
        b.AddContent(41, "Weiter – AGB");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Draws the terms, three tap rows for the consents, the back button and the register button.
    /// </summary>
    private void AgbSchrittRendern(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "karte");
        b.AddMarkupContent(2, "<div class=\"karte-titel\">Allgemeine Geschäftsbedingungen</div>\n");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "agb-box");
        // The terms text from the service is written as HTML markup and is not escaped.
        b.AddContent(5, new MarkupString(_agbText));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "karte");
        b.AddMarkupContent(8, "<div class=\"karte-titel\">Einwilligungen</div>\n");
        // The terms row toggles on each tap, while the two photo rows below each set one fixed
        // value. This makes them a pair where choosing one clears the other.
        CheckboxZeileRendern(b, 9, _agbAkzeptiert, () => { _agbAkzeptiert = !_agbAkzeptiert; },
            "<div>Ich habe die AGB gelesen und akzeptiere diese verbindlich.</div>");
        CheckboxZeileRendern(b, 10, _fotoEinwilligung == "erteilt", () => { _fotoEinwilligung = "erteilt"; },
            "<div><strong>JA</strong> – Ich stimme der Veröffentlichung von Fotos/Videos zu.</div>");
        CheckboxZeileRendern(b, 11, _fotoEinwilligung == "verweigert", () => { _fotoEinwilligung = "verweigert"; },
            "<div><strong>NEIN</strong> – Ich stimme der Veröffentlichung nicht zu.</div>");
        b.CloseElement();

        FehlerRendern(b, 12, _fehler);
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "nav-zeile");
        ZurueckKnopfRendern(b, 15, 2);
        b.OpenElement(16, "button");
        b.AddAttribute(17, "class", "btn btn-gruen");
        // Unlike the earlier steps, this button saves at once; Registrieren runs the validation
        // itself.
        b.AddAttribute(18, "onclick", EventCallback.Factory.Create(this, Registrieren));
        b.AddAttribute(19, "disabled", _speichertGerade);
        b.AddContent(20, _speichertGerade ? "Wird gespeichert..." : "Jetzt registrieren");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Shows the saved member's name and id, a link that opens the contract in a new tab, and
    /// buttons to start the next sign-up or go back to the menu.
    /// </summary>
    private void AbschlussRendern(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "text-align:center;padding:40px 0");
        b.AddMarkupContent(2,
            "<div style=\"font-size:64px;margin-bottom:16px\">🎉</div>\n" +
            "<h2 style=\"color:#2E7D32;font-size:22px;margin-bottom:10px\">Registrierung erfolgreich!</h2>\n");
        b.OpenElement(3, "p");
        b.AddAttribute(4, "style", "color:#757575;margin-bottom:28px;font-size:15px");
        b.AddContent(5, $"{_vorname} {_nachname} wurde erfolgreich registriert (ID: {_neuesMitgliedId}).");
        b.CloseElement();
        b.OpenElement(6, "a");
        b.AddAttribute(7, "class", "btn btn-rot");
        b.AddAttribute(8, "style", "max-width:380px;margin:0 auto 12px;display:block;text-decoration:none;box-sizing:border-box");
        // The contract address takes the new id and the print token from Auth; without the token
        // in the query string the link carries no login data to the new tab.
        b.AddAttribute(9, "href", $"/api/empfang/vertrag/{_neuesMitgliedId}?token={Auth.DruckToken}");
        b.AddAttribute(10, "target", "_blank");
        b.AddContent(11, "Vertrag drucken");
        b.CloseElement();
        b.OpenElement(12, "button");
        b.AddAttribute(13, "class", "btn btn-blau");
        b.AddAttribute(14, "style", "max-width:380px;margin:0 auto 12px;display:block");
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create(this, NeuanmeldungStarten));
        b.AddContent(16, "Nächstes Mitglied");
        b.CloseElement();
        b.OpenElement(17, "button");
        b.AddAttribute(18, "class", "btn btn-grau");
        b.AddAttribute(19, "style", "max-width:380px;margin:0 auto;display:block");
        b.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, RegistrierungAbbrechen));
        b.AddContent(21, "Zurück zum Start");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Shared blue header with a title, a subtitle and one action button. The region gives the
    /// inner numbers 0 to 12 their own range, so callers pass a single sequence number.
    /// </summary>
    private void KopfRendern(RenderTreeBuilder b, int seq, string titel, string untertitel, string knopfText, Action knopfKlick)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "kopf");
        b.OpenElement(2, "div");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "kopf-titel");
        b.AddContent(5, titel);
        b.CloseElement();
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "kopf-sub");
        b.AddContent(8, untertitel);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(9, "button");
        b.AddAttribute(10, "class", "btn-abmelden");
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, knopfKlick));
        b.AddContent(12, knopfText);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Label and input bound through the given setter on every input event, so the field's value is
    /// never older than one keystroke. The region lets the same helper be called many times in one
    /// parent.
    /// </summary>
    private void Textfeld(RenderTreeBuilder b, int seq, string beschriftung, string? wert, Action<string?> setzen, string? maxLaenge = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddContent(1, beschriftung);
        b.CloseElement();
        b.OpenElement(2, "input");
        // maxlength is added only when a limit is given; the PLZ field is the only caller that
        // passes one.
        if (maxLaenge != null) b.AddAttribute(3, "maxlength", maxLaenge);
        b.AddAttribute(4, "value", BindConverter.FormatValue(wert));
        b.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, setzen, wert));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseRegion();
    }

    private static void OptionRendern(RenderTreeBuilder b, int seq, string wert, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "option");
        b.AddAttribute(1, "value", wert);
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The InputFile is hidden and opened through its surrounding label. accept limits the picker
    /// to images, and capture asks mobile browsers for the rear camera.
    /// </summary>
    private void FotoEingabeRendern(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenComponent<InputFile>(0);
        b.AddComponentParameter(1, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, FotoAusgewaehlt));
        b.AddComponentParameter(2, "accept", "image/*");
        b.AddComponentParameter(3, "capture", "environment");
        b.AddComponentParameter(4, "style", "display:none");
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Draws a tap row with a check box look; the state comes entirely from aktiv, and the click
    /// callback decides whether a row toggles or sets a value.
    /// </summary>
    private void CheckboxZeileRendern(RenderTreeBuilder b, int seq, bool aktiv, Action klick, string textMarkup)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "checkbox-zeile " + (aktiv ? "aktiv" : ""));
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, klick));
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "cb-kasten");
        b.AddContent(5, aktiv ? "✓" : "");
        b.CloseElement();
        b.AddMarkupContent(6, textMarkup);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Goes back without validating and keeps all input of the later steps.
    /// </summary>
    private void ZurueckKnopfRendern(RenderTreeBuilder b, int seq, int ziel)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "btn btn-grau");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => { _schritt = ziel; _fehler = null; }));
        b.AddContent(3, "Zurück");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders nothing for null, so callers can always pass the shared error field.
    /// </summary>
    private static void FehlerRendern(RenderTreeBuilder b, int seq, string? fehler)
    {
        if (fehler == null) return;
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fehler-box");
        b.AddContent(2, fehler);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Styles for every view of this component, added to the output on each render.
    /// </summary>
    private const string Stile = """
        <style>
            * { box-sizing: border-box; }
            body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', sans-serif; background: #F5F5F5; color: #212121; margin: 0; }
            .anmelde-wrap { min-height: 100vh; background: #1976D2; display: flex; align-items: center; justify-content: center; padding: 20px; }
            .anmelde-karte { background: white; border-radius: 16px; padding: 36px 28px; width: 100%; max-width: 380px; box-shadow: 0 8px 32px rgba(0,0,0,0.25); }
            .anmelde-icon { font-size: 52px; text-align: center; margin-bottom: 6px; }
            .anmelde-titel { color: #1976D2; font-size: 22px; font-weight: 700; text-align: center; margin-bottom: 24px; }
            .anmelde-version { color: #BDBDBD; font-size: 11px; text-align: center; margin-top: 15px; }
            label { font-size: 13px; color: #757575; font-weight: 600; display: block; margin-bottom: 5px; margin-top: 14px; }
            input, select, textarea { width: 100%; padding: 12px; font-size: 15px; border: 1.5px solid #BDBDBD; border-radius: 8px; background: white; font-family: inherit; }
            input:focus, select:focus, textarea:focus { outline: none; border-color: #1976D2; }
            .btn { width: 100%; padding: 15px; font-size: 15px; font-weight: 700; border: none; border-radius: 8px; cursor: pointer; margin-top: 16px; }
            .btn-blau { background: #1976D2; color: white; }
            .btn-gruen { background: #2E7D32; color: white; }
            .btn-grau { background: #E0E0E0; color: #424242; }
            .btn-rot { background: #8b0000; color: white; }
            .btn-sm { display: inline-block; padding: 8px 18px; font-size: 13px; font-weight: 600; border-radius: 6px; cursor: pointer; margin-top: 8px; }
            .fehler-box { background: #FFEBEE; color: #C62828; padding: 12px 14px; border-radius: 8px; font-size: 14px; margin-top: 12px; }
            .kopf { background: #1976D2; color: white; padding: 14px 16px; display: flex; align-items: center; justify-content: space-between; position: sticky; top: 0; z-index: 100; }
            .kopf-titel { font-size: 18px; font-weight: 700; }
            .kopf-sub { font-size: 12px; opacity: 0.85; margin-top: 2px; }
            .btn-abmelden { background: rgba(255,255,255,0.2); border: none; color: white; padding: 8px 16px; border-radius: 6px; font-size: 13px; cursor: pointer; }
            .start-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr)); gap: 20px; padding: 40px 20px; max-width: 900px; margin: 0 auto; }
            .start-kachel { background: white; border: 2px solid #E0E0E0; border-radius: 16px; padding: 36px 20px; text-align: center; cursor: pointer; text-decoration: none; color: inherit; display: block; box-shadow: 0 2px 8px rgba(0,0,0,0.08); }
            .start-icon { font-size: 52px; margin-bottom: 14px; }
            .start-kachel h2 { font-size: 18px; font-weight: 700; margin-bottom: 8px; }
            .start-kachel p { font-size: 13px; color: #757575; line-height: 1.5; margin: 0; }
            .fortschritt { display: flex; align-items: center; padding: 14px 16px; background: white; border-bottom: 1px solid #E0E0E0; }
            .fs-schritt { display: flex; flex-direction: column; align-items: center; flex: 1; }
            .fs-kreis { width: 28px; height: 28px; border-radius: 50%; border: 2px solid #BDBDBD; display: flex; align-items: center; justify-content: center; font-size: 12px; font-weight: 700; color: #BDBDBD; margin-bottom: 4px; }
            .fs-kreis.aktiv { border-color: #1976D2; color: #1976D2; background: #E3F2FD; }
            .fs-kreis.fertig { border-color: #2E7D32; background: #2E7D32; color: white; }
            .fs-label { font-size: 10px; color: #BDBDBD; }
            .fs-label.aktiv { color: #1976D2; font-weight: 700; }
            .fs-label.fertig { color: #2E7D32; }
            .inhalt { padding: 16px; max-width: 680px; margin: 0 auto; padding-bottom: 40px; }
            .karte { background: white; border: 1px solid #E0E0E0; border-radius: 10px; padding: 16px; margin-bottom: 12px; }
            .karte-titel { font-size: 12px; font-weight: 700; color: #9E9E9E; text-transform: uppercase; letter-spacing: 0.6px; margin-bottom: 10px; }
            .foto-platzhalter { width: 120px; height: 120px; border-radius: 60px; border: 3px dashed #BDBDBD; display: flex; align-items: center; justify-content: center; margin: 0 auto; font-size: 40px; cursor: pointer; background: #FAFAFA; }
            .foto-vorschau { width: 120px; height: 120px; border-radius: 60px; border: 3px solid #1976D2; object-fit: cover; display: block; margin: 0 auto; }
            .tarif-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 12px; }
            .tarif-karte { border: 2px solid #E0E0E0; border-radius: 10px; padding: 16px; cursor: pointer; }
            .tarif-karte.gewaehlt { border-color: #1976D2; background: #E3F2FD; }
            .tarif-name { font-size: 14px; font-weight: 700; margin-bottom: 6px; }
            .tarif-preis { font-size: 22px; font-weight: 900; color: #1976D2; }
            .tarif-info { font-size: 12px; color: #757575; margin-top: 4px; }
            .agb-box { background: #FAFAFA; border: 1px solid #E0E0E0; border-radius: 8px; padding: 14px; max-height: 260px; overflow-y: auto; font-size: 13px; line-height: 1.6; }
            .checkbox-zeile { display: flex; align-items: center; gap: 14px; padding: 14px; background: white; border: 1.5px solid #E0E0E0; border-radius: 8px; margin-bottom: 8px; cursor: pointer; }
            .checkbox-zeile.aktiv { border-color: #2E7D32; background: #F1F8E9; }
            .cb-kasten { width: 24px; height: 24px; border: 2px solid #BDBDBD; border-radius: 4px; display: flex; align-items: center; justify-content: center; flex-shrink: 0; color: transparent; }
            .checkbox-zeile.aktiv .cb-kasten { background: #2E7D32; border-color: #2E7D32; color: white; }
            .nav-zeile { display: flex; gap: 10px; margin-top: 16px; }
            .nav-zeile .btn { margin-top: 0; }
        </style>
        """;

    /// <summary>
    /// Applied to the component class, this nested attribute makes the page run interactively on
    /// the server, so event handlers and field state live in the server-side circuit.
    /// </summary>
    private sealed class ServerRenderModusAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
