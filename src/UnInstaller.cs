/*
 * Removes an installation from the directory that holds the running program. It checks the path
 * and write access, deletes every file except the running executable, and removes empty folders
 * deepest first. It then deletes the uninstall registry key and the desktop and Start menu
 * shortcuts for the chosen install mode. Progress goes to the caller as InstallerProgress reports
 * with an overall percentage from 5 to 100. getInstallModeFromRegistry picks the mode to pass by
 * looking for the uninstall key in the machine hive, then the user hive, and createBat starts a
 * hidden shell that later removes the whole directory.
 */
using Microsoft.Win32;
using DravoTix.Views;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DravoTix
{
    internal class UnInstaller
    {
        /// <summary>
        /// The machine hive is checked first, so when both hives hold the key the result is
        /// PerMachine; null means neither hive has it.
        /// </summary>
        public static InstallMode? getInstallModeFromRegistry()
        {
            if (RegistryKeyExists(Registry.LocalMachine, Installer.UninstallRegistryKeyName))
                return InstallMode.PerMachine;
            if (RegistryKeyExists(Registry.CurrentUser, Installer.UninstallRegistryKeyName))
                return InstallMode.PerUser;
            return null;
        }

        /// <summary>
        /// Returns ungueltigesVerzeichnis unless the normalized path matches the running program's
        /// directory, ignoring case. Returns keineSchreibrechte without write access, and Unbekannt
        /// for any other failure. A cancelled token throws OperationCanceledException out to the
        /// caller instead of returning a code.
        /// </summary>
        public async Task<InstallationsFehler> unInstallAsync(string path, IProgress<InstallerProgress> progress, InstallMode installMode, CancellationToken cancellationToken)
        {
            try
            {
                path = Stuff.normalizePath(path);
                var installationsVerzeichnis = Stuff.getMyDirectory();
                if (!string.Equals(path, installationsVerzeichnis, StringComparison.OrdinalIgnoreCase))
                    return InstallationsFehler.ungueltigesVerzeichnis;

                if (!Directory.Exists(installationsVerzeichnis))
                    return InstallationsFehler.ungueltigesVerzeichnis;

                // Yields once, so the caller gets the task back before the synchronous file work
                // starts.
                await Task.Yield();
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report(new InstallerProgress
                {
                    Step = "Deinstallation wird vorbereitet",
                    OverallProgress = 5
                });
                if (!Installer.HasWriteAccessToInstallDirectory(installationsVerzeichnis))
                    return InstallationsFehler.keineSchreibrechte;
                // Full path of the running executable, used only to keep it out of the delete
                // list, since Windows holds that file open while the process runs.
                var uninstallerPath = Path.GetFullPath(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty);

                var filesToDelete = Directory.EnumerateFiles(installationsVerzeichnis, "*", SearchOption.AllDirectories)
                                             .Where(filePath => !string.Equals(filePath, uninstallerPath, StringComparison.OrdinalIgnoreCase))
                                             .ToList();
                // Sorted longest path first: a subdirectory's path is always longer than its
                // parent's, so children come before their parents, e.g. a\b\c before a\b.
                var directoriesToDelete = Directory.EnumerateDirectories(installationsVerzeichnis, "*", SearchOption.AllDirectories)
                                                   .OrderByDescending(directoryPath => directoryPath.Length)
                                                   .ToList();
                var totalFiles = filesToDelete.Count;
                // With no files the bar jumps straight to 90, because the loop below adds nothing.
                progress.Report(new InstallerProgress
                {
                    Step = "Dateien werden entfernt",
                    OverallProgress = totalFiles == 0 ? 90 : 10,
                    TotalFiles = totalFiles
                });

                for (var i = 0; i < filesToDelete.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var filePath = filesToDelete[i];
                    // Clears read-only and similar attributes so File.Delete does not fail on
                    // them.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    // Files fill the 10–90 band. With 4 files, the first (i = 0) gives 10 +
                    // round(0.25 × 80) = 30 and the last gives 90. Max(1, …) only guards the
                    // division.
                    progress.Report(new InstallerProgress
                    {
                        Step = "Dateien werden entfernt",
                        CurrentFile = Path.GetRelativePath(installationsVerzeichnis, filePath),
                        OverallProgress = 10 + (int)Math.Round((i + 1d) / Math.Max(1, totalFiles) * 80d),
                        fortschritt = 100,
                        CurrentFileIndex = i + 1,
                        TotalFiles = totalFiles
                    });
                    // Yields after each file, so progress reports and cancellation are handled
                    // between deletions.
                    await Task.Yield();
                }

                progress.Report(new InstallerProgress
                {
                    Step = "Ordner werden aufgeraeumt",
                    OverallProgress = 92
                });


                foreach (var directoryPath in directoriesToDelete)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only empty folders are removed, and not recursively. The folder holding the
                    // running executable stays, because that file is still in it.
                    if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
                        Directory.Delete(directoryPath, false);
                }

                progress.Report(new InstallerProgress
                {
                    Step = "Windows-Eintrag wird entfernt",
                    OverallProgress = 96
                });
                // The result is ignored: failures here and in the two shortcut removals are
                // swallowed and do not change the returned code.
                RemoveWindowsAppRegistration(installMode);


                progress.Report(new InstallerProgress
                {
                    Step = "Desktop Icon wird entfernt",
                    OverallProgress = 96
                });
                RemoveDesktopShortcut(installMode);

                progress.Report(new InstallerProgress
                {
                    Step = "Startmenü Eintrag wird entfernt",
                    OverallProgress =96
                });
                RemoveStartMenuShortcut(installMode);
                progress.Report(new InstallerProgress
                {
                    Step = "Deinstallation abgeschlossen",
                    OverallProgress = 100
                });
                return InstallationsFehler.OK;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Reached for any exception except an OperationCanceledException while the token
                // is cancelled; that case fails the filter and propagates.
                return InstallationsFehler.Unbekannt;
            }

        }

        /// <summary>
        /// Starts cmd with delayed expansion (/v:on), so !INSTALL_DIR! is read from the child's
        /// environment when the command runs and the path stays out of the command text. Pinging
        /// localhost three times gives a pause of about two seconds before rmdir /s /q quietly
        /// deletes the tree. The process is not awaited.
        /// </summary>
        public static void createBat(string installationsVerzeichnis)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/v:on /c ping 127.0.0.1 -n 3 > nul && rmdir /s /q \"!INSTALL_DIR!\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.Environment["INSTALL_DIR"] = installationsVerzeichnis ?? string.Empty;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Deletes the uninstall key tree from the hive that matches installMode. Passing false
        /// means a missing key raises no error; any exception yields false.
        /// </summary>
        private static bool RemoveWindowsAppRegistration(InstallMode installMode)
        {
            try
            {
                using var uninstallRootKey = installMode == InstallMode.PerMachine ? Registry.LocalMachine : Registry.CurrentUser;
                uninstallRootKey.DeleteSubKeyTree(Installer.UninstallRegistryKeyName, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes DorreTec.lnk from the all-users desktop for PerMachine, otherwise from the
        /// current user's desktop. A missing file still counts as success; only an exception gives
        /// false.
        /// </summary>
        public static bool RemoveDesktopShortcut(InstallMode installMode)
        {
            try
            {
                var desktopDirectory = installMode == InstallMode.PerMachine
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shortcutPath = Path.Combine(desktopDirectory, "DorreTec.lnk");
                if (File.Exists(shortcutPath))
                    File.Delete(shortcutPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the shortcut inside the DorreTec Start menu programs folder, then removes that
        /// folder only if nothing else is left in it.
        /// </summary>
        public static bool RemoveStartMenuShortcut(InstallMode installMode)
        {
            try
            {
                var programsDirectory = installMode == InstallMode.PerMachine
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                    : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                var shortcutDirectory = Path.Combine(programsDirectory, "DorreTec");
                var shortcutPath = Path.Combine(shortcutDirectory, "DorreTec.lnk");
                if (File.Exists(shortcutPath))
                    File.Delete(shortcutPath);
                if (Directory.Exists(shortcutDirectory) && !Directory.EnumerateFileSystemEntries(shortcutDirectory).Any())
                    Directory.Delete(shortcutDirectory, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool RegistryKeyExists(RegistryKey baseKey, string subKeyPath)
        {
            // Opened read-only and disposed at once, since only existence matters.
            using var key = baseKey.OpenSubKey(subKeyPath, false);
            return key != null;
        }
    }
}
