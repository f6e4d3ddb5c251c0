using System.Xml.Linq;
using Xunit;

namespace OpsAddinHost.Tests;

/// Une installation complete dans un HOME neuf ; le serveur qu'elle lance tourne
/// jusqu'a la fin de la classe.
public sealed class Installation : IDisposable
{
    public string Home { get; } = Host.NewHome();
    public int Port { get; } = Host.FreePort();
    public int ExitCode { get; }
    public string Output { get; }
    public string Directory => Host.InstallDirectory(Home);

    public Installation() => (ExitCode, Output) = Host.Run(Home, Host.Exe, "--port", Port.ToString());

    public void Dispose() => Host.EndProcessesUnder(Home);
}

public class InstallTests(Installation installation) : IClassFixture<Installation>
{
    private string InstalledExe => Path.Combine(installation.Directory, "OpsAddinHost.exe");

    [Fact]
    public void Install_declares_trusts_and_serves_the_addin()
    {
        var manifest = Path.Combine(installation.Directory, "manifest.xml");
        var root = XDocument.Load(manifest).Root!;
        var (id, version) = (root.Field("Id"), root.Field("Version"));

        Assert.Contains($"pour Excel v{version}", installation.Output);
        Assert.True(File.Exists(InstalledExe));
        Assert.True(File.Exists(Path.Combine(installation.Directory, "web", "taskpane.html")));
        Assert.True(File.Exists(Path.Combine(installation.Home, ".local", "share", "OpsExcelAddin", "localhost.pfx")));
        Assert.Contains(Host.Trusted(installation.Home), c => c.Subject == Host.CertSubject);
        Assert.Equal(manifest, Host.DeveloperValue(installation.Home, id));
        var workbook = Host.WebExtension(System.IO.Directory.GetFiles(installation.Directory, "*.xlsx").Single());
        Assert.Contains($"id=\"{{{id}}}\"", workbook);
        Assert.Contains($"<we:reference id=\"{id}\" version=\"{version}\"", workbook);
        Assert.EndsWith(File.ReadAllText(Path.Combine(installation.Directory, "web", "taskpane.html")),
            Host.Request(installation.Port, "GET", "/"));
        // Dernier pas : le classeur confie a Excel, que Mono ne sait pas ouvrir.
        Assert.Contains("Access denied", installation.Output);
    }

    [Fact]
    public void Serve_gives_the_pane_and_refuses_the_rest()
    {
        var port = Host.FreePort();
        var page = Path.Combine(installation.Directory, "web", "taskpane.html");
        using var server = Host.Start(installation.Home, InstalledExe, Path.Combine(installation.Home, "serve.txt"),
            "--serve", "--port", port.ToString());
        try
        {
            Assert.True(Host.WaitListening(port));
            foreach (var target in new[] { "/", "/taskpane.html" })
            {
                var response = Host.Request(port, "GET", target);
                Assert.StartsWith("HTTP/1.1 200 OK", response);
                Assert.Contains("Content-Type: text/html", response);
                Assert.EndsWith(File.ReadAllText(page), response);
            }
            var head = Host.Request(port, "HEAD", "/");
            Assert.StartsWith("HTTP/1.1 200 OK", head);
            Assert.Contains($"Content-Length: {new FileInfo(page).Length}\r\n", head);
            Assert.EndsWith("\r\n\r\n", head);
            Assert.StartsWith("HTTP/1.1 404", Host.Request(port, "GET", "/absent.js"));
            Assert.StartsWith("HTTP/1.1 404", Host.Request(port, "GET", "/../manifest.xml"));
            Assert.StartsWith("HTTP/1.1 405", Host.Request(port, "POST", "/"));
        }
        finally
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    [Fact]
    public void Open_starts_the_server_when_nothing_listens()
    {
        var port = Host.FreePort();

        var (_, output) = Host.Run(installation.Home, InstalledExe, "--open", "--port", port.ToString());

        Assert.True(Host.WaitListening(port));
        Assert.Contains($"[OK] Volet servi              (https://localhost:{port})", output);
        Assert.Contains("Access denied", output);
    }
}
