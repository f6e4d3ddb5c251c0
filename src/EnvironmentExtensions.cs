using System.Diagnostics;
using System.Reflection;

namespace OpsAddinHost;

/// Remplace l'EnvironmentPolyfill.cs de Polyfill, retire du build : sous Mono, le
/// processus est le runtime (mono-sgen), et BaseDirectory doit etre le dossier de l'exe.
internal static class EnvironmentExtensions
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        public static int ProcessId
        {
            get
            {
                using var process = Process.GetCurrentProcess();
                return process.Id;
            }
        }
    }
}
