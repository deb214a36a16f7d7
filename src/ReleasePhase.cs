/// <summary>
/// Three release stages; Produktion is first, so it is the default value.
/// </summary>
public enum ReleasePhase
{
    Produktion,
    Beta,
    Alpha
}
