/*
 * Runs a grading day as a three-step flow (selection, exam, done) held in _schritt, once the staff
 * member is signed in. After sign-in and for each new exam, all members and their grades are loaded, and the next
 * grade for each member is worked out from that snapshot. Tapping members builds _roster; during
 * the exam step a photo is saved to the member at once, while passed grades are saved only when
 * the exam is closed. Closing the exam turns the roster into result rows and certificate items,
 * then opens print windows split into adults and children.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SifuOrga.BlazorUI;

public partial class Pruefungstag : ComponentBase
{
    // Login
    private string _loginBenutzer = "tablet", _loginPasswort = "", _loginFehler;
    /// <summary>
    /// Enter in the password field signs in just like the button.
    /// </summary>
    private void LoginTasteGedrueckt(KeyboardEventArgs e) { if (e.Key == "Enter") Anmelden(); }
    private void Anmelden()
    {
        _loginFehler = null;
        // Only the user name is trimmed, and the password is sent as typed; on failure nothing is
        // loaded.
        if (!Auth.Anmelden(LoginDienst, _loginBenutzer.Trim(), _loginPasswort)) { _loginFehler = "Ungültige Anmeldedaten."; return; }
        // The password is cleared only after a successful sign-in, before member data is loaded.
        _loginPasswort = ""; NachLoginLaden();
    }
    /// <summary>
    /// If Auth is already signed in, data loads straight away; otherwise Anmelden loads it later.
    /// </summary>
    protected override void OnInitialized() { if (Auth.IstAngemeldet) NachLoginLaden(); }

    // Ablauf
    // auswahl → pruefung → fertig
    private string _schritt = "auswahl";
    /// <summary>
    /// Drives the progress bar, where every step before the current index shows as done; with
    /// _schritt "fertig" at index 2, steps 0 and 1 show a tick.
    /// </summary>
    private static readonly string[] Reihenfolge = { "auswahl", "pruefung", "fertig" };

    // Daten
    private List<MitgliedInfo> _mitglieder = new();
    /// <summary>
    /// Keyed by member id; a member whose grades fail to load gets null and cannot be added to the
    /// roster.
    /// </summary>
    private Dictionary<int, List<GraduierungInfo>> _graduierungenProMitglied = new();
    private string _suche = "";
    private string _typFilter = ""; // "" Alle / "kind" / "erwachsen"

    /// <summary>
    /// CurGrad and NextGrad are fixed when the entry is added and are not recomputed later.
    /// </summary>
    private class RosterEintrag
    {
        public int Id;
        public string Name = "", Typ = "";
        public string FotoAlt, FotoNeu;
        public bool Bestanden;
        /// <summary>
        /// NextGrad has the form "3.SG", which the closing step splits on '.', while CurGrad ("3.
        /// SG") is only displayed.
        /// </summary>
        public string CurGrad, NextGrad;
    }
    private List<RosterEintrag> _roster = new();
    private DateTime _datum = DateTime.Today;

    /// <summary>
    /// Status selects the icon and text of the result row: "pass", "error" or "present".
    /// </summary>
    private class ErgebnisZeile
    {
        public int Id;
        public string Name = "", Status = ""; // pass/present/error
        public string Grad;
        public string Fehler;
        public bool Foto;
    }
    private List<ErgebnisZeile> _results = new();
    // items für Urkunden-Druck: Name|Grad|Datum|istKind
    private List<(string Name, string Grad, string Datum, bool IstKind)> _sammelItems = new();
    private string _schulOrt = "";
    private string _schulAdresse = "";
    private string _fehler;
    private bool _processing;

    /// <summary>
    /// A photo taken in this session takes priority over the stored one.
    /// </summary>
    private static string FotoSrc(RosterEintrag e) => e.FotoNeu ?? e.FotoAlt;

    // ── Nach Login ────────────────────────────────────────────────────────────

    private void NachLoginLaden()
    {
        _mitglieder = Dienst.MitgliederLaden();
        _graduierungenProMitglied = new();
        foreach (var m in _mitglieder)
            try { _graduierungenProMitglied[m.Id] = Dienst.GraduierungenLaden(m.Id); }
            catch { _graduierungenProMitglied[m.Id] = null; }
        // If the school profile fails to load, the location and address keep their previous
        // values.
        try
        {
            var sp = Dienst.SchulprofilLaden();
            _schulOrt = sp.Ort ?? "";
            // Blank parts are dropped; with Plz and Ort both null the middle part is " " and is
            // skipped too.
            _schulAdresse = string.Join(" – ", new[] { sp.Strasse, sp.Plz + " " + sp.Ort }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
        catch { }
    }

    private List<MitgliedInfo> GefilterteMitglieder()
    {
        // The search is a case-insensitive substring match on "Vorname Nachname"; an empty query
        // matches everyone.
        var q = _suche.Trim().ToLowerInvariant();
        var items = _mitglieder.Where(m =>
            (string.IsNullOrEmpty(_typFilter) || m.Typ == _typFilter) &&
            (q == "" || (m.Vorname + " " + m.Nachname).ToLowerInvariant().Contains(q))).ToList();
        // Sorts by surname plus first name, culture-aware and ignoring case.
        items.Sort((a, b) => string.Compare(a.Nachname + a.Vorname, b.Nachname + b.Vorname, StringComparison.CurrentCultureIgnoreCase));
        return items;
    }

    /// <summary>
    /// Tapping an entry again removes it from the roster; otherwise the member's grades are read
    /// from the loaded snapshot.
    /// </summary>
    private void MitgliedUmschalten(MitgliedInfo m)
    {
        var existing = _roster.FirstOrDefault(r => r.Id == m.Id);
        if (existing != null) { _roster.Remove(existing); return; }
        var graduierungen = _graduierungenProMitglied.GetValueOrDefault(m.Id);
        if (graduierungen == null) { _fehler = "Graduierungen konnten nicht geladen werden."; return; }
        _roster.Add(new RosterEintrag
        {
            Id = m.Id, Name = m.Vorname + " " + m.Nachname, Typ = m.Typ,
            FotoAlt = !string.IsNullOrEmpty(m.FotoPfad) ? "/fotos/" + m.FotoPfad : null,
            CurGrad = AktuellerGrad(graduierungen),
            NextGrad = NaechstenGrad(m, graduierungen),
        });
    }
    /// <summary>
    /// Removing the last participant returns to the selection step.
    /// </summary>
    private void RosterEntfernen(RosterEintrag r) { _roster.Remove(r); if (_roster.Count == 0) _schritt = "auswahl"; }
    /// <summary>
    /// Members at maximum grade cannot be marked as passed.
    /// </summary>
    private void BestandenUmschalten(RosterEintrag r) { if (r.NextGrad != null) r.Bestanden = !r.Bestanden; }

    // ── Schritt 2: Prüfung ────────────────────────────────────────────────────

    private void DatumGeaendert(ChangeEventArgs e) { if (DateTime.TryParse(e.Value?.ToString(), out var d)) _datum = d; }

    private async Task FotoAusgewaehlt(RosterEintrag eintrag, InputFileChangeEventArgs e)
    {
        try
        {
            var file = e.File;
            // The browser scales the image down to fit 480×480 as JPEG; a result over 8,000,000
            // bytes makes OpenReadStream throw, which shows the error.
            var resized = await file.RequestImageFileAsync("image/jpeg", 480, 480);
            await using var stream = resized.OpenReadStream(8_000_000);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var base64 = Convert.ToBase64String(ms.ToArray());
            // The photo is stored immediately; the preview shows the new picture only once the
            // save succeeded.
            try
            {
                Dienst.MitgliedFotoAktualisieren(eintrag.Id, base64);
                eintrag.FotoNeu = $"data:{resized.ContentType};base64,{base64}";
            }
            catch { _fehler = "Foto konnte nicht gespeichert werden."; }
        }
        catch { _fehler = "Foto konnte nicht gelesen werden (Datei evtl. zu groß)."; }
    }

    // Nächster fehlender Grad (Reihenfolge Kind: KG1-KG12, SG1-SG12, HG1-HG4; Erwachsene: ohne KG).
    private static string NaechstenGrad(MitgliedInfo m, List<GraduierungInfo> graduierungen)
    {
        // Returns the first missing grade in the sequence, not the one after the highest; for a
        // child holding KG1, KG2 and KG4, the result is "3.KG".
        var istKind = m.Typ == "kind";
        // Keys look like "SG3", so for adults any KG entries are never looked up.
        var vorhanden = graduierungen.Select(g => g.GradTyp + g.GradNummer).ToHashSet();
        var reihenfolge = new List<(string Typ, int Nr)>();
        if (istKind) for (var i = 1; i <= 12; i++) reihenfolge.Add(("KG", i));
        for (var i = 1; i <= 12; i++) reihenfolge.Add(("SG", i));
        for (var i = 1; i <= 4; i++) reihenfolge.Add(("HG", i));
        foreach (var (typ, nr) in reihenfolge)
            if (!vorhanden.Contains(typ + nr)) return $"{nr}.{typ}";
        return null; // Maximalgrad erreicht
    }

    private static string AktuellerGrad(List<GraduierungInfo> graduierungen)
    {
        if (graduierungen.Count == 0) return null;
        // Ranks KG below SG below HG, with unknown types at 0; for KG12 and SG2 the result is "2.
        // SG".
        var reihenfolge = new Dictionary<string, int> { ["KG"] = 1, ["SG"] = 2, ["HG"] = 3 };
        var h = graduierungen.OrderByDescending(g => reihenfolge.GetValueOrDefault(g.GradTyp, 0)).ThenByDescending(g => g.GradNummer).ToList()[0];
        return $"{h.GradNummer}. {h.GradTyp}";
    }

    // ── Prüfung abschließen (JS confirm) ──────────────────────────────────────

    private async Task PruefungAbschliessenAsync()
    {
        // Stops a second run while saving is still in progress.
        if (_processing) return;
        var anzahl = _roster.Count(r => r.Bestanden && r.NextGrad != null);
        var text = anzahl > 0
            ? $"{anzahl} Teilnehmer haben bestanden.\n\nGrade werden eingetragen und Urkunden geöffnet.\n\nFortfahren?"
            : "Niemand wurde als bestanden markiert.\n\nFoto bleibt gespeichert.\n\nTrotzdem abschließen?";
        // The browser confirm dialog returns false on cancel, which leaves everything unchanged.
        if (!await JS.InvokeAsync<bool>("confirm", text)) return;

        _processing = true;
        _schritt = "fertig";
        // Renders the "fertig" step with its saving message before the save loop runs.
        StateHasChanged();

        var results = new List<ErgebnisZeile>();
        var sammelItems = new List<(string, string, string, bool)>();
        var datumStr = _datum.ToString("yyyy-MM-dd");

        foreach (var r in _roster)
        {
            if (r.Bestanden && r.NextGrad != null)
            {
                try
                {
                    // "3.SG" gives the parts ["3","SG"], so the type is "SG" and the number is 3.
                    var teile = r.NextGrad.Split('.');
                    // A failed save produces an error row without a certificate, and the loop goes
                    // on with the next participant.
                    Dienst.GraduierungSpeichern(r.Id, teile[1], int.Parse(teile[0]), datumStr, Auth.Benutzername);
                    sammelItems.Add((r.Name, r.NextGrad, datumStr, r.Typ == "kind"));
                    results.Add(new ErgebnisZeile { Id = r.Id, Name = r.Name, Status = "pass", Grad = r.NextGrad });
                }
                catch (Exception ex) { results.Add(new ErgebnisZeile { Id = r.Id, Name = r.Name, Status = "error", Fehler = ex.Message }); }
            }
            else
            {
                // Covers participants not passed and those without a next grade; Foto records
                // whether a new photo was taken in this session.
                results.Add(new ErgebnisZeile { Id = r.Id, Name = r.Name, Status = "present", Foto = r.FotoNeu != null });
            }
        }

        _results = results;
        _sammelItems = sammelItems;
        _processing = false;
        StateHasChanged();
        // Print windows open only after the results have been rendered, and only if someone
        // passed.
        if (sammelItems.Count > 0) await DruckeSammelmappeAsync(sammelItems);
    }

    private void NeuePruefungStarten()
    {
        _roster = new(); _results = new(); _sammelItems = new();
        _schritt = "auswahl"; _datum = DateTime.Today;
        NachLoginLaden();
    }

    /// <summary>
    /// Reprints the last closed exam; does nothing if nobody passed.
    /// </summary>
    private Task NochmalDruckenAsync() => _sammelItems.Count > 0 ? DruckeSammelmappeAsync(_sammelItems) : Task.CompletedTask;

    private async Task DruckeSammelmappeAsync(List<(string Name, string Grad, string Datum, bool IstKind)> items)
    {
        var kinder = items.Where(i => i.IstKind).ToList();
        var erwachsene = items.Where(i => !i.IstKind).ToList();
        // Adults are printed first, then children, with one window per group.
        if (erwachsene.Count > 0) await OeffneSammelFensterAsync(erwachsene, false);
        if (kinder.Count > 0) await OeffneSammelFensterAsync(kinder, true);
    }

    private async Task OeffneSammelFensterAsync(List<(string Name, string Grad, string Datum, bool IstKind)> items, bool istKind)
    {
        // The IstKind flag is dropped from the items and passed once for the whole group.
        var html = Dienst.UrkundenHtml(items.Select(it => (it.Name, it.Grad, it.Datum)).ToList(), istKind, Auth.Benutzername);
        await JS.InvokeVoidAsync("sifuDruckeFenster", html);
    }
}
