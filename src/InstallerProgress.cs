/*
 * Immutable progress snapshot passed through IProgress; a null number means that value is not set
 * for this step.
 */
namespace DravoTix;

public sealed class InstallerProgress
{
    public string Step { get; init; } = "";
    public int? OverallProgress { get; init; }

    public string CurrentFile { get; init; } = "";

    public int? fortschritt { get; init; }

    public int? CurrentFileIndex { get; init; }

    public int? TotalFiles { get; init; }
}
