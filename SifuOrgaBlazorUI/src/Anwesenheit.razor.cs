/*
 * Code-behind for the tablet attendance page: after sign-in it loads all courses and members once,
 * then lets the trainer pick a course and a date and loads that day's present member ids and
 * scores into local collections. Toggling attendance, saving scores and uploading photos each call
 * the service first and then patch the local copies, so the page updates without reloading. A
 * course id of 0 means no course is chosen and blocks all writes. Every attendance and score call
 * identifies the day by the dd.MM.yyyy string, and toasts clear themselves after a short delay.
 */
namespace SifuOrga.BlazorUI;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public partial class Anwesenheit : ComponentBase
{
    [Inject] private TabletAuthState Auth { get; set; } = default!;
    [Inject] private IEmpfangDienst LoginDienst { get; set; } = default!;
    [Inject] private ITrainerboardDienst Dienst { get; set; } = default!;

    private string _loginBenutzer = "tablet";
    private string _loginPasswort = "";
    private string? _loginFehler;
    private int _kursId;

    private List<KursInfo> _kurse = new();
    private List<MitgliedKurz> _alleMitglieder = new();
    private HashSet<int> _anwesendIds = new();
    private Dictionary<int, BewertungKurz> _bewertungen = new();
    private string _suche = "";
    private DateTime _datum = DateTime.Today;
    private string? _toastText;
    private MitgliedKurz? _bewertungMitglied;
    private int _bewertungForm = 5;
    private int _bewertungTechniken = 5;
    private int _bewertungAnwendung = 5;

    private static readonly string[] TagReihenfolge =
        ["Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag"];

    /// <summary>
    /// Zero-padded day and month with literal dots; this string is the day key passed to every
    /// attendance and score call.
    /// </summary>
    private string DatumDeutsch => _datum.ToString("dd.MM.yyyy");
    private bool IstHeute => _datum.Date == DateTime.Today;

    // Sortiert nach der Trainingszeit, z.B. "Mo 17:30-19:00".
    private static int ZeitSortSchluessel(string zeit)
    {
        // Only the first H:MM or HH:MM in the text counts, so "Mo 17:30-19:00" yields 17 * 60 + 30
        // = 1050; null is treated as empty text.
        Match m = Regex.Match(zeit ?? "", @"(\d{1,2}):(\d{2})");
        if (!m.Success)
        {
            // Times without a match sort after every course that has one.
            return int.MaxValue;
        }

        int stunde = int.Parse(m.Groups[1].Value);
        int minute = int.Parse(m.Groups[2].Value);
        return stunde * 60 + minute;
    }

    private void LoginTasteGedrueckt(KeyboardEventArgs e) { if (e.Key == "Enter") Anmelden(); }

    private void Anmelden()
    {
        _loginFehler = null;
        // On failure the password stays in the field for another try; it is cleared only after a
        // successful sign-in.
        if (!Auth.Anmelden(LoginDienst, _loginBenutzer.Trim(), _loginPasswort))
        {
            _loginFehler = "Ungültige Anmeldedaten.";
            return;
        }

        _loginPasswort = "";
        NachLoginLaden();
    }

    private void NachLoginLaden()
    {
        // Courses and members are loaded once here and are not refreshed when the course or date
        // changes.
        _kurse = Dienst.KurseLaden();
        _alleMitglieder = Dienst.AlleMitgliederLaden();
    }

    protected override void OnInitialized()
    {
        // If Auth already reports a sign-in when the page starts, the login form is skipped and
        // the lists load directly.
        if (Auth.IstAngemeldet)
        {
            NachLoginLaden();
        }
    }

    private void KursWaehlen(int kursId)
    {
        _kursId = kursId;
        _suche = "";
        // Picking a course resets the search and the date to today before that day's data is
        // loaded.
        _datum = DateTime.Today;
        AnwesenheitNeuLaden();
    }

    private void KursWechseln()
    {
        // Present ids and scores are left as they are; KursWaehlen reloads them when the next
        // course is picked.
        _kursId = 0;
        _suche = "";
    }

    private void DatumGewaehlt(ChangeEventArgs e)
    {
        // An empty or unparsable value keeps the previous date and the data already loaded.
        if (DateTime.TryParse(e.Value?.ToString(), out DateTime d))
        {
            _datum = d;
            AnwesenheitNeuLaden();
        }
    }

    private void AnwesenheitNeuLaden()
    {
        // With no course chosen, both collections are emptied instead of queried.
        _anwesendIds = _kursId == 0
            ? new HashSet<int>()
            : Dienst.AnwesendeIdsFuerDatum(_kursId, DatumDeutsch).ToHashSet();

        _bewertungen = _kursId == 0
            ? new Dictionary<int, BewertungKurz>()
            : Dienst.LeistungsbeurteilungenFuerDatum(_kursId, DatumDeutsch).ToDictionary(b => b.MitgliedId);
    }

