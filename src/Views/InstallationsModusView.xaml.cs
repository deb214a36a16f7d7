/*
 * Lets the user choose between a per-user and a per-machine install, showing the two target
 * folders and highlighting the chosen card. Clicking a card checks the matching radio button. The
 * radio buttons' checked handler copies the choice into SelectedInstallMode, and UpdateSelection
 * restyles both cards from that property. SetSelectedInstallMode sets the property and the buttons
 * from code.
 */
using System.Windows.Controls;

namespace DravoTix.Views
{
    public partial class InstallationsModusView : UserControl
    {
        /// <summary>
        /// Holds the enum's default value until a choice is made.
        /// </summary>
        public InstallMode SelectedInstallMode { get; private set; }

        public InstallationsModusView()
        {
            InitializeComponent();
            // Paths shown to the user: the local application data folder for per-user and Program
            // Files for per-machine, each with a DorreTec subfolder.
            PathPerUser.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorreTec");
            PathPerMachine.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorreTec");
            UpdateSelection();
        }

        /// <summary>
        /// The null checks allow calls before the named controls exist. UpdateSelection is called
        /// directly so the cards match even when no radio button changes.
        /// </summary>
        public void SetSelectedInstallMode(InstallMode installMode)
        {
            SelectedInstallMode = installMode;
            if (PerUserRadioButton != null)
                PerUserRadioButton.IsChecked = installMode == InstallMode.PerUser;
            if (PerMachineRadioButton != null)
                PerMachineRadioButton.IsChecked = installMode == InstallMode.PerMachine;
            UpdateSelection();
        }

        private void PerUserCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The other button is cleared first, so only one stays checked.
            PerMachineRadioButton.IsChecked = false;
            PerUserRadioButton.IsChecked = true;
        }

        private void PerMachineCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PerUserRadioButton.IsChecked = false;
            PerMachineRadioButton.IsChecked = true;
        }

        private void InstallModeRadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // If neither button is checked, the previous value is kept.
            if (PerUserRadioButton?.IsChecked == true)
                SelectedInstallMode = InstallMode.PerUser;
            else if (PerMachineRadioButton?.IsChecked == true)
                SelectedInstallMode = InstallMode.PerMachine;
            UpdateSelection();
        }

        private void UpdateSelection()
        {
            // Nothing is styled until both cards exist.
            if (PerUserCard == null || PerMachineCard == null)
                return;
            // The selected card gets a border of thickness 2 and a tinted background, the other a
            // border of thickness 1 and white. Any mode other than PerUser styles the machine card
            // as selected.
            if (SelectedInstallMode == InstallMode.PerUser)
            {
                PerUserCard.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1F, 0x3A, 0x5F));
                PerUserCard.BorderThickness = new System.Windows.Thickness(2);
                PerUserCard.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF7, 0xF9, 0xFC));
                PerMachineCard.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0xDD, 0xE3));
                PerMachineCard.BorderThickness = new System.Windows.Thickness(1);
                PerMachineCard.Background = System.Windows.Media.Brushes.White;
                return;
            }

            PerMachineCard.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1F, 0x3A, 0x5F));
            PerMachineCard.BorderThickness = new System.Windows.Thickness(2);
            PerMachineCard.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF7, 0xF9, 0xFC));
            PerUserCard.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0xDD, 0xE3));
            PerUserCard.BorderThickness = new System.Windows.Thickness(1);
            PerUserCard.Background = System.Windows.Media.Brushes.White;
        }
    }
}
