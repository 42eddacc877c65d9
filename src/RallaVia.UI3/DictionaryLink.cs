/*
 * Hands a command string to the operating-system shell to open, and ignores any input that is not
 * a string.
 */
using System.Diagnostics;

namespace RallaVia.UI3;

internal static class DictionaryLink
{
    #region LaunchCommand
    public static void LaunchCommand(object cmd) {
        // Disposes the returned process handle at once; a null result is allowed in using.
        using (ExecuteCommand(cmd)) { }
    }

    public static Process? ExecuteCommand(object cmd)
        => cmd is not string text ? null : ExecuteCommand(text);

    public static Process? ExecuteCommand(string cmd)
        => Process.Start(new ProcessStartInfo(cmd) { UseShellExecute = true });
    #endregion
}
