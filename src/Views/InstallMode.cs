/*
 * Whether setup targets the current user's profile or the whole machine.
 */
namespace DravoTix.Views;

public enum InstallMode
{
    PerUser,
    PerMachine
}
