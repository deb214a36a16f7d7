using DravoTix.Views;

namespace DravoTix.Tests;

public class UnInstallerTests
{
    /// <summary>
    /// Only the running program's own folder may be emptied. No test ever passes that folder,
    /// which under the test host is the .NET installation.
    /// </summary>
    [Fact]
    public async Task UnInstall_FremderOrdner_UngueltigesVerzeichnisUndNichtsGeloescht()
    {
        using var server = new TestServer();
        string ziel = server.ordner("fremd");
        Directory.CreateDirectory(ziel);
        File.WriteAllText(Path.Combine(ziel, "DorreTec.exe"), "Setup 1");

        Assert.Equal(InstallationsFehler.ungueltigesVerzeichnis,
            await new UnInstaller().unInstallAsync(ziel, new Progress<InstallerProgress>(), InstallMode.PerUser, CancellationToken.None));
        Assert.True(File.Exists(Path.Combine(ziel, "DorreTec.exe")));
    }
}
