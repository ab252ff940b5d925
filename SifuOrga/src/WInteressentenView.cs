/*
 * Window that only hosts the InteressentenView control.
 */
using System.Windows;

namespace SifuOrga
{
    public partial class WInteressentenView : Window
    {
        public WInteressentenView()
        {
            InitializeComponent();
        }
    }
}