    private List<MitgliedKurz> Gefiltert()
    {
        // Case-insensitive substring match on the name; a blank search shows every member.
        string suche = _suche.Trim().ToLowerInvariant();

        IEnumerable<MitgliedKurz> basis = suche == ""
            ? _alleMitglieder
            : _alleMitglieder.Where(m => m.Name.ToLowerInvariant().Contains(suche));

        // Sorting descending on the presence flag puts present members (true) first, then by name.
        return basis
            .OrderByDescending(m => _anwesendIds.Contains(m.Id))
            .ThenBy(m => m.Name)
            .ToList();
    }

    private async void Umschalten(MitgliedKurz m)
    {
        if (_kursId == 0)
        {
            return;
        }

        // The service call always runs before the local set changes; only adding a member shows a
        // toast, which names the date when it isn't today.
        if (_anwesendIds.Contains(m.Id))
        {
            Dienst.AnwesenheitEntfernen(m.Id, _kursId, DatumDeutsch);
            _anwesendIds.Remove(m.Id);
        }
        else
        {
            Dienst.AnwesenheitEintragen(m.Id, _kursId, DatumDeutsch);
            _anwesendIds.Add(m.Id);
            _ = ZeigeToastAsync(IstHeute ? $"✅ {m.Name} eingetragen" : $"✅ {m.Name} für {DatumDeutsch} eingetragen");
        }

        StateHasChanged();
    }

    private void BewertungOeffnen(MitgliedKurz mitglied)
    {
        _bewertungMitglied = mitglied;
        // Each missing criterion falls back to 5, the same start value used for members with no
        // score yet.
        if (_bewertungen.TryGetValue(mitglied.Id, out BewertungKurz? bestehend))
        {
            _bewertungForm = bestehend.Form ?? 5;
            _bewertungTechniken = bestehend.Techniken ?? 5;
            _bewertungAnwendung = bestehend.Anwendung ?? 5;
        }
        else
        {
            _bewertungForm = 5;
            _bewertungTechniken = 5;
            _bewertungAnwendung = 5;
        }
    }

    private void BewertungAbbrechen()
    {
        _bewertungMitglied = null;
    }

    private void BewertungSpeichern()
    {
        if (_bewertungMitglied is null || _kursId == 0)
        {
            return;
        }

        MitgliedKurz mitglied = _bewertungMitglied;
        Dienst.LeistungsbeurteilungSpeichern(mitglied.Id, _kursId, DatumDeutsch,
            _bewertungForm, _bewertungTechniken, _bewertungAnwendung);
        // Updating the local cache makes the tile's badge show as scored without reloading the
        // day.
        _bewertungen[mitglied.Id] = new BewertungKurz(mitglied.Id, _bewertungForm, _bewertungTechniken, _bewertungAnwendung);
        _bewertungMitglied = null;
        _ = ZeigeToastAsync("📝 Beurteilung für " + mitglied.Name + " gespeichert");
    }

    private async Task FotoHochgeladen(InputFileChangeEventArgs e, MitgliedKurz mitglied)
    {
        try
        {
            // Verkleinert das Bild auf max. 480x480 Pixel als JPEG.
            IBrowserFile bild = await e.File.RequestImageFileAsync("image/jpeg", maxWidth: 480, maxHeight: 480);

            // Reading stops at 8,000,000 bytes; a larger file or any other failure ends in the
            // catch below.
            using var stream = bild.OpenReadStream(maxAllowedSize: 8_000_000);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);

            // A null or empty name means nothing was stored, which the page reports as member not
            // found.
            string? neuerName = Dienst.FotoSpeichern(mitglied.Id, ms.ToArray());
            if (!string.IsNullOrEmpty(neuerName))
            {
                int index = _alleMitglieder.FindIndex(x => x.Id == mitglied.Id);
                if (index >= 0)
                {
                    // A copy with the new file name replaces the list entry so the tile shows the
                    // new photo.
                    _alleMitglieder[index] = _alleMitglieder[index] with { FotoDatei = neuerName };
                }
                _ = ZeigeToastAsync("📷 Foto für " + mitglied.Name + " gespeichert");
            }
            else
            {
                _ = ZeigeToastAsync("❌ Mitglied nicht gefunden");
            }
        }
        catch
        {
            _ = ZeigeToastAsync("❌ Foto konnte nicht gespeichert werden (Datei evtl. zu groß)");
        }

        StateHasChanged();
    }

    /// <summary>
    /// Callers discard the task, so the toast never blocks them; it shows for 1800 ms and then
    /// clears, with a re-render each time.
    /// </summary>
    private async Task ZeigeToastAsync(string text)
    {
        _toastText = text;
        StateHasChanged();
        await Task.Delay(1800);
        _toastText = null;
        StateHasChanged();
    }
}
