/*
 * Runs an install, uninstall or update through Installer, UnInstaller or Updater and mirrors their
 * progress on this control. Each public operation first fills the target folder, mode and phase
 * labels, then awaits the worker with a fresh Progress callback from getProgress. Uninstall and
 * update read the install mode from the registry and return nichtInstalliert without starting work
 * when none is found. Install and uninstall show the error panel on a non-OK result, while update
 * only returns its result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DravoTix.Views
{
    public partial class InstallationsProzessView : UserControl
    {
        public bool IsCompleted;

        public InstallationsProzessView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any result other than OK shows the error notice; the result is returned either way.
        /// </summary>
        public async Task<InstallationsFehler> install(string path, InstallMode installMode, ReleasePhase phase, CancellationToken token, bool desktopIcon, bool startMenueIcon)
        {
            setFrontend(path, installMode, phase);

            Installer installer = new Installer();

            InstallationsFehler fehler = await installer.installAsync(path, getProgress(), installMode, phase, token, desktopIcon, startMenueIcon);

            if (fehler != InstallationsFehler.OK)
            {
                ShowError("Installation fehlgeschlagen");
            }

            return fehler;
        }

        public async Task<InstallationsFehler> unInstall(string path, ReleasePhase phase, CancellationToken token)
        {
            InstallMode? installMode = UnInstaller.getInstallModeFromRegistry();

            // The labels are filled before the null check, so a missing registry entry still shows
            // the path and phase.
            setFrontend(path, installMode, phase);

            if (installMode == null)
            {
                return InstallationsFehler.nichtInstalliert;
            }

            UnInstaller unInstaller = new UnInstaller();

            InstallationsFehler fehler = await unInstaller.unInstallAsync(path, getProgress(), installMode.Value, token);

            if (fehler != InstallationsFehler.OK)
            {
                ShowError("Deinstallation fehlgeschlagen");
            }

            return fehler;
        }

        public async Task<InstallationsFehler> update(string path, ReleasePhase phase, CancellationToken token)
        {
            InstallMode? installMode = UnInstaller.getInstallModeFromRegistry();

            setFrontend(path, installMode, phase);

            if (installMode == null)
            {
                return InstallationsFehler.nichtInstalliert;
            }

            Updater updater = new Updater();

            InstallationsFehler fehler = await updater.updateAsync(path, getProgress(), installMode.Value, token);

            // A failed update does not call ShowError, so the caller sees the failure only through
            // this returned value.
            return fehler;
        }

        private void setFrontend(string path, InstallMode? installMode, ReleasePhase phase)
        {
            TargetFolderTextBlock.Text = path;
            // A null mode compares unequal to PerUser, so it falls back to the all-users text.
            InstallModeTextBlock.Text = installMode == InstallMode.PerUser ? "Nur für mich" : "Für alle Benutzer";
            PhaseTextBlock.Text = phase.ToString();
        }


        private Progress<InstallerProgress> getProgress()
        {
            // Each call creates a new Progress, which raises its callback on the synchronization
            // context captured at construction, so the UI elements are set from that context.
            return new Progress<InstallerProgress>(p =>
                {
                    CurrentStepTextBlock.Text = p.Step;

                    // A null field leaves its bar unchanged, and values are clamped to 0 to 100;
                    // for example, a report of 130 sets the bar to 100.
                    if (p.OverallProgress != null)
                        OverallProgressBar.Value = Math.Clamp((double)p.OverallProgress!, 0, 100);

                    if (p.fortschritt != null)
                        FileProgressBar.Value = Math.Clamp((double)p.fortschritt!, 0, 100);

                    if (p.TotalFiles != null && p.CurrentFileIndex != null)
                        FileCounterTextBlock.Text = p.TotalFiles > 0 ? $"{p.CurrentFileIndex} von {p.TotalFiles}" : "";

                    // Step and CurrentFile are assigned even when null, which empties those
                    // labels.
                    CurrentFileTextBlock.Text = p.CurrentFile;
                });
        }

        public void ShowError(string message)
        {
            ErrorTextBlock.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;

            // Both bars are forced to 100 so that a failed run no longer shows partial progress.
            FileProgressBar.Value = 100;
            OverallProgressBar.Value = 100;
        }
    }
}
