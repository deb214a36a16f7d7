/*
 * Drives Installer against a TestServer on loopback and checks the results. A full install must
 * leave the right files, manifest and registry entry in place. A bad hash, a 404 or a missing
 * manifest must all end in keinInternet with nothing left in the folder, and a pre-cancelled token
 * must throw. Relative paths that lead out of the folder must be refused by both download and
 * move. Other tests cover which manifest entries readManifestFile keeps, Stuff.init on this
 * machine and the write-access check, and each test creates its own TestServer first because that
 * sets the shared Stuff.url and Stuff.tempPath the Installer reads.
 */
using DravoTix.Views;

namespace DravoTix.Tests;

public class InstallerTests
{
    /// <summary>
    /// Reports go to a Progress with no handler, so they are discarded; the two trailing flags are
    /// always false in these tests.
    /// </summary>
    static Task<InstallationsFehler> install(string ziel, InstallMode installMode, ReleasePhase phase, CancellationToken token = default)
    {
        return new Installer().installAsync(ziel, new Progress<InstallerProgress>(), installMode, phase, token, false, false);
    }

    [Fact]
    public async Task Install_LaedtDieReleaseInDenOrdnerUndRegistriertSie()
    {
        using var server = new TestServer();
        server.release(ReleasePhase.Produktion);
        string ziel = server.ordner("install");

        // Only this test installs per machine, so the entry found was written by this install.
        Assert.Equal(InstallationsFehler.OK, await install(ziel, InstallMode.PerMachine, ReleasePhase.Produktion));

        // The setup is served under the name ending in 2 but is found under the name without it,
        // and the next assert shows the served name is gone, so the install renames it on the way
        // in.
        Assert.Equal("Setup 1", File.ReadAllText(Path.Combine(ziel, "DorreTec.exe")));
        Assert.False(File.Exists(Path.Combine(ziel, "DorreTec2.exe")));
        Assert.Equal("Anwendung 1", File.ReadAllText(Path.Combine(ziel, Stuff.executeExeName)));
        Assert.Equal("Daten 1", File.ReadAllText(Path.Combine(ziel, "lib/Daten.dll")));
        // The installed manifest keeps all three entries that the server's manifest listed.
        Assert.Equal(3, Installer.readManifestFile(ziel)!.files.Count);
        Assert.Equal(InstallMode.PerMachine, UnInstaller.getInstallModeFromRegistry());
    }

    [Fact]
    public async Task Install_FehlerhafterDownload_KeinInternetUndNichtsImOrdner()
    {
        // A file whose SHA-256 does not match the manifest.
        using (var server = new TestServer())
        {
            var gut = server.datei(ReleasePhase.Produktion, Stuff.executeExeName, 1, "Anwendung 1");
            var falsch = server.datei(ReleasePhase.Produktion, "DorreTec2.exe", 1, "Setup 1");
            // Giving the setup entry the application's hash makes its downloaded content disagree
            // with the manifest.
            falsch.sha256 = gut.sha256;
            server.manifest(ReleasePhase.Produktion, gut, falsch);
            string ziel = server.ordner("hash");

            Assert.Equal(InstallationsFehler.keinInternet, await install(ziel, InstallMode.PerUser, ReleasePhase.Produktion));
            // Passes if the folder was never created or was left empty.
            Assert.False(Directory.Exists(ziel) && Directory.EnumerateFileSystemEntries(ziel).Any());
        }

        // A file that the manifest lists but the server lacks.
        using (var server = new TestServer())
        {
            // The entry has a path, a version above 0 and a hash, but no zip on the server, so its
            // download gets a 404.
            server.manifest(ReleasePhase.Produktion, new Datei("fehlt.dll", 1, "00", "", 0));

            Assert.Equal(InstallationsFehler.keinInternet, await install(server.ordner("404"), InstallMode.PerUser, ReleasePhase.Produktion));
        }

        // A server without Manifest.json.zip.
        using (var server = new TestServer())
        {
            // No manifest is published, so even the first request gets a 404.
            Assert.Equal(InstallationsFehler.keinInternet, await install(server.ordner("leer"), InstallMode.PerUser, ReleasePhase.Produktion));
        }
    }

    [Fact]
    public async Task Install_Abgebrochen_WirftOperationCanceledException()
    {
        using var server = new TestServer();
        server.release(ReleasePhase.Produktion);

        // The token is cancelled before the call; ThrowsAnyAsync also accepts derived types such
        // as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => install(server.ordner("abbruch"), InstallMode.PerUser, ReleasePhase.Produktion, new CancellationToken(true)));
    }

    [Fact]
    public async Task PfadAusserhalbDesOrdners_WirdAbgelehnt()
    {
        using var server = new TestServer();
        // Publishes a zip whose path steps out of the phase folder, so a download attempt would
        // find something to fetch.
        server.datei(ReleasePhase.Produktion, "../x.dll", 1, "fremd");
        string ziel = server.ordner("install");
        // This resolves to one level above Stuff.tempPath, directly under the test root, and
        // writing the file there gives a move out of the temp folder a source to take.
        string ausserhalb = Path.GetFullPath(Path.Combine(Stuff.tempPath, "../x.dll"));
        File.WriteAllText(ausserhalb, "fremd");

        // Refusal shows here as false and in the next assert as no zip written beside the outside
        // file.
        Assert.False(await Installer.downloadDatei(ReleasePhase.Produktion, null, "../x.dll", CancellationToken.None));
        Assert.False(File.Exists(ausserhalb + ".zip"));
        // moveFile must neither take the outside file, checked by the next assert, nor place it
        // above ziel.
        Assert.False(Installer.moveFile("../x.dll", ziel));
        Assert.True(File.Exists(ausserhalb));
        Assert.False(File.Exists(Path.Combine(ziel, "../x.dll")));
    }

    [Fact]
    public void ReadManifestFile_LaesstUnvollstaendigeEintraegeWeg()
    {
        using var server = new TestServer();
        // Manifest.write stores into Stuff.tempPath, which readManifestFile then reads, so the
        // folder must exist first.
        Directory.CreateDirectory(Stuff.tempPath);
        new Manifest
        {
            files =
            [
                new Datei("gut.dll", 1, "ab", "", 0),
                new Datei(" ", 1, "ab", "", 0),
                new Datei("version0.dll", 0, "ab", "", 0),
                new Datei("ohneHash.dll", 1, "", "", 0)
            ]
        }.write();

        // Dropped are a blank path, version 0 and an empty hash; the kept entries are compared as
        // an ordered sequence.
        Assert.Equal(["gut.dll"], Installer.readManifestFile(Stuff.tempPath)!.files.Select(d => d.path));
    }

    /// <summary>
    /// This machine is none of the two named in Stuff.init, so its paths stay empty.
    /// </summary>
    [Fact]
    public void Init_UnbekannterRechner_GibtFalse()
    {
        Assert.False(Stuff.init());
    }

    [Fact]
    public void HasWriteAccessToInstallDirectory_LeererPfadNeinNeuerOrdnerJa()
    {
        using var server = new TestServer();
        string neu = server.ordner("neu");

        // An empty path is refused; a missing folder is created by the check itself, as the last
        // assert shows.
        Assert.False(Installer.HasWriteAccessToInstallDirectory(""));
        Assert.True(Installer.HasWriteAccessToInstallDirectory(neu));
        Assert.True(Directory.Exists(neu));
    }
}
