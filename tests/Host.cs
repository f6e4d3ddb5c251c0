using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Les installations se suivent : en parallele sur deux coeurs, le serveur que
// chacune lance pourrait depasser les 4 s que StartServer lui laisse.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpsAddinHost.Tests;

/// Lance l'exe construit comme ses utilisateurs : sous mono, dans son propre
/// processus, HOME sur un dossier neuf (registre, magasins et install de Mono y vont).
internal static class Host
{
    public static string Exe { get; } = Path.Combine(AppContext.BaseDirectory, "OpsAddinHost.exe");

    private static readonly Type Program = Type.GetType("OpsAddinHost.Program, OpsAddinHost", throwOnError: true)!;

    public static string CertSubject =>
        (string)Program.GetField("CertSubject", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue();

    public static string ShortcutName =>
        (string)Program.GetProperty("ShortcutName", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    /// Le manifeste que l'exe embarque.
    public static XElement Manifest()
    {
        using var payload = Program.Assembly.GetManifestResourceStream("OpsAddinHost.payload.zip")!;
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);
        using var xml = zip.GetEntry("manifest.xml")!.Open();
        return XDocument.Load(xml).Root!;
    }

    public static string Field(this XElement manifest, string name) =>
        manifest.Elements().Single(e => e.Name.LocalName == name).Value;

    public static string NewHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "ops-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    public static string InstallDirectory(string home, string name = "OpsExcelAddin") =>
        Path.Combine(home, ".local", "share", "Programs", name);

    /// La sortie va dans un fichier : un serveur lance par l'exe en herite, un tube
    /// ne se fermerait qu'avec lui.
    public static Process Start(string home, string exe, string output, params string[] args)
    {
        var arguments = string.Join(" ", new[] { output, exe }.Concat(args).Select(a => $"\"{a}\""));
        var info = new ProcessStartInfo("sh", $"-c 'exec mono \"$@\" >\"$0\" 2>&1 </dev/null' {arguments}")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe),
        };
        info.EnvironmentVariables["HOME"] = home;
        return Process.Start(info)!;
    }

    public static (int ExitCode, string Output) Run(string home, string exe, params string[] args)
    {
        var output = Path.Combine(home, $"output-{Guid.NewGuid():N}.txt");
        using var process = Start(home, exe, output, args);
        if (!process.WaitForExit(120_000))
        {
            process.Kill();
            throw new TimeoutException($"OpsAddinHost.exe {string.Join(" ", args)}");
        }
        return (process.ExitCode, File.ReadAllText(output));
    }

    /// Termine, par leur id, les processus lances depuis home : les serveurs que
    /// l'installeur et --open demarrent (StopRunningServer ne les voit pas sous Mono).
    public static void EndProcessesUnder(string home)
    {
        foreach (var directory in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var id)) continue;
            try
            {
                if (!File.ReadAllText(Path.Combine(directory, "cmdline")).Contains(home)) continue;
                using var process = Process.GetProcessById(id);
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                          or ArgumentException or InvalidOperationException or Win32Exception) { }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static bool WaitListening(int port)
    {
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException) { Thread.Sleep(200); }
        }
        return false;
    }

    /// Une requete HTTPS telle quelle (sans normalisation du chemin) ; la reponse entiere.
    public static string Request(int port, string method, string target)
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        using var stream = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        stream.AuthenticateAsClient("localhost");
        var request = Encoding.ASCII.GetBytes($"{method} {target} HTTP/1.1\r\nHost: localhost\r\n\r\n");
        stream.Write(request, 0, request.Length);
        return new StreamReader(stream).ReadToEnd();
    }

    /// La valeur de Wef\Developer que porte le registre fichier de Mono.
    public static string? DeveloperValue(string home, string name)
    {
        var values = Path.Combine(DeveloperKey(home), "values.xml");
        return File.Exists(values)
            ? XDocument.Load(values).Root!.Elements("value")
                .SingleOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;
    }

    public static string DeveloperKey(string home) =>
        Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "office", "16.0", "wef", "developer");

    /// Le magasin Root de l'utilisateur, tel que Mono le range.
    public static X509Certificate2[] Trusted(string home)
    {
        var trust = Path.Combine(home, ".config", ".mono", "certs", "Trust");
        return Directory.Exists(trust)
            ? Directory.GetFiles(trust).Select(f => new X509Certificate2(f)).ToArray()
            : [];
    }

    public static string WebExtension(string workbook)
    {
        using var zip = ZipFile.OpenRead(workbook);
        using var reader = new StreamReader(zip.GetEntry("xl/webextensions/webextension.xml")!.Open());
        return reader.ReadToEnd();
    }
}
