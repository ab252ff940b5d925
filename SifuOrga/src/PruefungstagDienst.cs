/*
 * Serves the Blazor exam-day dialog by copying database results into its record types and writing
 * its changes back. Saving a grade stores it first and then adds a certificate entry through
 * UrkundenService; a failure in that second step leaves the stored grade in place. Certificate
 * HTML combines the school profile with the given names and dates. A photo update writes an image
 * file into FotoService.FotoOrdner, then points the member's FotoPfad at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SifuOrga.BlazorUI;

namespace SifuOrga;

/// <summary>
/// Kapselt die Prüfungstag-App-Logik (Mitglieder laden, Graduierung
/// speichern, Urkunde generieren) für den BlazorUI-Dialog.
/// </summary>
public class PruefungstagDienst : IPruefungstagDienst
{
    public List<MitgliedInfo> MitgliederLaden()
    {
        // Loads all members with the same arguments used elsewhere, then drops only those whose
        // Status is exactly "gekündigt".
        var alle = DatenbankService.MitgliederLaden("", "Alle", "Alle");
        return alle
            .Where(m => m.Status != "gekündigt")
            .Select(m => new MitgliedInfo(m.Id, m.Vorname, m.Nachname, m.Typ, m.Grad, m.Status, m.FotoPfad))
            .ToList();
    }

    public List<GraduierungInfo> GraduierungenLaden(int mitgliedId)
    {
        var gradList = DatenbankService.GraduierungenLaden(mitgliedId);
        return gradList
            .Select(g => new GraduierungInfo(g.Id, g.MitgliedId, g.GradTyp, g.GradNummer, g.Datum, g.Pruefer, g.Notizen))
            .ToList();
    }

    public void GraduierungSpeichern(int mitgliedId, string gradTyp, int gradNummer, string datum, string pruefer)
    {
        var grad = new Graduierung
        {
            MitgliedId = mitgliedId,
            GradTyp = gradTyp,
            GradNummer = gradNummer,
            Datum = datum,
            Pruefer = pruefer,
            Notizen = ""
        };
        DatenbankService.GraduierungSpeichern(grad);

        // Urkunde (Liste) für Sammelmappe ergänzen
        try
        {
            // Runs after the grade is stored: if the member is not found nothing is added, and any
            // exception is caught so the saved grade stays.
            var alle = DatenbankService.MitgliederLaden("", "Alle", "Alle");
            var mitglied = alle.Find(m => m.Id == mitgliedId);
            if (mitglied != null)
            {
                bool istKG = gradTyp == "KG";
                // The label is number, dot, type: number 3 with type "KG" gives "3.KG" and sets
                // istKG to true.
                string gradBezeichnung = $"{gradNummer}.{gradTyp}";
                UrkundenService.UrkundeErgaenzen(
                    mitgliedId, mitglied.Vorname, mitglied.Nachname,
                    istKG, gradBezeichnung, datum, pruefer);
            }
        }
        catch { }
    }

    public SchulprofilInfo SchulprofilLaden()
    {
        var p = DatenbankService.SchulprofilLaden();
        return new SchulprofilInfo(
            p.Schulname, p.Strasse, p.PLZ, p.Ort, p.Telefon, p.Email, p.Website);
    }

    public string UrkundenHtml(List<(string name, string grad, string datum)> items, bool istKind, string pruefer)
    {
        // Prüfer-Eingabe "tablet" gilt als leerer Prüfer
        if (string.Equals(pruefer?.Trim(), "tablet", StringComparison.OrdinalIgnoreCase))
            pruefer = "";

        var profil = DatenbankService.SchulprofilLaden();
        // Joins the street to PLZ and Ort with a dash, then trims spaces and dashes from both
        // ends. An empty street leaves just PLZ and Ort, and an entirely empty profile yields an
        // empty string.
        var schuleAdresse = $"{profil.Strasse} – {profil.PLZ} {profil.Ort}".Trim(' ','–').Trim();

        var normalisiert = new List<(string, string, string)>();
        foreach (var (name, grad, datum) in items)
        {
            // Dates the current culture can parse are rewritten as yyyy-MM-dd; anything else
            // passes through unchanged.
            string d = DateTime.TryParse(datum, out var dt) ? dt.ToString("yyyy-MM-dd") : datum;
            normalisiert.Add((name, grad, d));
        }

        return UrkundenService.MehrereUrkundenHtml(
            normalisiert,
            istKind,
            pruefer ?? "",
            profil.Ort,
            schuleAdresse);
    }

    public void MitgliedFotoAktualisieren(int mitgliedId, string fotoBase64)
    {
        // An invalid Base64 string throws here, before any file or database row is touched.
        var bytes = Convert.FromBase64String(fotoBase64);
        // The name holds the member id and today's date, so a second photo for the same member on
        // the same day overwrites the first file.
        string dateiname = $"{mitgliedId}_pruefung_{DateTime.Now:yyyyMMdd}.jpg";
        Directory.CreateDirectory(FotoService.FotoOrdner);
        File.WriteAllBytes(Path.Combine(FotoService.FotoOrdner, dateiname), bytes);
        using var conn = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        conn.Open();
        var cmd = conn.CreateCommand();
        // Only the bare file name is stored, not the full path under FotoOrdner.
        cmd.CommandText = "UPDATE Mitglieder SET FotoPfad=$pfad WHERE Id=$id";
        cmd.Parameters.AddWithValue("$pfad", dateiname);
        cmd.Parameters.AddWithValue("$id", mitgliedId);
        cmd.ExecuteNonQuery();
    }
}
