/*
 * Defines immutable records for exercises, short member and block entries, and ratings shown on
 * the tablet. It also defines a mutable login state that stores a successful login through the
 * reception service and notifies listeners on every change.
 */
namespace SifuOrga.BlazorUI;

/// <summary>
/// Übung mit zugehörigem Block für die Patternauswahl im Tablet.
/// </summary>
public record UebungInfo(
    int Id,
    string Titel,
    string Beschreibung,
    string Block,
    string Farbe);

/// <summary>
/// Mitglied im Block mit Name und Grad für die Check-In-Liste.
/// </summary>
public record MitgliedKurz(
    int Id,
    string Name,
    string Grad,
    string FotoDatei,
    bool? BeitragBezahlt);

/// <summary>
/// Kompakte Block-Info für Tablet.
/// </summary>
public record BlockKurz(int Id, string Name);

/// <summary>
/// Bewertung eines Mitglieds.
/// </summary>
public record BewertungKurz(
    int MitgliedId,
    int? Form,
    int? Techniken,
    int? Anwendung);

/// <summary>
/// Anmelde-Zustand für die Tablet-Ansicht.
/// </summary>
public class TabletAuthState
{
    public bool IstAngemeldet { get; private set; }
    public string Benutzername { get; private set; } = "";
    public string DruckToken { get; private set; } = "";

    public event Action? StateChanged;

    /// <summary>
    /// Versucht die Anmeldung gegen den EmpfangDienst.
    /// </summary>
    public bool Anmelden(IEmpfangDienst dienst, string benutzername, string passwort)
    {
        // On failure nothing changes and no event fires, so an earlier login stays in place.
        if (dienst.Anmelden(benutzername, passwort, out var token))
        {
            IstAngemeldet = true;
            Benutzername = benutzername;
            // The token is assumed non-null whenever the service reports success.
            DruckToken = token!;
            // Listeners are notified only after all three properties are set.
            StateChanged?.Invoke();
            return true;
        }
        return false;
    }

    public void Abmelden()
    {
        // Resets to the same values as a fresh instance and raises the event even if nobody was
        // logged in.
        IstAngemeldet = false;
        Benutzername = "";
        DruckToken = "";
        StateChanged?.Invoke();
    }
}
