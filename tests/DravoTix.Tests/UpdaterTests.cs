/*
 * Checks Updater against a TestServer after a per-user install made by installieren. An update
 * must fetch only entries that are new or whose version rose, taking the phase from the installed
 * manifest. When nothing changed it must leave no temp folder, and it must turn down a folder
 * without an installation before making any request.
 */
using DravoTix.Views;

namespace DravoTix.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Clearing anfragen after the install leaves only the update's requests to assert on.
    /// </summary>
    static async Task<(string ziel, Datei[] dateien)> installieren(TestServer server, ReleasePhase phase)
    {
        var dateien = server.release(phase);
        string ziel = server.ordner("install");
        Assert.Equal(InstallationsFehler.OK, await new Installer().installAsync(ziel, new Progress<InstallerProgress>(), InstallMode.PerUser, phase, CancellationToken.None, false, false));
        server.anfragen.Clear();
        return (ziel, dateien);
    }

    static Task<InstallationsFehler> update(string ziel)
    {
        // There is no phase argument; Updater has to find the phase in the installed manifest.
        return new Updater().updateAsync(ziel, new Progress<InstallerProgress>(), InstallMode.PerUser, CancellationToken.None);
    }

    [Fact]
    public async Task Update_LaedtNurGeaenderteUndNeueDateien()
    {
        using var server = new TestServer();
        var (ziel, dateien) = await installieren(server, ReleasePhase.Produktion);
        // Setup and lib/Daten.dll keep their old entries, the application moves to version 2 and
        // lib/Neu.dll is added; republishing overwrites both the manifest zip and the application
        // zip.
        server.manifest(ReleasePhase.Produktion,
            dateien[0],
            server.datei(ReleasePhase.Produktion, Stuff.executeExeName, 2, "Anwendung 2"),
            dateien[2],
            server.datei(ReleasePhase.Produktion, "lib/Neu.dll", 1, "Neu 1"));

        Assert.Equal(InstallationsFehler.OK, await update(ziel));

        Assert.Equal("Anwendung 2", File.ReadAllText(Path.Combine(ziel, Stuff.executeExeName)));
        Assert.Equal("Neu 1", File.ReadAllText(Path.Combine(ziel, "lib/Neu.dll")));
        Assert.Equal(4, Installer.readManifestFile(ziel)!.files.Count);
        // Entries whose version did not change must not be requested again.
        Assert.DoesNotContain("/Produktion/lib/Daten.dll.zip", server.anfragen);
        Assert.DoesNotContain("/Produktion/DorreTec2.exe.zip", server.anfragen);
    }

    /// <summary>
    /// The phase comes from the installed Manifest.json: the server has no Produktion release.
    /// </summary>
    [Fact]
    public async Task Update_OhneAenderung_LaedtNurDasManifestDerInstalliertenPhase()
    {
        using var server = new TestServer();
        var (ziel, _) = await installieren(server, ReleasePhase.Beta);

        Assert.Equal(InstallationsFehler.OK, await update(ziel));

        Assert.Equal(["/Beta/Manifest.json.zip"], server.anfragen);
        // Nothing changed, so no temp folder is left behind.
        Assert.False(Directory.Exists(Stuff.tempPath));
    }

    [Fact]
    public async Task Update_OrdnerOhneInstallation_IstUngueltigesVerzeichnis()
    {
        using var server = new TestServer();

        Assert.Equal(InstallationsFehler.ungueltigesVerzeichnis, await update(Directory.CreateDirectory(server.ordner("leer")).FullName));
        // The folder is rejected before any request reaches the server.
        Assert.Empty(server.anfragen);
    }
}
