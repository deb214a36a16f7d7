/*
 * User control code-behind that lets callers replace the text shown in its Fortschritt text block.
 */
using System.Windows.Controls;

namespace DravoTix.Views
{
    public partial class AdminWeldezaView : UserControl
    {
        public AdminWeldezaView()
        {
            InitializeComponent();
        }

        public void setText(string value)
        {
            Fortschritt.Text = value;
        }
    }
}
