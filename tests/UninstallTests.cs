using Xunit;

namespace OpsAddinHost.Tests;

public class UninstallTests
{
    [Fact]
    public void Uninstall_removes_manifest_key_certificate_and_shortcut()
    {
        var home = Host.NewHome();
        try
        {
            Host.Run(home, Host.Exe, "--port", Host.FreePort().ToString());
            Host.EndProcessesUnder(home);
            var id = Host.Manifest().Field("Id");
            var shortcut = Path.Combine(home, "Desktop", Host.ShortcutName);
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
            File.WriteAllText(shortcut, "");
            Assert.NotNull(Host.DeveloperValue(home, id));
            Assert.NotEmpty(Host.Trusted(home));

            var (exitCode, _) = Host.Run(home, Path.Combine(Host.InstallDirectory(home), "OpsAddinHost.exe"), "--uninstall");

            Assert.Equal(0, exitCode);
            Assert.Null(Host.DeveloperValue(home, id));
            Assert.False(Directory.Exists(Path.Combine(Host.DeveloperKey(home), id)));
            Assert.Empty(Host.Trusted(home));
            Assert.False(File.Exists(shortcut));
        }
        finally
        {
            Host.EndProcessesUnder(home);
        }
    }
}
