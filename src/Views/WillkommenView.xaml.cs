/*
 * Code-behind for a WPF user control whose content comes from XAML.
 */
using System.Windows.Controls;

namespace DravoTix.Views
{
    public partial class WillkommenView : UserControl
    {
        public WillkommenView()
        {
            // Loads the control's XAML-defined content into this instance.
            InitializeComponent();
        }
    }
}
