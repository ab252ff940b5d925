/*
 * Modal member picker. It loads all members once when it opens and filters that in-memory list on
 * every keystroke by first or last name. The list holds wrapper items that display as "Nachname,
 * Vorname". Choosing by double click or button stores the member and closes with DialogResult
 * true; Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace SifuOrga
{
    public partial class MitgliedSucheWindow : Window
    {
        /// <summary>
        /// Loaded once, so members added while the window is open do not appear.
        /// </summary>
        private List<Mitglied> _alleMitglieder = new();
        /// <summary>
        /// Null until a member is chosen; the caller reads it after ShowDialog returns true.
        /// </summary>
        public Mitglied? GewaehltesMitglied { get; private set; }

        public MitgliedSucheWindow()
        {
            InitializeComponent();
            _alleMitglieder = DatenbankService.MitgliederLaden("", "Alle", "Alle");
            Filtern("");
        }

        private void Filtern(string suche)
        {
            // Case-insensitive substring match on either name, and an empty search matches
            // everyone: "mü" finds both "Müller" and "Baumüller".
            var gefiltert = _alleMitglieder.Where(m =>
                string.IsNullOrEmpty(suche) ||
                m.Vorname.ToLower().Contains(suche.ToLower()) ||
                m.Nachname.ToLower().Contains(suche.ToLower())
            ).ToList();

            // Clearing the items also drops the selection, so a choice does not survive further
            // typing.
            LstMitglieder.Items.Clear();
            foreach (var m in gefiltert)
                LstMitglieder.Items.Add(new MitgliedListeItem
                {
                    Mitglied = m,
                    Anzeige = m.Nachname + ", " + m.Vorname
                });
        }

        private void TxtSuche_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => Filtern(TxtSuche.Text);

        private void Auswaehlen()
        {
            // With nothing selected, nothing happens and the window stays open.
            if (LstMitglieder.SelectedItem is MitgliedListeItem item)
            {
                GewaehltesMitglied = item.Mitglied;
                // Setting DialogResult closes the window and makes ShowDialog return true.
                DialogResult = true;
            }
        }

        private void LstMitglieder_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => Auswaehlen();

        private void BtnAuswaehlen_Click(object sender, RoutedEventArgs e)
            => Auswaehlen();

        private void BtnAbbrechen_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }

    /// <summary>
    /// Pairs a member with its display text; the ListBox has no item template, so it shows the text
    /// returned by ToString.
    /// </summary>
    public class MitgliedListeItem
    {
        public Mitglied Mitglied { get; set; } = new();
        public string Anzeige { get; set; } = "";
        public override string ToString() => Anzeige;
    }
}
