/*
 * Folder-selection page of the setup. It proposes a default target from the install mode, lets the
 * user browse for another folder, and revalidates the path whenever the text box changes.
 * Validation rejects empty, malformed and blocked system or profile folders and warns for likely
 * protected ones. The write-access test and the terms checkbox are checked only in
 * ValidateBeforeNext. A failed write test sets RequiresAdministratorRights, which the caller can
 * read after ValidateBeforeNext returns false.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DravoTix.Views;

public partial class OrdnerAuswahlView : UserControl
{
    public InstallMode installMode;

    /// <summary>
    /// Reset to false by every validation and set to true only when the write test fails.
    /// </summary>
    public bool RequiresAdministratorRights { get; private set; }

    /// <summary>
    /// Surrounding whitespace is trimmed, and all validation and browsing work on this trimmed
    /// value.
    /// </summary>
    public string TargetFolder => TargetFolderTextBox.Text.Trim();

    public bool desktopIcon => DesktopIconCheckBox.IsChecked == true;
    public bool startMenueIcon => StartMenueCheckBox.IsChecked == true;
    public bool agbAkzeptiert => AGBCheckBox.IsChecked == true;


    public OrdnerAuswahlView(InstallMode installMode)
    {
        InitializeComponent();
        // installMode must be set before InitializeView runs, because that method picks the
        // default folder and texts from it.
        this.installMode = installMode;
        InitializeView();
    }

    public void SetTargetFolder(string folderPath)
    {
        TargetFolderTextBox.Text = folderPath;
    }

    public void setDesktopIcon(bool value) { DesktopIconCheckBox.IsChecked = value; }
    public void setStartMenueIcon(bool value) { StartMenueCheckBox.IsChecked = value; }

    public static string getPerUserPath()
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Stuff.normalizePath(Path.Combine(localApplicationData, "DorreTec"));
    }

    public static string getPerMaschinePath()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Stuff.normalizePath(Path.Combine(programFiles, "DorreTec"));
    }

    /// <summary>
    /// Overwrites any folder the user typed or picked with the default for the current installMode.
    /// </summary>
    public void InitializeView()
    {
        if (installMode == InstallMode.PerUser)
        {
            InstallModeTextBlock.Text = "Nur für mich – empfohlen. Updates können normalerweise ohne Administratorrechte installiert werden.";
            TargetFolderTextBox.Text = getPerUserPath();
            HintTextBlock.Text = "Dieser Ordner liegt im Benutzerprofil und benötigt normalerweise keine Administratorrechte.";
        }
        else
        {
            InstallModeTextBlock.Text = "Für alle Benutzer – benötigt Administratorrechte. Auch zukünftige Updates benötigen möglicherweise Administratorrechte.";
            TargetFolderTextBox.Text = getPerMaschinePath();
            HintTextBlock.Text = "Dieser Ordner liegt im Program Files-Verzeichnis und benötigt Administratorrechte.";
        }

        // No write test runs here, so no administrator error appears on first display. The
        // per-machine default still shows the protected-folder warning, because Program Files\… is
        // inside Program Files.
        ValidatePath(false);
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // Trailing separators are trimmed so that GetDirectoryName returns the real parent. For
        // example, "C:\Apps\X\" becomes "C:\Apps\X", and if that folder does not exist yet, the
        // dialog opens in "C:\Apps".
        string initialDirectory = TargetFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (!Directory.Exists(initialDirectory))
        {
            // A null parent becomes an empty string, which fails Directory.Exists, so the dialog
            // falls back to the user profile.
            initialDirectory = Path.GetDirectoryName(initialDirectory) ?? "";

            if (!Directory.Exists(initialDirectory))
            {
                initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Installationsordner auswählen",
            InitialDirectory = initialDirectory,
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            // A "DorreTec" subfolder is always appended, so picking "D:\Apps" yields
            // "D:\Apps\DorreTec" and never a bare chosen folder.
            TargetFolderTextBox.Text = $"{dialog.FolderName}{Path.DirectorySeparatorChar}DorreTec";
        }
    }

    private void TargetFolderTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidatePath(showWriteTest: false);
    }

    /// <summary>
    /// The path is checked before the terms checkbox, so a path error is reported first. Only this
    /// call runs the write test, which can return false with RequiresAdministratorRights set.
    /// </summary>
    public bool ValidateBeforeNext()
    {
        if (!ValidatePath(showWriteTest: true))
        {
            return false;
        }

        if (!agbAkzeptiert)
        {
            ShowError("Um die Installation fortzusetzen, müssen Sie den AGB und dem Lizenzvertrag (EULA) zustimmen.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Both banners are hidden and the flag is cleared at the start, so messages from an earlier
    /// run disappear. Checks run in order and stop at the first error. A warning does not make the
    /// method fail.
    /// </summary>
    private bool ValidatePath(bool showWriteTest)
    {
        RequiresAdministratorRights = false;
        ErrorBorder.Visibility = Visibility.Collapsed;
        WarningBorder.Visibility = Visibility.Collapsed;

        string path = TargetFolder;

        if (string.IsNullOrWhiteSpace(path))
        {
            ShowError("Bitte wählen Sie einen Installationsordner aus.");
            return false;
        }

        // Only characters in GetInvalidPathChars are caught here; characters that are invalid only
        // in file names are not tested.
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            ShowError("Der Installationsordner enthält ungültige Zeichen.");
            return false;
        }

        if (IsBlockedPath(path))
        {
            ShowError("Dieser Ordner ist als Installationsziel nicht geeignet. Bitte wählen Sie einen eigenen Unterordner für die Anwendung aus.");
            return false;
        }

        if (IsLikelyProtectedPath(path))
        {
            ShowWarning("Dieser Ordner ist wahrscheinlich geschützt. Für die Installation und spätere Updates werden möglicherweise Administratorrechte benötigt.");
        }

        // Because of the short-circuit, the disk write test runs only when showWriteTest is true.
        if (showWriteTest && !Installer.HasWriteAccessToInstallDirectory(path))
        {
            RequiresAdministratorRights = true;
            ShowError("Der Zielordner kann nur mit Administratorrechten beschrieben werden. Das Setup startet jetzt erneut mit erhöhten Rechten.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drive roots, the profile, Desktop and Downloads are blocked only as exact folders, so
    /// "…\Desktop\App" is allowed. The Windows, System and Temp folders are blocked along with
    /// everything below them.
    /// </summary>
    private static bool IsBlockedPath(string path)
    {
        string normalizedPath = NormalizePath(path);

        string windowsPath = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        string systemPath = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.System));
        string userProfilePath = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        string desktopPath = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // Downloads is taken to sit directly under the user profile.
        string downloadsPath = NormalizePath(Path.Combine(userProfilePath, "Downloads"));
        // GetTempPath ends with a separator, which NormalizePath trims; the separator is appended
        // again for the prefix test, so siblings such as "…\Temp2" do not match.
        string tempPath = NormalizePath(Path.GetTempPath());

        // Root example: "C:\" normalizes to "C:", GetPathRoot("C:") is also "C:", so the path is
        // blocked.
        return
            normalizedPath == Path.GetPathRoot(normalizedPath) ||
            normalizedPath == windowsPath ||
            normalizedPath.StartsWith(windowsPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath == systemPath ||
            normalizedPath.StartsWith(systemPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath == userProfilePath ||
            normalizedPath == desktopPath ||
            normalizedPath == downloadsPath ||
            normalizedPath == tempPath ||
            normalizedPath.StartsWith(tempPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches only folders strictly below Program Files, Program Files (x86) or ProgramData,
    /// because a separator is appended. The bases themselves are not matched here.
    /// </summary>
    private static bool IsLikelyProtectedPath(string path)
    {
        string normalizedPath = NormalizePath(path);

        string programFilesPath = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        string programFilesX86Path = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        string commonApplicationDataPath = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

        return
            normalizedPath.StartsWith(programFilesPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.StartsWith(programFilesX86Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.StartsWith(commonApplicationDataPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used only for comparisons; TargetFolder itself is never rewritten. Environment variables are
    /// expanded, so "%LOCALAPPDATA%\X" compares as the real path. Relative input is resolved by
    /// GetFullPath, and trailing separators are trimmed, so "C:\Foo\" equals "C:\Foo".
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        string expandedPath = Environment.ExpandEnvironmentVariables(path.Trim());
        string fullPath = Path.GetFullPath(expandedPath);

        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// There is one warning slot; a later call replaces the text. Hiding happens only at the start
    /// of ValidatePath.
    /// </summary>
    private void ShowWarning(string message)
    {
        WarningTextBlock.Text = message;
        WarningBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// There is one error slot; a later call replaces the previous message.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorTextBlock.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // The link's URI is handed to the shell so that the system's default handler opens it.
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true
        });

        // Marking the event handled stops any further navigation handling of this click.
        e.Handled = true;
    }
}
