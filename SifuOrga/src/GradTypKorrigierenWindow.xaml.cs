/*
 * A dialog that converts all of one member's exams between the adult (SG) and children's (KG)
 * grading systems, in either direction. The exam list is loaded once and reloaded after each
 * conversion, and its counts decide which button is enabled. After a conversion, the passed-in
 * Mitglied object receives the new Typ and Grad, and WurdeGeaendert tells the caller to refresh.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga;

public partial class GradTypKorrigierenWindow : Window
{
    private readonly Mitglied _mitglied;
    private List<Graduierung> _graduierungen;

    /// <summary>
    /// Stays true once any conversion has been confirmed, even one that changed nothing.
    /// </summary>
    public bool WurdeGeaendert { get; private set; }

    public GradTypKorrigierenWindow(Mitglied mitglied)
    {
        InitializeComponent();

        _mitglied = mitglied;
        _graduierungen = DatenbankService.GraduierungenLaden(_mitglied.Id);

        TxtMitglied.Text = $"{_mitglied.Vorname} {_mitglied.Nachname} - aktuell als {(_mitglied.Typ == "kind" ? "Kind" : "Erwachsener")} geführt";
        AnzahlenAktualisieren();
    }

    private void AnzahlenAktualisieren()
    {
        // Exams with any other GradTyp are counted in neither group.
        int anzahlSg = _graduierungen.Count(g => g.GradTyp == "SG");
        int anzahlKg = _graduierungen.Count(g => g.GradTyp == "KG");

        TxtAnzahlSgZuKg.Text = anzahlSg == 0
            ? "Keine Erwachsenen-Prüfungen (SG) vorhanden."
            : $"{anzahlSg} Prüfung(en) betroffen.";
        // A disabled button keeps Umwandeln from being asked to convert zero exams.
        BtnSgZuKg.IsEnabled = anzahlSg > 0;

        TxtAnzahlKgZuSg.Text = anzahlKg == 0
            ? "Keine Kinder-Prüfungen (KG) vorhanden."
            : $"{anzahlKg} Prüfung(en) betroffen.";
        BtnKgZuSg.IsEnabled = anzahlKg > 0;
    }

    private void BtnSgZuKg_Click(object sender, RoutedEventArgs e) => Umwandeln("SG", "KG");
    private void BtnKgZuSg_Click(object sender, RoutedEventArgs e) => Umwandeln("KG", "SG");

    private void Umwandeln(string vonTyp, string nachTyp)
    {
        int anzahl = _graduierungen.Count(g => g.GradTyp == vonTyp);
        string vonName = vonTyp == "SG" ? "Erwachsenen-Prüfungen (SG)" : "Kinder-Prüfungen (KG)";
        string nachName = nachTyp == "SG" ? "Erwachsenen-Prüfungen (SG)" : "Kinder-Prüfungen (KG)";

        var frage = MessageBox.Show(
            $"{anzahl} {vonName} von {_mitglied.Vorname} {_mitglied.Nachname} wirklich zu {nachName} umwandeln?\n\n" +
            $"Datum, Prüfer und Notizen bleiben dabei erhalten. Der Mitglieds-Typ wird passend mitgeändert.",
            "Umwandlung bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (frage != MessageBoxResult.Yes) return;

        // The service reports how many exams it converted and how many it skipped. As the message
        // below states, an exam is skipped when the target system already has the same grade
        // number.
        var (geaendert, uebersprungen) = DatenbankService.GradTypUmwandeln(_mitglied.Id, vonTyp, nachTyp);
        WurdeGeaendert = true;

        string meldung = $"{geaendert} Prüfung(en) umgewandelt.";
        if (uebersprungen > 0)
            meldung += $"\n\n{uebersprungen} Prüfung(en) konnten NICHT umgewandelt werden, weil im Zielsystem " +
                       "bereits ein Eintrag mit derselben Gradnummer existiert. Bitte diese Fälle manuell prüfen " +
                       "(z.B. eine der beiden Prüfungen zuerst löschen).";
        MessageBox.Show(meldung, "Ergebnis", MessageBoxButton.OK,
            uebersprungen > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

        // Mitglied neu laden, damit Typ/Grad-Anzeige aktualisiert wird
        var neuGeladen = DatenbankService.MitgliederLaden("", "Alle", "Alle")
            .Find(x => x.Id == _mitglied.Id);
        // neuGeladen is loaded with status "Alle" so that an inactive member is still found, and
        // its fields are copied into the caller's own Mitglied instance.
        if (neuGeladen != null)
        {
            _mitglied.Typ = neuGeladen.Typ;
            _mitglied.Grad = neuGeladen.Grad;
        }

        _graduierungen = DatenbankService.GraduierungenLaden(_mitglied.Id);
        TxtMitglied.Text = $"{_mitglied.Vorname} {_mitglied.Nachname} - aktuell als {(_mitglied.Typ == "kind" ? "Kind" : "Erwachsener")} geführt";
        AnzahlenAktualisieren();
    }

    private void BtnSchliessen_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog. Closing
        // through the title bar leaves it unset, but WurdeGeaendert can still be read.
        DialogResult = WurdeGeaendert;
        Close();
    }
}
