/*
 * Holds process-wide settings in static fields: the update URL, a per-process temp folder, signing
 * and release paths, the install type and the release phase. It also offers helpers for paths,
 * hashing, file versions and running external commands. init fills and normalises the signing and
 * release paths, so it has to run before any code that uses them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DravoTix
{
    class Stuff
    {
        public static string url = "https://updates.example/update";
        /// <summary>
        /// Joins the system temp folder, a fixed subfolder and a 32-digit GUID without hyphens. The
        /// folder is not created here.
        /// </summary>
        public static string tempPath = Path.Combine(
    Path.GetTempPath(),
    "DravoTix",
    Guid.NewGuid().ToString("N")
);


        //relative Pfade existieren nur zu Entwicklungszwecken
        public static string artifactSigningPath = "";
        public static string artifactSigningJSONPath = "";
        public static string releasePath = "";
        public static string includePath = "";
        public static string signtoolPath = "";
        /// <summary>
        /// Read by the MainWindow constructor to preselect update or existing-customer behaviour.
        /// </summary>
        public static InstallType installType = new InstallType(_InstallType.Install);

        /// <summary>
        /// Fills in the signing and release paths for known machines and returns true only if all
        /// five exist. On other machines the empty paths stay empty, which fails the file checks.
        /// </summary>
        public static bool init()
        {
            if (Environment.MachineName == "DEV-LAPTOP")
            { // Laptop
                artifactSigningPath = @"C:\Users\devuser1\AppData\Local\Microsoft\MicrosoftArtifactSigningClientTools\Azure.CodeSigning.Dlib.dll";
                artifactSigningJSONPath = @"C:\Users\devuser1\source\repos\DorreTecDesktop-Installer\CodeSigning.json";
                releasePath = @"C:\Users\devuser1\Visual Studio\DorreTec\DorreTecDesktop\DorreTecDesktop\bin\Release\net10.0-windows7.0\publish\win-x86";
                // This path is relative, so after normalizePath it depends on the current working
                // directory. For example, from C:\a\b\c\d\e it resolves to C:\a\Include.
                includePath = @"..\..\..\..\Include";
                signtoolPath = @"C:\Program Files (x86)\Windows Kits\10\bin\10.0.26100.0\x64\signtool.exe";
            }
            else if (Environment.MachineName == "OFFICEPC")
            { // Office-PC
                artifactSigningPath = @"C:\Users\devuser2\AppData\Local\Microsoft\MicrosoftArtifactSigningClientTools\Azure.CodeSigning.Dlib.dll";
                artifactSigningJSONPath = @"C:\Users\devuser2\source\repos\dev-repo\DorreTec Installer\CodeSigning.json";
                releasePath = @"C:\Users\devuser2\source\repos\dev-repo\DorreTec20\DorreTecDesktop\DorreTecDesktop\bin\Release\net10.0-windows7.0\publish\win-x86";
                includePath = @"..\..\..\..\Include";
                signtoolPath = @"C:\Program Files (x86)\Windows Kits\10\bin\10.0.26100.0\x64\signtool.exe";
            }

            // Every path is made absolute and loses its trailing separators, so later Path.Combine
            // calls and comparisons see one form; an empty path stays empty.
            artifactSigningPath = normalizePath(artifactSigningPath);
            artifactSigningJSONPath = normalizePath(artifactSigningJSONPath);
            releasePath = normalizePath(releasePath);
            includePath = normalizePath(includePath);
            signtoolPath = normalizePath(signtoolPath);

            if (!Path.Exists(artifactSigningPath))
            {
                return false;
            }
            if (!Path.Exists(artifactSigningJSONPath))
            {
                return false;
            }
            if (!Directory.Exists(releasePath))
            {
                return false;
            }
            if (!Directory.Exists(includePath))
            {
                return false;
            }
            if (!Path.Exists(signtoolPath))
            {
                return false;
            }
            return true;
        }

        public enum PfadTypen
        {
            artifactSigningPath,
            artifactSigningJSONPath,
            releasePath,
            includePath,
        }

        /// <summary>
        /// Returns the folder that holds the running executable, normalised. Any failure, including
        /// having no known executable path, gives an empty string through normalizePath's catch.
        /// </summary>
        public static string getMyDirectory()
        {
            try
            {
                string? path = Path.GetDirectoryName(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "");
                return normalizePath(path!);
            }
            catch { return ""; }
        }

        /// <summary>
        /// entfernt alle überflüssigen Zeichen -> \..\
        /// </summary>
        public static string normalizePath(string path)
        {
            try
            {
                // Trailing separators are trimmed, so C:\x\ becomes C:\x. An empty or invalid path
                // throws inside and comes back as an empty string.
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters; the token can
        /// stop hashing partway through the file.
        /// </summary>
        public static async Task<string> getHash(string filePath, CancellationToken cancellationToken = default)
        {
            using var stream = File.OpenRead(filePath);
            var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        public static string getVersion(string path)
        {
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? "0.0.0";
            string[] versionParts = version.Split('.');
            if (versionParts.Length >= 3)
            {
                return $"{versionParts[0]}.{versionParts[1]}.{versionParts[2]}";
            }
            return "0.0.0";
        }

        public static ReleasePhase phase = ReleasePhase.Produktion;

        public static string executeExeName = "DorreTec Execute.exe";

        /// <summary>
        /// Runs the command without a window and with both output streams redirected, then waits
        /// for it to finish. It echoes the output and any error text to the console, and returns
        /// the exit code with standard output only.
        /// </summary>
        public static (int exitCode, string output) ExecuteCommand(string command, string arguments)
        {
            using var process = new Process();
            process.StartInfo.FileName = command;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Standard error is read in the background while standard output is read to the end,
            // so a process that fills the error pipe first cannot block here.
            Task<string> errorTask = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            // Result blocks until the error stream has been read to its end.
            string errorOutput = errorTask.Result;
            process.WaitForExit();
            System.Console.WriteLine(output);
            if (!string.IsNullOrEmpty(errorOutput))
            {
                System.Console.WriteLine("Fehlerausgabe:");
                System.Console.WriteLine(errorOutput);
            }
            return (process.ExitCode, output);
        }


        /// <summary>
        /// Datei.needSign compares lower-cased file extensions against this list.
        /// </summary>
        public static string[] signDateiendungen = { ".exe", ".dll", ".ocx", ".msi", ".cab", ".cat", ".appx", ".msix" };
    }
}
