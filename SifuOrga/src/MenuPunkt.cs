/*
 * Holds the data of one menu entry: key, label, group, handler key, and mutable favorite and
 * visibility flags.
 */
using System.Windows;
using System.Windows.Controls;

namespace SifuOrga
{
    public class MenuPunkt
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string Gruppe { get; set; } = "";
        public string HandlerKey { get; set; } = "";
        public bool IstFavorit { get; set; } = false;
        public bool IstSichtbar { get; set; } = true;
    }
}
