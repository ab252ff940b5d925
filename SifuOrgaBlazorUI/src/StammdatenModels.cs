/*
 * Declares positional records for members, gradings, school profile, classes and exercises,
 * each with value equality and init-only properties.
 */
namespace SifuOrga.BlazorUI;

public record MitgliedInfo(int Id, string Vorname, string Nachname, string Typ, string Grad, string Status, string FotoPfad);
public record GraduierungInfo(int Id, int MitgliedId, string GradTyp, int GradNummer, string Datum, string Pruefer, string Notizen);
public record SchulprofilInfo(string Name, string Strasse, string Plz, string Ort, string Telefon, string Email, string Website);
public record KursInfo(int Id, string Name, string Tag, string Zeit, string Trainer);
/// <summary>
/// Gewaehlt cannot be set in place, so changing a selection means creating a copy with a with
/// expression.
/// </summary>
public record VorgabeUebung(int Id, string Titel, string Block, string Farbe, bool Gewaehlt);
