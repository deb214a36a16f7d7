/*
 * Completion page of the setup. It stores the InstallType it is given and fills its three headings
 * with install, uninstall or update wording chosen from that type. It offers a start-application
 * checkbox only for installs, and callers read the result through ShouldStartApplication.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravoTix.Views;

public partial class FertigView
{
    InstallType installType;

    public bool ShouldStartApplication => StartApplicationCheckBox.IsChecked == true;

    public FertigView(InstallType installType)
    {
        // The type is stored before the headings are built, because the text properties below read
        // it; the text blocks themselves exist only after InitializeComponent.
        this.installType = installType;
        InitializeComponent();

        titel1.Text = getTextInstallation + " abgeschlossen";
        titel2.Text = "Die Anwendung wurde erfolgreich auf Ihrem Computer " + getTextInstalliert + ".";
        titel3.Text = "DorreTec wurde erfolgreich " + getTextInstalliert + ".";

        // Hiding the box is not enough on its own: it is also unchecked, so ShouldStartApplication
        // returns false for uninstalls and updates even if the markup checks it by default.
        if (!installType.isInstall)
        {
            StartApplicationCheckBox.Visibility = Visibility.Hidden;
            StartApplicationCheckBox.IsChecked = false;
        }
        else
        {
            StartApplicationCheckBox.Visibility = Visibility.Visible;
        }
    }

    string getTextInstalliert
    {
        get
        {
            if (installType.isInstall) { return "installiert"; }

            if (installType.isUnInstall) { return "deinstalliert"; }

            // Any run that is neither an install nor an uninstall gets the update wording.
            return "aktuallisiert";
        }
    }

    string getTextInstallation
    {
        get
        {
            if (installType.isInstall) { return "Installation"; }

            if (installType.isUnInstall) { return "Deinstallation"; }

            return "Aktuallisierung";
        }
    }
}
