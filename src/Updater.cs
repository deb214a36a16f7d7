/*
 * Brings an installation up to date against the server manifest of the same phase. It reads the
 * local manifest, downloads the server one, and collects each server file whose path is missing
 * locally or whose version differs. Those files are downloaded and verified one by one, with
 * progress in the 10–90 band, then moved into the install directory, followed by the manifest.
 * Finally the temp folder is deleted and the Windows Apps entry is rewritten. Download and verify
 * failures return keinInternet; move and registration failures return keineSchreibrechte.
 */
using DravoTix.Views;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DravoTix
{
    internal class Updater
    {
        public async Task<InstallationsFehler> updateAsync(string installationsVerzeichnis, IProgress<InstallerProgress> progress, InstallMode installMode, CancellationToken cancellationToken)
        {
            progress.Report(new InstallerProgress
            {
                Step = "Es wird nach Updates gesucht ...",
                OverallProgress = 10
            });
            var manifest = Installer.readManifestFile(installationsVerzeichnis);
            if (manifest == null) return InstallationsFehler.ungueltigesVerzeichnis;
            var manifestServer = await Installer.downloadManifest(manifest.phase, cancellationToken);
            if (manifestServer == null)
                return InstallationsFehler.keinInternet;
            List<Datei> dateien = [];
            foreach (var item in manifestServer.files)
            {
                // upload is set on the server manifest's own entries. It is true by default and
                // false only when a local entry has the same path and the same version; a version
                // mismatch breaks out with upload still true.
                item.upload = true;
                foreach (var lokaleDatei in manifest.files)
                {
                    if (lokaleDatei.path == item.path)
                    {
                        if (lokaleDatei.version != item.version)
                            break;
                        item.upload = false;
                        break;
                    }
                }
                if (item.upload)
                    dateien.Add(item);
            }
            // Nothing to fetch, so the temp folder is removed and the update counts as done.
            if (dateien.Count == 0)
            {
                Directory.Delete(Stuff.tempPath, true);
                return InstallationsFehler.OK;
            }

            if (!Installer.HasWriteAccessToInstallDirectory(installationsVerzeichnis))
                return InstallationsFehler.keineSchreibrechte;

            int datei = 0;
            var ges = dateien.Count;
            foreach (var item in dateien)
            {
                datei++;
                if (!await Installer.downloadDatei(manifest.phase,
                    fortschritt =>
                    {
                        // The lambda captures the variable datei and reads it when the callback
                        // runs. Because downloads are awaited one at a time, it holds the current
                        // file's number.
                        this.report(dateien.Count, datei, fortschritt, item.path, progress);
                    }
                , item.path, cancellationToken))
                    return InstallationsFehler.keinInternet;
                // Logs only the first three and the last four files, e.g. with 10 files the
                // numbers 1–3 and 7–10.
                if (datei < 4 || (datei > ges - 4))
                    Console.WriteLine($"Datei {datei}/{ges} heruntergeladen: {item.path}");
                if (!await Installer.VerifyDownloadedFile(item, cancellationToken))
                    return InstallationsFehler.keinInternet;
            }

            progress.Report(new InstallerProgress
            {
                Step = "Dateien werden installiert",
                OverallProgress = 95
            });
            foreach (var item in dateien)
            {
                if (!Installer.moveFile(item.path, installationsVerzeichnis))
                    return InstallationsFehler.keineSchreibrechte;
            }
            // The manifest is moved after every file, so an early return on a failed file move
            // leaves the previous manifest in place.
            if (!Installer.moveFile(Manifest.dateiName, installationsVerzeichnis))
                return InstallationsFehler.keineSchreibrechte;
            Directory.Delete(Stuff.tempPath, true);
            if (!Installer.RegisterInWindowsApps(installMode, manifest.phase, installationsVerzeichnis, true))
                return InstallationsFehler.keineSchreibrechte;
            Console.WriteLine("Update abgeschlossen. Neue Version: " + manifestServer.appVersion);
            return InstallationsFehler.OK;
        }
        private void report(int totalFiles, int datei, int fortschritt, string path, IProgress<InstallerProgress> progress)
        {
            // Completed files plus the current file's fraction, over the total. With 4 files, file
            // 2 at 50 % gives (1 + 0.5) / 4 = 0.375, so overall 10 + 30 = 40.
            var anteil = ((datei - 1) + fortschritt / 100.0) / totalFiles;
            progress.Report(new InstallerProgress
            {
                Step = "Dateien werden heruntergeladen...",
                OverallProgress = (int)Math.Round(10 + (80.0 * anteil)),
                CurrentFile = path,
                fortschritt = fortschritt,
                CurrentFileIndex = datei,
                TotalFiles = totalFiles
            });
        }
    }
}
