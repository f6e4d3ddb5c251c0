using System.Runtime.InteropServices;

namespace OpsAddinHost;

/// L'exe est un WinExe : --serve et --open n'ouvrent pas de console. L'installeur,
/// la desinstallation et la reparation en ouvrent une pour leur texte et leur
/// "Appuie sur Entree".
internal static class ConsoleWindow
{
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    public static void Show()
    {
        try
        {
            if (GetConsoleWindow() == IntPtr.Zero) AllocConsole();
        }
        catch (EntryPointNotFoundException) { /* Mono : le terminal sert deja de console */ }
    }
}
