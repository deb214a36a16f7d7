/*
 * Runs a WPF setup wizard that moves through welcome, install mode, folder choice, progress and
 * finish pages, tracked by _currentStep from 1 to 5. The starting state comes first from
 * Stuff.installType and then from command-line switches parsed in the constructor. Uninstall,
 * update, elevated-restart and existing-customer runs set quickStart, which skips the wizard pages
 * and starts the work once the window has loaded. StartInstallationAsync runs the chosen operation
 * with a token that the cancel button triggers. Afterwards it shows the finish page, relaunches
 * the setup elevated, or starts the installed application again. An elevated relaunch passes the
 * current choices as switches, and ParseStartupArguments reads them back in the new process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using DravoTix.Views;
using MessageBox = System.Windows.MessageBox;


namespace DravoTix
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        private async void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing from the title bar follows the cancel button's rules, so while an operation
            // is running it cancels the operation instead of closing the window.
            CancelButton_Click(sender, e);
        }

        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            // Zwischen Normal und Maximiert wechseln
            if (WindowState == WindowState.Normal)
            {
                // Resizing is switched off while the window is maximized and switched back on when
                // it returns to normal size.
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
            }
            else
            {
                ResizeMode = ResizeMode.CanResize;
                WindowState = WindowState.Normal;
            }
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// A double click toggles maximize the same way as btnRestore_Click but leaves ResizeMode
        /// unchanged. A single press calls DragMove, which needs the left button to still be held
        /// down.
        /// </summary>
        private void DragBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Fenster verschieben
            if (e.ClickCount == 2)
            {
                // Doppelklick = Maximieren/Wiederherstellen
                if (WindowState == WindowState.Normal)
                    WindowState = WindowState.Maximized;
                else
                    WindowState = WindowState.Normal;
            }
            else
                DragMove();
        }

        /// <summary>
        /// A new source is created for each StartInstallationAsync run. It is disposed on
        /// cancellation, on success, or when the finish page is closed. CancelButton_Click cancels
        /// it during step 4.
        /// </summary>
        private CancellationTokenSource? _installCancellationTokenSource;

        /// <summary>
        /// Wizard page index: 1 is welcome, 2 is install mode, 3 is folder choice, 4 is progress
        /// and 5 is finish.
        /// </summary>
        private int _currentStep = 1;
        /// <summary>
        /// Set by --adminRestart. It forces quickStart so the elevated process goes straight to
        /// work without showing the wizard pages.
        /// </summary>
        private bool adminRestart = false;
        /// <summary>
        /// When this is true and a path is known, the constructor shows the progress page and
        /// MainWindow_Loaded starts the operation.
        /// </summary>
        private bool quickStart = false;
        private InstallMode _installMode = InstallMode.PerUser;
        private string installPfad = "";
        /// <summary>
        /// Defaults to Install. It is overwritten from Stuff.installType and by the --uninstall or
        /// --update switches.
        /// </summary>
        private InstallType installType = new InstallType(_InstallType.Install);
        private bool desktopIcon = false;
        private bool startMenueIcon = false;
        /// <summary>
        /// The release phase is passed to every operation; --releasePhase can replace the default
        /// taken from Stuff.phase.
        /// </summary>
        private ReleasePhase phase = Stuff.phase;
        /// <summary>
        /// Guards MainWindow_Loaded so that the quick start runs only once, even if Loaded fires
        /// again.
        /// </summary>
        private bool quickStartStarted = false;

        private InstallationsModusView? _installationsModusView;
        private OrdnerAuswahlView? _ordnerAuswahlView;
        private InstallationsProzessView? _installationsProzessView;
        private FertigView? _fertigView;
        /// <summary>
        /// Created once and reused each time the user returns to step 1.
        /// </summary>
        private readonly WillkommenView _willkommenView = new();

        /// <summary>
        /// Arguments for the installed application when this window starts it. Unrecognised
        /// command-line arguments are appended here in quotes.
        /// </summary>
        private string startParameter = "--isUpdated";

        public MainWindow()
        {
            ConsoleHelper.Attach();
            InitializeComponent();
            if (Stuff.installType.isUpdate)
            {
                installType.value = Stuff.installType.value;
            }
            // An existing-customer install skips the wizard by presetting per-user mode, the
            // per-user path and both shortcuts. The switches parsed next can still override each
            // of these values.
            if (Stuff.installType.value == _InstallType.InstallBestandskunden)
            {
                installType.value = Stuff.installType.value;
                quickStart = true;
                installPfad = OrdnerAuswahlView.getPerUserPath();
                _installMode = DravoTix.Views.InstallMode.PerUser;
                desktopIcon = true;
                startMenueIcon = true;
            }
            // Switches are parsed after the Stuff defaults, so they take precedence.
            ParseStartupArguments(Environment.GetCommandLineArgs());
            // An UpdateTest run without --target uses a fixed folder. Any other update without a
            // target falls back to the folder this setup runs from.
            if (installType.value == _InstallType.UpdateTest && installPfad == "")
            {
                installPfad = @"C:\Users\devuser1\AppData\Local\DorreTec";
            }
            if (installPfad == "" && installType.isUpdate)
            {
                installPfad = Stuff.getMyDirectory();
            }

            // Quick start builds the mode view and folder view from the preset values, because
            // later code reads SelectedInstallMode and TargetFolder from them. It shows the
            // progress page with only the cancel button visible and defers the run to Loaded.
            if (quickStart && installPfad != "")
            {
                _installationsModusView = new InstallationsModusView();
                _installationsModusView.SetSelectedInstallMode(_installMode);
                _ordnerAuswahlView = new OrdnerAuswahlView(_installMode);
                _ordnerAuswahlView.SetTargetFolder(installPfad);
                _ordnerAuswahlView.setDesktopIcon(desktopIcon);
                _ordnerAuswahlView.setStartMenueIcon(startMenueIcon);
                _installationsProzessView = new InstallationsProzessView();

                MainContent.Content = _installationsProzessView;
                BackButton.Visibility = Visibility.Hidden;
                NextButton.Visibility = Visibility.Hidden;
                CancelButton.Visibility = Visibility.Visible;
                CancelButton.IsEnabled = true;
                CancelButton.Content = "Abbrechen";
                Loaded += MainWindow_Loaded;
            }
            else
            {
                MainContent.Content = _willkommenView;
            }
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The guard flag is set before the await, so a second Loaded event cannot start a
            // second run.
            if (quickStartStarted || !quickStart || installPfad == "")
            {
                return;
            }

            quickStartStarted = true;
            await StartInstallationAsync(installPfad, _installMode);
        }

        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back and Next only change _currentStep; onClick then shows the page for the new
            // value.
            _currentStep--;
            await onClick();
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _currentStep++;
            await onClick();
        }

        /// <summary>
        /// Shows the page that matches _currentStep. Views are created lazily and kept, so a page
        /// keeps its inputs when the user comes back to it. Step 4 validates the folder page and
        /// then does one of three things: restarts elevated, steps back to 3, or starts the
        /// installation.
        /// </summary>
        private async Task onClick()
        {
            if (_currentStep == 1)
            {
                MainContent.Content = _willkommenView;
                BackButton.Visibility = Visibility.Hidden;
            }
            else if (_currentStep == 2)
            {
                if (_installationsModusView == null)
                {
                    _installationsModusView = new InstallationsModusView();
                }
                MainContent.Content = _installationsModusView;
                BackButton.Visibility = Visibility.Visible;
            }
            else if (_currentStep == 3)
            {
                if (_ordnerAuswahlView == null)
                {
                    // The folder view needs the mode chosen on page 2. If the user goes back and
                    // picks another mode, the existing view is re-initialised rather than
                    // recreated.
                    _ordnerAuswahlView = new OrdnerAuswahlView(_installationsModusView!.SelectedInstallMode);
                }
                if (_ordnerAuswahlView!.installMode != _installationsModusView!.SelectedInstallMode)
                {
                    _ordnerAuswahlView.installMode = _installationsModusView.SelectedInstallMode;
                    _ordnerAuswahlView.InitializeView();
                }
                MainContent.Content = _ordnerAuswahlView;
            }
            else if (_currentStep == 4)
            {
                // The shortcut choices are copied before validation so that an elevated restart
                // can forward them as switches.
                desktopIcon = _ordnerAuswahlView!.desktopIcon;
                startMenueIcon = _ordnerAuswahlView.startMenueIcon;
                if (!_ordnerAuswahlView.ValidateBeforeNext())
                {
                    // When the folder needs admin rights and the elevated copy starts, this window
                    // has already been closed, so nothing more happens here.
                    if (_ordnerAuswahlView.RequiresAdministratorRights && RestartWithAdministratorRights(installType))
                    {
                        return;
                    }

                    // Undoes the increment made by Next, so the folder page stays the current
                    // step.
                    _currentStep--;
                    return;
                }

                await StartInstallationAsync(_ordnerAuswahlView.TargetFolder, _installationsModusView!.SelectedInstallMode);
            }
        }

        /// <summary>
        /// Runs uninstall, install or update on the progress page and then shows the finish page,
        /// restarts elevated or relaunches the application. Returns OK when nothing went wrong.
        /// </summary>
        private async Task<InstallationsFehler> StartInstallationAsync(string path, InstallMode installMode)
        {
            // Set to 4 because a quick start arrives here from step 1, and the cancel button
            // treats step 4 as an operation in progress.
            _currentStep = 4;
            // Installationsseite anzeigen:
            if (_installationsProzessView == null)
            {
                _installationsProzessView = new InstallationsProzessView();
            }
            MainContent.Content = _installationsProzessView;
            // Links und Rechts Button ausblenden:
            NextButton.IsEnabled = false;
            NextButton.Visibility = Visibility.Hidden;
            BackButton.IsEnabled = false;
            BackButton.Visibility = Visibility.Hidden;
            CancelButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.Content = "Abbrechen";

            // Any source left over from an earlier run is disposed before the new one replaces it.
            _installCancellationTokenSource?.Dispose();
            _installCancellationTokenSource = new CancellationTokenSource();
            var installationToken = _installCancellationTokenSource.Token;

            // Unbekannt stays when no operation ran or the run was cancelled.
            InstallationsFehler error = InstallationsFehler.Unbekannt;
            try
            {
                // Only one operation runs, chosen by install type. A type outside these three
                // groups, such as an upload, leaves error at Unbekannt.
                if (installType.isUnInstall)
                {
                    // path = target-Folder
                    error = await _installationsProzessView!.unInstall(path, phase, installationToken);
                }
                else if (installType.isInstall)
                {
                    // path = target-Folder
                    error = await _installationsProzessView!.install(path, installMode, phase, installationToken, desktopIcon, startMenueIcon);
                }
                else if (installType.isUpdate)
                {
                    // path = target-Folder
                    error = await _installationsProzessView!.update(path, phase, installationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns to the folder page with Back and Next active again, so the
                // user can change the settings and retry.
                _installCancellationTokenSource?.Dispose();
                _installCancellationTokenSource = null;

                _currentStep = 3;
                if (_ordnerAuswahlView != null)
                {
                    MainContent.Content = _ordnerAuswahlView;
                }
                NextButton.IsEnabled = true;
                NextButton.Visibility = Visibility.Visible;
                BackButton.IsEnabled = true;
                BackButton.Visibility = Visibility.Visible;
                CancelButton.IsEnabled = true;
                CancelButton.Content = "Abbrechen";
            }

            // dialoge bei Fehlern
            if (installType.isUnInstall && error == InstallationsFehler.keineSchreibrechte)
            {
                // A failed uninstall caused by missing write rights only attempts an elevated
                // restart; no finish page is shown.
                RestartWithAdministratorRights(installType);
                return error;
            }

            // Updates never show the finish page. Unless an elevated restart has taken over, the
            // installed application is started again from path whatever the outcome, and the
            // window closes.
            if (installType.isUpdate)
            {
                if (error == InstallationsFehler.keineSchreibrechte)
                {
                    if (!RestartWithAdministratorRights(installType))
                    {
                        startDorreTec(path);
                    }
                }
                else if (error == InstallationsFehler.keinInternet || error == InstallationsFehler.Unbekannt)
                {
                    startDorreTec(path);
                }
                else
                { // alles andere führt nur zu Problemen
                    startDorreTec(path);
                }
                Close();
                return error;
            }

            // Fertig-Seite
            if (error == InstallationsFehler.OK)
            {
                // On success the token source is no longer needed. Step 5 makes the cancel button,
                // relabelled as the finish button, close the wizard and optionally start the
                // application.
                _installCancellationTokenSource?.Dispose();
                _installCancellationTokenSource = null;
                _currentStep++;
                // Fertig-Seite anzeigen:
                _fertigView = new FertigView(installType);
                MainContent.Content = _fertigView;
                CancelButton.IsEnabled = true;
                CancelButton.Content = "Fertigstellen";
            }
            return error;
        }

        /// <summary>
        /// Returns true only after an elevated copy of this setup has started and this window has
        /// closed. It refuses when the process is already elevated, because the folder already
        /// failed with those rights.
        /// </summary>
        private bool RestartWithAdministratorRights(InstallType installType)
        {
            if (IsRunningAsAdministrator())
            {
                MessageBox.Show(
                    "Das Setup ist bereits mit Administratorrechten gestartet, konnte den Ordner aber trotzdem nicht beschreiben.",
                    "Administratorrechte anfordern",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // The executable path comes from Environment.ProcessPath, with the main module's file
            // name as a fallback.
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                executablePath = Process.GetCurrentProcess().MainModule?.FileName;
            }

            if (string.IsNullOrWhiteSpace(executablePath))
            {
                MessageBox.Show(
                    "Das Setup konnte nicht mit Administratorrechten neu gestartet werden.",
                    "Administratorrechte anfordern",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            try
            {
                // UseShellExecute together with the runas verb brings up the Windows elevation
                // prompt. Declining the prompt raises Win32Exception.
                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // The new process rebuilds this run from switches: the operation, then for
                // installs the mode, shortcuts and phase, then the restart marker and target
                // folder. For example, a per-user install with a desktop icon gives --install-mode
                // PerUser --desktopIcon --releasePhase Produktion --adminRestart --target followed
                // by the folder. ArgumentList quotes each entry, so folders containing spaces stay
                // one argument.
                if (installType.isUnInstall)
                {
                    startInfo.ArgumentList.Add("--uninstall");
                }
                else if (installType.isUpdate)
                {
                    startInfo.ArgumentList.Add("--update");
                }
                else if (installType.isInstall)
                {
                    startInfo.ArgumentList.Add("--install-mode");
                    startInfo.ArgumentList.Add(_installationsModusView!.SelectedInstallMode.ToString());
                    if (desktopIcon)
                    {
                        startInfo.ArgumentList.Add("--desktopIcon");
                    }
                    if (startMenueIcon)
                    {
                        startInfo.ArgumentList.Add("--startMenueIcon");
                    }
                    startInfo.ArgumentList.Add("--releasePhase");
                    startInfo.ArgumentList.Add(phase.ToString());
                }
                startInfo.ArgumentList.Add("--adminRestart");
                startInfo.ArgumentList.Add("--target");
                startInfo.ArgumentList.Add(_ordnerAuswahlView!.TargetFolder);
                Process.Start(startInfo);
                Close();
                return true;
            }
            catch (Win32Exception)
            {
                // A declined prompt is reported only outside updates. An update that gets false
                // back starts the installed application again anyway.
                if (!installType.isUpdate)
                {
                    MessageBox.Show(
                        "Die Administratorrechte wurden nicht gewährt.",
                        "Administratorrechte anfordern",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return false;
            }
            catch
            {
                MessageBox.Show(
                    "Das Setup konnte nicht mit Administratorrechten neu gestartet werden.",
                    "Administratorrechte anfordern",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Checks whether the identity of the current process belongs to the built-in
        /// Administrators role.
        /// </summary>
        private static bool IsRunningAsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Walks the arguments from index 1, skipping the program path at index 0. A value switch
        /// consumes the next argument only when that value parses. For example, with setup,
        /// --install-mode, bogus, --update, the word bogus fails to parse and is then read on its
        /// own, so it ends up in startParameter. The --update after it still sets Update. --target
        /// always consumes the next argument.
        /// </summary>
        private void ParseStartupArguments(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--adminRestart":
                        adminRestart = true;
                        break;

                    case "--install-mode":
                        // Enum parsing ignores case, so perUser and PerUser both match.
                        if (i + 1 >= args.Length || !Enum.TryParse<InstallMode>(args[i + 1], true, out var installMode))
                        {
                            break;
                        }

                        _installMode = installMode;
                        i++;
                        break;

                    case "--target":
                        i++;
                        if (i >= args.Length)
                        {
                            break;
                        }

                        installPfad = args[i];
                        break;
                    case "--uninstall":
                        installType.value = _InstallType.UnInstall;
                        break;
                    case "--update":
                        installType.value = _InstallType.Update;
                        break;
                    case "--desktopIcon":
                        desktopIcon = true;
                        break;
                    case "--startMenueIcon":
                        startMenueIcon = true;
                        break;
                    case "--releasePhase":
                        if (i + 1 >= args.Length || !Enum.TryParse<ReleasePhase>(args[i + 1], true, out var releasePhase))
                        {
                            break;
                        }

                        phase = releasePhase;
                        i++;
                        break;
                    default:
                        startParameter += " \"" + args[i] + "\"";
                        break;
                }
            }
            // A blank or whitespace-only target becomes empty, which the rest of the class treats
            // as no folder.
            if (string.IsNullOrWhiteSpace(installPfad))
            {
                installPfad = "";
            }
            // Uninstall, update and elevated restarts always skip the wizard. A plain install
            // quick-starts only when the constructor has already set quickStart.
            if (installType.isUnInstall || installType.isUpdate || adminRestart)
            {
                quickStart = true;

            }
        }

        /// <summary>
        /// Starts executeExeName from path, with path as the working directory and startParameter
        /// as the arguments. For example, an unknown argument foo gives --isUpdated "foo". A
        /// missing file or a failed start only shows a warning.
        /// </summary>
        private void startDorreTec(string path)
        {
            string executablePath = Path.Combine(path, Stuff.executeExeName);
            if (!File.Exists(executablePath))
            {
                MessageBox.Show(
                    "Die Anwendung konnte nicht gestartet werden, da die Programmdatei nicht gefunden wurde.",
                    "Anwendung starten",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = path,
                    UseShellExecute = true,
                    Arguments = startParameter
                });
            }
            catch
            {
                MessageBox.Show(
                    "Die Anwendung konnte nicht gestartet werden.",
                    "Anwendung starten",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // During step 4 the button only signals cancellation. The running operation's
            // OperationCanceledException then brings the wizard back to step 3.
            if (_currentStep == 4)
            {
                _installCancellationTokenSource?.Cancel();
                return;
            }
            if (_currentStep == 5)
            {
                _installCancellationTokenSource?.Dispose();
                _installCancellationTokenSource = null;

                // Comparing with true makes a missing finish view count as no.
                if (_fertigView?.ShouldStartApplication == true)
                {
                    startDorreTec(_ordnerAuswahlView!.TargetFolder);
                }
                Close();

                // After an uninstall with a known folder, UnInstaller.createBat is given that
                // folder once Close has been called.
                if (installType.isUnInstall && _ordnerAuswahlView!.TargetFolder != "")
                {
                    UnInstaller.createBat(_ordnerAuswahlView.TargetFolder);
                }
                return;
            }

            // On any other step the user must confirm before the setup closes.
            var result = System.Windows.MessageBox.Show("Möchten Sie das Setup wirklich beenden?", "Setup abbrechen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Wraps an _InstallType value and sorts it into groups. Install and InstallBestandskunden
    /// count as install, Update and UpdateTest as update, and the three upload values as upload.
    /// Because value is a public field that callers reassign, each property reads the current
    /// value.
    /// </summary>
    public class InstallType
    {
        public _InstallType value;
        public InstallType(_InstallType value)
        {
            this.value = value;
        }

        public bool isInstall { get { return value == _InstallType.Install || value == _InstallType.InstallBestandskunden; } }
        public bool isUpdate { get { return value == _InstallType.Update || value == _InstallType.UpdateTest; } }
        public bool isUnInstall { get { return value == _InstallType.UnInstall; } }
        public bool isUpload { get { return value == _InstallType.Upload || value == _InstallType.UploadTest || value == _InstallType.UploadWeldeza; } }
        public bool isUploadTest { get { return value == _InstallType.UploadTest; } }
        public bool isUploadWeldeza { get { return value == _InstallType.UploadWeldeza; } }
    }
}
