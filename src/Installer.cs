/*
 * Downloads a release into a staging folder, checks each file's hash, moves everything into the
 * install folder and registers it with Windows. installAsync drives the sequence:
 * downloadManifest, then downloadDatei and VerifyDownloadedFile per listed file, then moveFile for
 * every file and the manifest, the executable rename, temp cleanup, the uninstall entry and
 * optional shortcuts. The instance fields hold the target folder and progress sink so report can
 * turn per-file percentages into one overall value. The static helpers share Stuff.tempPath as
 * their staging folder and can also be called on their own.
 */
using Microsoft.Win32;
using DravoTix.Views;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DravoTix
{
    internal class Installer
    {
        /// <summary>
        /// Copied from Stuff.tempPath when the instance is created; installAsync uses it to create
        /// and finally delete the staging folder, while the static helpers read Stuff.tempPath
        /// directly.
        /// </summary>
        string tempPath = Stuff.tempPath;
        /// <summary>
        /// Set by installAsync after the manifest download; report does nothing while it is null.
        /// </summary>
        Manifest? manifest = null;
        string installationsVerzeichnis = "";
        /// <summary>
        /// Stored by installAsync so report can reach it from inside the download callback.
        /// </summary>
        IProgress<InstallerProgress>? progress = null;

        /// <summary>
        /// Builds the phase-specific base URL: Stuff.url followed by the phase name as a path
        /// segment.
        /// </summary>
        static string getUrl(ReleasePhase phase)
        {
            return Stuff.url + "/" + phase.ToString();
        }

        /// <summary>
        /// One client shared by all downloads; gzip, deflate or Brotli responses are unpacked
        /// transparently.
        /// </summary>
        private static HttpClient _httpClient = CreateHttpClient();
        /// <summary>
        /// Subkey under HKLM or HKCU, chosen by install mode, where Windows lists installed apps.
        /// </summary>
        public static string UninstallRegistryKeyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorreTec";

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip
                    | DecompressionMethods.Deflate
                    | DecompressionMethods.Brotli
            })
            {
                // A timeout surfaces as an OperationCanceledException while the caller's token is
                // not cancelled, so downloadDatei reports it as an ordinary failure.
                Timeout = TimeSpan.FromMinutes(10)
            };
        }

        /// <summary>
        /// Returns OK or the first failure: every download or hash failure maps to keinInternet,
        /// every file-system or registry failure to keineSchreibrechte. Cancelling the token
        /// propagates as an exception, not a result.
        /// </summary>
        public async Task<InstallationsFehler> installAsync(
            string installationsVerzeichnis,
            IProgress<InstallerProgress> progress,
            InstallMode installMode,
            ReleasePhase phase,
            CancellationToken cancellationToken,
            bool desktopIcon,
            bool startMenueIcon)
        {
            // Stored before any download starts because report reads both fields from the progress
            // callback.
            this.progress = progress;
            this.installationsVerzeichnis = installationsVerzeichnis;

            progress.Report(new InstallerProgress
            {
                Step = "Installationsverzeichnis wird vorbereitet",
                OverallProgress = 5
            });
            Console.WriteLine("Installationsverzeichnis erzeugen: " + installationsVerzeichnis);
            // Only the parent folders are created here; moveFile later creates each target's own
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(installationsVerzeichnis)!);
            Console.WriteLine("Temp-Verzeichnis erzeugen: " + tempPath);
            Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);

            progress.Report(new InstallerProgress
            {
                Step = "Die aktuelle Dateiliste wird geladen.",
                OverallProgress = 10
            });
            // Progress 5 and 10 come before this; downloads then fill the 10 to 90 range through
            // report, and installing reports 95.
            manifest = await downloadManifest(phase, cancellationToken);

            // An unreachable server, an unreadable manifest and one whose entries readManifestFile
            // filtered out are all treated alike.
            if (manifest == null || manifest.files.Count == 0)
            {
                return InstallationsFehler.keinInternet;
            }

            for (int i = 0; i < manifest.files.Count; i++)
            {
                Datei file = manifest.files[i];
                // The callback only runs while downloadDatei is awaited, so i still holds this
                // iteration's index when report uses it.
                bool ok = await downloadDatei(phase, fortschritt => report(i, fortschritt), file.path, cancellationToken);

                if (!ok)
                {
                    return InstallationsFehler.keinInternet;
                }

                // A hash mismatch stops the install before anything has been moved into the target
                // folder.
                if (!await VerifyDownloadedFile(file, cancellationToken))
                {
                    return InstallationsFehler.keinInternet;
                }
            }

            progress.Report(new InstallerProgress
            {
                Step = "Dateien werden installiert",
                OverallProgress = 95
            });

            // Moving starts only after every download passed its hash check, so a failed download
            // leaves the install folder untouched; a failure midway through moving can leave it
            // partly updated.
            foreach (Datei file in manifest.files)
            {
                if (!moveFile(file.path, installationsVerzeichnis))
                {
                    return InstallationsFehler.keineSchreibrechte;
                }
            }

            // The manifest is moved too, so the installed folder carries the file list it was
            // built from.
            if (!moveFile(Manifest.dateiName, installationsVerzeichnis))
            {
                return InstallationsFehler.keineSchreibrechte;
            }

            try
            {
                // The new executable arrives as DorreTec2.exe and replaces DorreTec.exe here; the
                // registry entry and shortcuts below point at DorreTec.exe, so this must come
                // first.
                File.Move(
                    Path.Combine(installationsVerzeichnis, "DorreTec2.exe"),
                    Path.Combine(installationsVerzeichnis, "DorreTec.exe"),
                    true);
            }
            catch (Exception)
            {
                return InstallationsFehler.keineSchreibrechte;
            }

            // Removes the staging folder and everything still in it, including files not listed in
            // the manifest.
            Directory.Delete(tempPath, true);

            // Called with update false, so the full uninstall entry is written, not just the
            // version.
            if (!RegisterInWindowsApps(installMode, phase, installationsVerzeichnis, false))
            {
                return InstallationsFehler.keineSchreibrechte;
            }

            // Shortcut results are ignored; a missing shortcut does not fail the install.
            if (desktopIcon)
            {
                CreateDesktopShortcut(installMode, installationsVerzeichnis);
            }

            if (startMenueIcon)
            {
                CreateStartMenuShortcut(installMode, installationsVerzeichnis);
            }

            return InstallationsFehler.OK;
        }

        /// <summary>
        /// Probes writability by creating the folder and writing then deleting a file; any
        /// exception, such as missing rights or an invalid path, yields false.
        /// </summary>
        public static bool HasWriteAccessToInstallDirectory(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
            {
                return false;
            }

            try
            {
                var normalizedPath = Path.GetFullPath(installDirectory);
                Directory.CreateDirectory(normalizedPath);

                // The GUID makes the name unique so a leftover or parallel probe cannot collide.
                var testFilePath = Path.Combine(normalizedPath, $".write-test-{Guid.NewGuid():N}.tmp");
                File.WriteAllText(testFilePath, "test");
                File.Delete(testFilePath);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With update true only DisplayVersion is rewritten and the rest of an existing entry is
        /// kept; with false every value is written. Any exception, such as missing rights on HKLM,
        /// returns false.
        /// </summary>
        public static bool RegisterInWindowsApps(
            InstallMode installMode,
            ReleasePhase phase,
            string installDirectory,
            bool update)
        {
            try
            {
                installDirectory = Path.GetFullPath(installDirectory);
                var exePath = Path.Combine(installDirectory, "DorreTec.exe");
                // Both paths are quoted so spaces in the install folder survive; Windows runs this
                // command when the user uninstalls.
                var uninstallCommand = $"\"{exePath}\" --uninstall --target \"{installDirectory}\"";
                using var hive = installMode == InstallMode.PerMachine
                    ? Registry.LocalMachine
                    : Registry.CurrentUser;

                // Opens the key writable, creating it if it does not exist yet.
                using var uninstallKey = hive.CreateSubKey(UninstallRegistryKeyName, true);

                // The version is read from Stuff.executeExeName in the install folder, so that
                // file must already be in place.
                uninstallKey!.SetValue(
                    "DisplayVersion",
                    Stuff.getVersion(Path.Combine(installDirectory, Stuff.executeExeName)),
                    RegistryValueKind.String);
                if (!update)
                {
                    uninstallKey.SetValue(
                        "DisplayName",
                        "DorreTec" + ((phase==ReleasePhase.Produktion)?"":$" {phase}"),
                        RegistryValueKind.String);
                    uninstallKey.SetValue(
                        "Publisher",
                        "FENNETO GmbH & Co. KG",
                        RegistryValueKind.String);
                    uninstallKey.SetValue(
                        "InstallLocation",
                        installDirectory,
                        RegistryValueKind.String);
                    uninstallKey.SetValue(
                        "UninstallString",
                        uninstallCommand,
                        RegistryValueKind.String);
                    uninstallKey.SetValue(
                        "QuietUninstallString",
                        uninstallCommand,
                        RegistryValueKind.String);
                    uninstallKey.SetValue(
                        "DisplayIcon",
                        Path.Combine(installDirectory, "DorreTec.exe"),
                        RegistryValueKind.String);
                    // Windows expects the size in KB as a DWORD, so the long total is clamped into
                    // int range first.
                    uninstallKey.SetValue(
                        "EstimatedSize",
                        ToRegistryDword(GetInstallationsgroesseInKb(installDirectory)),
                        RegistryValueKind.DWord);
                    // Hides the Modify and Repair buttons in the Windows app list.
                    uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false if DorreTec.exe is not installed yet or creating the shortcut throws;
        /// per-machine installs use the all-users desktop.
        /// </summary>
        public static bool CreateDesktopShortcut(InstallMode installMode, string installDirectory)
        {
            try
            {
                installDirectory = Path.GetFullPath(installDirectory);
                var targetPath = Path.Combine(installDirectory, "DorreTec.exe");

                if (!File.Exists(targetPath))
                {
                    return false;
                }

                var desktopPath = installMode == InstallMode.PerMachine
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shortcutPath = Path.Combine(desktopPath, "DorreTec.lnk");

                CreateShortcut(shortcutPath, targetPath, Path.GetDirectoryName(targetPath)!);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CreateStartMenuShortcut(InstallMode installMode, string installDirectory)
        {
            try
            {
                installDirectory = Path.GetFullPath(installDirectory);
                var targetPath = Path.Combine(installDirectory, "DorreTec.exe");

                if (!File.Exists(targetPath))
                {
                    return false;
                }

                // Per-machine installs use the all-users Programs folder; the shortcut goes into a
                // DorreTec subfolder, created first because saving needs it to exist.
                var programsPath = installMode == InstallMode.PerMachine
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                    : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                var startMenuDirectory = Path.Combine(programsPath, "DorreTec");
                var shortcutPath = Path.Combine(startMenuDirectory, "DorreTec.lnk");

                Directory.CreateDirectory(startMenuDirectory);
                CreateShortcut(shortcutPath, targetPath, Path.GetDirectoryName(targetPath)!);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves one staged file to the same relative path in the install folder. Returns false
        /// without touching anything if either resolved path leaves its base folder, as a manifest
        /// path like ..\x would, or if the staged file is missing; any I/O exception also yields
        /// false.
        /// </summary>
        public static bool moveFile(string path, string installationsVerzeichnis)
        {
            try
            {
                string source = Path.Combine(Stuff.tempPath, path);
                string target = Path.Combine(installationsVerzeichnis, path);

                if (!IsInsideFolder(Stuff.tempPath, source) || !IsInsideFolder(installationsVerzeichnis, target))
                {
                    return false;
                }

                if (!File.Exists(source))
                {
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                // File.Move without the overwrite flag throws if the target exists, so an old copy
                // is deleted first.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                File.Move(source, target);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps file index datei and its percent fortschritt onto the 10 to 90 band. Example: 4
        /// files, datei 1 at 50 percent gives (1 + 0.5) / 4 = 0.375, so 10 + 80 × 0.375 = 40.
        /// </summary>
        private void report(int datei, int fortschritt)
        {
            if (manifest == null)
            {
                return;
            }

            int total = manifest.files.Count;
            double dateiAnteil = (datei + fortschritt / 100.0) / total;
            int gesamt = (int)Math.Round(10 + 80 * dateiAnteil);

            progress?.Report(new InstallerProgress
            {
                Step = "Dateien werden heruntergeladen...",
                OverallProgress = gesamt,
                CurrentFile = manifest.files[datei].path,
                fortschritt = fortschritt,
                CurrentFileIndex = datei,
                TotalFiles = total
            });
        }

        /// <summary>
        /// Every remote file is fetched as a zip with the same name plus .zip.
        /// </summary>
        public static string getZipRemotePath(string path) => path + ".zip";

        /// <summary>
        /// Fetches path.zip from the phase folder into the staging folder, extracts it there and
        /// deletes the zip. report gets 0, then a percent per chunk when the length is known, then
        /// 100. Returns false on a non-200 status, a path outside the staging folder or any error;
        /// only cancellation via the caller's token is rethrown.
        /// </summary>
        public static async Task<bool> downloadDatei(
    ReleasePhase phase,
    Action<int>? report,
    string path,
    CancellationToken cancellationToken)
        {
            try
            {
                report?.Invoke(0);

                string ziel = Path.Combine(Stuff.tempPath, path);
                string zipZiel = ziel + ".zip";

                // Checking the zip path also covers the extracted file, since both lie in the same
                // folder.
                if (!IsInsideFolder(Stuff.tempPath, zipZiel))
                    return false;

                string url = getZipRemotePath(getUrl(phase) + "/" + path);

                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);

                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // in chunks rather than buffered in memory.
                using var response = await _httpClient.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                // Any status other than 200, including other success codes, counts as failure.
                if (response.StatusCode != HttpStatusCode.OK)
                    return false;

                long? totalBytes = response.Content.Headers.ContentLength;

                Console.WriteLine(
                    $"Manifest heruntergeladen: {totalBytes} Bytes");

                await using Stream sourceStream =
                    await response.Content.ReadAsStreamAsync(cancellationToken);

                await using Stream destinationStream =
                    new FileStream(
                        zipZiel,
                        FileMode.Create,
                        FileAccess. Write,
                        FileShare.None,
                        1024 * 128,
                        FileOptions.Asynchronous |
                        FileOptions.SequentialScan);

                long totalRead = 0;
                byte[] buffer = new byte[128 * 1024];

                int read;
                while ((read = await sourceStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destinationStream.WriteAsync(
                        buffer.AsMemory(0, read),
                        cancellationToken);

                    totalRead += read;

                    // Without a Content-Length only 0 and 100 are reported. Example: 300 KiB of
                    // 1200 KiB read gives 307200 × 100 / 1228800 = 25.
                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        report?.Invoke(
                            (int)((totalRead * 100) / totalBytes.Value));
                    }
                }

                // The file was opened with FileShare.None, so it must be closed before ZipFile can
                // open the archive.
                destinationStream.Close();
                report?.Invoke(100);

                // alte Datei löschen
                if (File.Exists(ziel))
                    File.Delete(ziel);

                // Entries are extracted relative to the staging root, not the file's subfolder, so
                // the archive's entry paths decide where the file lands; overwriteFiles replaces
                // stale copies.
                ZipFile.ExtractToDirectory(
                    zipZiel,
                    Stuff.tempPath,
                    overwriteFiles: true);

                Console.WriteLine("ZIP entpackt");

                // ZIP löschen
                File.Delete(zipZiel);

                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                return false;
            }
        }

        /// <summary>
        /// Recomputes the staged file's hash with Stuff.getHash and compares it with the manifest's
        /// sha256 ignoring letter case; a missing file or one outside the staging folder fails.
        /// </summary>
        public static async Task<bool> VerifyDownloadedFile(Datei datei, CancellationToken cancellationToken)
        {
            string path = Path.Combine(Stuff.tempPath, datei.path);

            if (!IsInsideFolder(Stuff.tempPath, path) || !File.Exists(path))
            {
                return false;
            }

            string hash = await Stuff.getHash(path, cancellationToken);

            if (!string.Equals(hash, datei.sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The manifest uses the same zip download as every other file, without progress, and is
        /// then read back from the staging folder.
        /// </summary>
        public static async Task<Manifest?> downloadManifest(ReleasePhase phase, CancellationToken cancellationToken)
        {
            if (!await downloadDatei(phase, null, Manifest.dateiName, cancellationToken))
            {
                return null;
            }

            return readManifestFile(Stuff.tempPath);
        }

        /// <summary>
        /// path is the folder holding the manifest, not the file itself. Returns null when the file
        /// is absent or deserializes to null.
        /// </summary>
        public static Manifest? readManifestFile(string path)
        {
            if (!File.Exists(Path.Combine(path, Manifest.dateiName)))
            {
                return null;
            }

            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(path, Manifest.dateiName)));
            if (manifest == null)
            {
                return null;
            }

            Console.WriteLine($"Manifest gelesen: {manifest.files.Count} Dateien");
            // Iterates a copy because entries are removed from the list itself; entries lacking
            // path or sha256, or with version 0, are dropped so later steps never see them.
            foreach (var file in manifest.files.ToList())
            {
                if (string.IsNullOrWhiteSpace(file.path) || file.version == 0 || string.IsNullOrWhiteSpace(file.sha256))
                {
                    manifest.files.Remove(file);
                }
            }
            return manifest;
        }

        /// <summary>
        /// Sums file sizes under the folder recursively, skipping files whose size cannot be read,
        /// and truncates to whole KB: 1,500,000 bytes gives 1464.
        /// </summary>
        private static long GetInstallationsgroesseInKb(string installDirectory)
        {
            if (!Directory.Exists(installDirectory))
            {
                return 0;
            }

            long bytes = 0;

            foreach (var file in Directory.EnumerateFiles(installDirectory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    bytes += new FileInfo(file).Length;
                }
                catch
                {
                }
            }

            return Math.Max(0, bytes / 1024);
        }

        /// <summary>
        /// Resolves both paths, so .. segments collapse, then does a case-insensitive prefix match;
        /// an empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string fullPath)
        {
            try
            {
                string basis = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                // The trailing separator keeps a sibling such as C:\Temp2 from matching base
                // C:\Temp; it also means the base folder itself does not count as inside.
                if (!basis.EndsWith(Path.DirectorySeparatorChar) && !basis.EndsWith(Path.AltDirectorySeparatorChar))
                {
                    basis += Path.DirectorySeparatorChar;
                }

                return Path.GetFullPath(fullPath).StartsWith(basis, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Values above int.MaxValue become int.MaxValue and negatives become 0.
        /// </summary>
        private static int ToRegistryDword(long value)
        {
            return (int)Math.Clamp(value, 0, int.MaxValue);
        }

        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object via late binding; exceptions
        /// propagate to the callers, which turn them into false.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory)
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("WScript.Shell ist nicht verfuegbar.");
            dynamic shell = Activator.CreateInstance(shellType)
                ?? throw new InvalidOperationException("Die COM-Instanz fuer WScript.Shell konnte nicht erstellt werden.");

            try
            {
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = workingDirectory;
                shortcut.IconLocation = targetPath;
                shortcut.Save();
            }
            finally
            {
                // Releases the COM shell object even when saving the shortcut failed.
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
