using System.Net;
using System.Net.Sockets;
using Xunit;

namespace OpsAddinHost.Tests;

/// Une installation depuis un dossier qui porte channel.txt, avec le port demande
/// deja pris et une copie de l'add-in dans le cache d'Office.
public sealed class ChannelInstallation : IDisposable
{
    public string Home { get; } = Host.NewHome();
    public int Port { get; } = Host.FreePort();
    public string Output { get; }
    public string CachedCopy { get; }

    public ChannelInstallation()
    {
        var setup = Path.Combine(Home, "setup");
        Directory.CreateDirectory(setup);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "OpsAddinHost.exe*")
                     .Concat(Directory.GetFiles(AppContext.BaseDirectory, "System.*.dll")))
            File.Copy(file, Path.Combine(setup, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(setup, "channel.txt"), "essai\n");

        CachedCopy = Path.Combine(Home, ".local", "share", "Microsoft", "Office", "16.0", "Wef",
            "{0A1B2C3D}", Host.Manifest().Field("Id"));
        Directory.CreateDirectory(CachedCopy);

        var taken = new TcpListener(IPAddress.Loopback, Port);
        taken.Start();
        try { Output = Host.Run(Home, Path.Combine(setup, "OpsAddinHost.exe"), "--port", Port.ToString()).Output; }
        finally { taken.Stop(); }
    }

    public void Dispose() => Host.EndProcessesUnder(Home);
}

public class InstallRulesTests(ChannelInstallation installation) : IClassFixture<ChannelInstallation>
{
    private string Directory => Host.InstallDirectory(installation.Home, "OpsExcelAddin-essai");

    [Fact]
    public void Channel_beside_the_exe_installs_apart()
    {
        Assert.True(File.Exists(Path.Combine(Directory, "manifest.xml")));
        Assert.False(System.IO.Directory.Exists(Host.InstallDirectory(installation.Home)));
    }

    [Fact]
    public void Taken_port_moves_to_the_next_free_one()
    {
        var next = installation.Port + 1;
        Assert.Contains($"[i] Port {installation.Port} occupe, bascule sur {next}", installation.Output);
        var manifest = File.ReadAllText(Path.Combine(Directory, "manifest.xml"));
        Assert.Contains($"https://localhost:{next}/taskpane.html", manifest);
        Assert.DoesNotContain($"localhost:{installation.Port}/", manifest);
        Assert.True(Host.WaitListening(next));
    }

    [Fact]
    public void Cached_copy_of_the_addin_is_forgotten()
    {
        Assert.False(System.IO.Directory.Exists(installation.CachedCopy));
    }
}
