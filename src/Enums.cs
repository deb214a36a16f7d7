/*
 * Declares two enums: installation outcome values, with OK first and therefore the default, and
 * the kinds of setup run that can be requested.
 */
namespace DravoTix
{
    public enum InstallationsFehler
    {
        OK,
        Unbekannt,
        keineSchreibrechte,
        nichtInstalliert,
        ungueltigesVerzeichnis,
        keinInternet
    }

    public enum _InstallType
    {
        Install,
        Update,
        UnInstall,
        Upload,
        UploadTest,
        UploadWeldeza,
        UpdateTest,
        SignInstaller,
        InstallBestandskunden
    }
}
