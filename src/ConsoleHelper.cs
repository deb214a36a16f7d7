/*
 * Attaches the process to its parent's console when one exists and rebinds standard output and
 * error to auto-flushing writers so Console output shows there; otherwise nothing changes.
 */
using System.Runtime.InteropServices;

namespace DravoTix;

internal static class ConsoleHelper
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    public static void Attach()
    {
        const uint AttachParentProcess = 0xFFFFFFFF;

        if (!AttachConsole(AttachParentProcess))
        {
            return;
        }

        Console.SetOut(new StreamWriter(Console.OpenStandardOutput())
        {
            AutoFlush = true
        });
        Console.SetError(new StreamWriter(Console.OpenStandardError())
        {
            AutoFlush = true
        });
    }
}
