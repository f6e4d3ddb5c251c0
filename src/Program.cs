using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace OpsAddinHost;

/// <summary>
/// Installeur et serveur du complement Solrotec OpS pour Excel (Windows).
///
/// Excel/Windows refuse les http://localhost : il faut un
/// https://localhost valide par le magasin de certificats.
///
/// Deux usages, un seul exe :
///  * double-clic               -> installe : copie, cree le certificat, enregistre
///                                 le manifeste, raccourcis, lance le serveur.
///  * --serve [--port N]        -> serveur seul (appele par les raccourcis).
///
/// --uninstall retire le manifeste et le certificat.
/// </summary>
internal static class Program
{
    private const string CertSubject = "CN=OpS Excel Add-in (localhost)";
    private const string DeveloperKey = @"SOFTWARE\Microsoft\Office\16.0\Wef\Developer";
    private const string BootstrapWorkbook = "Ouvrir-OpS.xlsx";
    private const string PayloadResource = "OpsAddinHost.payload.zip";
    private const string ChannelMarker = "channel.txt";

    // Canal lu dans channel.txt a cote de l'exe, ou dans la ressource embarquee ;
    // "prod" par defaut. Un canal autre que "prod" s'installe a part : dossier et
    // raccourci distincts.
    private static string? _channel;

    private static string BaseDirectory =>
        Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory)!;

    private static string Channel
    {
        get
        {
            if (_channel != null) return _channel;

            var marker = Path.Combine(BaseDirectory, ChannelMarker);
            if (File.Exists(marker)) return _channel = File.ReadAllText(marker).Trim();

            try
            {
                using var payload = typeof(Program).Assembly.GetManifestResourceStream(PayloadResource);
                if (payload is not null)
                {
                    using var zip = new System.IO.Compression.ZipArchive(payload,
                        System.IO.Compression.ZipArchiveMode.Read);
                    var entry = zip.GetEntry(ChannelMarker);
                    if (entry is not null)
                    {
                        using var reader = new StreamReader(entry.Open());
                        return _channel = reader.ReadToEnd().Trim();
                    }
                }
            }
            catch { }

            return _channel = "prod";
        }
    }

    private static bool IsProdChannel => string.Equals(Channel, "prod", StringComparison.OrdinalIgnoreCase);

    private static string ShortcutName => IsProdChannel
        ? "Solrotec OpS pour Excel.lnk"
        : $"Solrotec OpS ({Channel}) pour Excel.lnk";

    private static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        IsProdChannel ? "OpsExcelAddin" : $"OpsExcelAddin-{Channel}");

    [STAThread]
    private static int Main(string[] args)
    {
        var port = ReadPort(args);
        if (args.Contains("--uninstall")) return Uninstall();
        var workbook = args.FirstOrDefault(IsWorkbook);
        if (workbook is not null) return RepairWorkbook(workbook);
        if (args.Contains("--serve") || args.Contains("--serve-only"))
            return Serve(port, Path.Combine(BaseDirectory, "web"), PrepareCertificate(false));
        if (args.Contains("--open")) return OpenExcel(port);
        return Install(port);
    }

    private static int Install(int port)
    {
        Banner();

        var payloadResource = typeof(Program).Assembly.GetManifestResourceStream(PayloadResource);
        if (payloadResource is null
            && !File.Exists(Path.Combine(BaseDirectory, "manifest.xml")))
        {
            Console.Error.WriteLine("Contenu introuvable : ni ressource embarquee, ni " +
                                    Path.Combine(BaseDirectory, "manifest.xml"));
            return Pause(1);
        }

        var target = InstallDirectory;

        WaitForExcelToClose();
        StopRunningServer();

        try
        {
            if (payloadResource is not null)
            {
                using (payloadResource) ExtractPayload(payloadResource, target);
                CopySelf(target);
                Console.WriteLine($"[OK] Fichiers installes       ({target})");
            }
            else if (!PathsEqual(BaseDirectory, target))
            {
                CopyInstallation(BaseDirectory, target);
                Console.WriteLine($"[OK] Fichiers installes       ({target})");
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Installation impossible : {e.Message}");
            Console.Error.WriteLine("Ferme Excel, puis relance ce programme.");
            return Pause(1);
        }

        var bundled = IsSelfHosted(Path.Combine(target, "manifest.xml"));
        if (bundled)
        {
            try
            {
                TrustCertificate(PrepareCertificate(true));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Certificat local impossible a preparer : {e.Message}");
                return Pause(1);
            }
        }

        try
        {
            var manifest = Path.Combine(target, "manifest.xml");
            RegisterManifest(manifest);
            ForgetCachedAddin(ReadManifestId(manifest));
            Console.WriteLine("[OK] Add-in declare a Excel");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Declaration a Excel impossible : {e.Message}");
            return Pause(1);
        }

        if (bundled) port = ResolveFreePort(port, Path.Combine(target, "manifest.xml"));
        AlignWorkbookReference(Path.Combine(target, BootstrapWorkbook),
            Path.Combine(target, "manifest.xml"));

        var exePath = Path.Combine(target, "OpsAddinHost.exe");
        CreateShortcuts(exePath, port);
        if (bundled) StartServer(exePath, port);

        var workbook = Path.Combine(target, BootstrapWorkbook);
        if (File.Exists(workbook))
        {
            OpenWorkbook(workbook);
            Console.WriteLine("[OK] Excel s'ouvre avec le volet OpS");
        }

        Console.WriteLine();
        Console.WriteLine(bundled
            ? "C'est installe. Deux choses a savoir :"
            : "C'est installe. Une chose a savoir :");
        Console.WriteLine();
        Console.WriteLine("1. Ouvre Excel par le raccourci \"Solrotec OpS pour Excel\" du Bureau, PAS par Excel");
        Console.WriteLine("   tout seul : un classeur ordinaire n'affiche pas le complement. Le");
        Console.WriteLine("   raccourci ouvre le classeur qui le charge, et le bouton apparait");
        Console.WriteLine("   alors dans l'onglet Accueil, groupe \"Solrotec OpS\".");
        Console.WriteLine();
        if (bundled)
        {
            Console.WriteLine("2. Une icone OpS reste dans la zone de notification, a cote de");
            Console.WriteLine("   l'horloge : c'est elle qui sert le volet a Excel. Clic droit >");
            Console.WriteLine("   \"Arreter le volet OpS\" coupe le complement, le raccourci du");
            Console.WriteLine("   Bureau le relance.");
            Console.WriteLine();
        }
        Console.WriteLine("Aide sur les formules : bouton \"Help\" en haut du volet.");
        Console.WriteLine($"Pour desinstaller : \"{exePath}\" --uninstall");
        return Pause(0);
    }

    // Raccourci : démarre le serveur s'il ne tourne pas, puis ouvre le classeur.
    private static int OpenExcel(int port)
    {
        var exePath = Path.Combine(BaseDirectory, "OpsAddinHost.exe");
        if (IsSelfHosted(Path.Combine(BaseDirectory, "manifest.xml")) && !IsServerListening(port))
            StartServer(exePath, port);

        var workbook = Path.Combine(BaseDirectory, BootstrapWorkbook);
        if (!File.Exists(workbook)) return Fail($"{BootstrapWorkbook} introuvable a cote de l'exe.");
        OpenWorkbook(workbook);
        return 0;
    }

    private static int Uninstall()
    {
        Banner();
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.Programs,
        })
        {
            // Le nom courant, plus l'ancien libellé.
            foreach (var name in new[] { ShortcutName, "OpS pour Excel.lnk" })
            {
                var shortcut = Path.Combine(Environment.GetFolderPath(folder), name);
                if (File.Exists(shortcut)) File.Delete(shortcut);
            }
        }

        var manifestPath = Path.Combine(BaseDirectory, "manifest.xml");
        if (File.Exists(manifestPath))
        {
            var id = ReadManifestId(manifestPath);
            if (id is not null)
            {
                using var key = Registry.CurrentUser.OpenSubKey(DeveloperKey, writable: true);
                key?.DeleteValue(id, throwOnMissingValue: false);
                key?.DeleteSubKeyTree(id, throwOnMissingSubKey: false);
            }
        }

        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            foreach (var certificate in store.Certificates.Cast<X509Certificate2>()
                         .Where(c => c.Subject == CertSubject).ToList())
                store.Remove(certificate);
        }

        Console.WriteLine("[OK] Add-in retire d'Excel, raccourcis et certificat supprimes.");
        Console.WriteLine($"Il reste le dossier {InstallDirectory} : supprime-le a la main.");
        return Pause(0);
    }

    // Excel ouvert garde l'ancienne version en mémoire : on demande de le fermer.
    private static void WaitForExcelToClose()
    {
        if (!IsExcelRunning()) return;

        Console.WriteLine();
        Console.WriteLine("[!] Excel est ouvert.");
        Console.WriteLine("    Ferme-le entierement (enregistre ton travail), sinon il gardera");
        Console.WriteLine("    l'ancienne version en memoire et refusera le complement.");
        Console.WriteLine();
        Console.WriteLine("    Ferme Excel puis appuie sur Entree.");
        try { Console.ReadLine(); }
        catch (InvalidOperationException) { return; }

        if (IsExcelRunning())
            Console.WriteLine("[!] Excel tourne toujours : il faudra le redemarrer avant d'utiliser le volet.");
    }

    /// Excel charge le manifeste depuis sa copie en cache quand il en reste une.
    /// On retire les copies du cache dont l'identifiant correspond.
    private static void ForgetCachedAddin(string? manifestId)
    {
        if (string.IsNullOrWhiteSpace(manifestId)) return;

        var cache = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Office", "16.0", "Wef");
        if (!Directory.Exists(cache)) return;

        foreach (var dir in Directory.GetDirectories(cache, "*", SearchOption.AllDirectories))
        {
            if (!string.Equals(Path.GetFileName(dir), manifestId, StringComparison.OrdinalIgnoreCase))
                continue;
            try { Directory.Delete(dir, recursive: true); }
            catch (Exception) { /* verrouillé : on passe */ }
        }
    }

    /// Un serveur plus ancien continuerait de servir l'ancienne version du volet :
    /// on l'arrête avant de recopier les fichiers.
    private static void StopRunningServer()
    {
        var self = Environment.ProcessId;
        var stopped = 0;
        foreach (var process in Process.GetProcessesByName("OpsAddinHost"))
        {
            using (process)
            {
                if (process.Id == self) continue;
                try
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                    stopped++;
                }
                catch (Exception) { /* déjà terminé, ou processus d'une autre session */ }
            }
        }
        if (stopped > 0) Console.WriteLine($"[OK] Version precedente arretee ({stopped})");
    }

    private static void WarnStaleFiles(IEnumerable<string> names)
    {
        Console.Error.WriteLine($"[!] Verrouille, ANCIENNE version gardee : {string.Join(", ", names)}");
        Console.Error.WriteLine("    Ferme Excel entierement, puis relance ce programme.");
    }

    private static bool IsExcelRunning() => Process.GetProcessesByName("EXCEL").Length != 0;

    private static void ExtractPayload(Stream payload, string target)
    {
        Directory.CreateDirectory(target);
        using var archive = new System.IO.Compression.ZipArchive(payload,
            System.IO.Compression.ZipArchiveMode.Read);
        var locked = new List<string>();
        foreach (var entry in archive.Entries)
        {
            var relative = entry.FullName.Replace('\\', '/');
            var destination = Path.GetFullPath(Path.Combine(target, relative));
            if (!destination.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) continue;

            if (relative.EndsWith('/') || string.IsNullOrEmpty(Path.GetFileName(destination)))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            try
            {
                entry.ExtractToFile(destination, overwrite: true);
            }
            catch (IOException) when (File.Exists(destination))
            {
                locked.Add(Path.GetFileName(destination));
            }
        }
        if (locked.Count > 0) WarnStaleFiles(locked);
    }

    private static void CopySelf(string target)
    {
        var self = Environment.ProcessPath;
        var destination = Path.Combine(target, "OpsAddinHost.exe");
        if (self is null || PathsEqual(self, destination)) return;
        try
        {
            File.Copy(self, destination, overwrite: true);
        }
        catch (IOException) when (File.Exists(destination))
        {
            WarnStaleFiles([Path.GetFileName(destination)]);
        }
    }

    // Copie tout ce qui n'est pas verrouillé : les fichiers verrouillés gardent
    // l'ancienne version et sont signalés.
    private static void CopyInstallation(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(directory.Replace(source, target));

        var locked = new List<string>();
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = file.Replace(source, target);
            if (PathsEqual(file, Environment.ProcessPath ?? "") && File.Exists(destination)) continue;
            try
            {
                File.Copy(file, destination, overwrite: true);
            }
            catch (IOException) when (File.Exists(destination))
            {
                locked.Add(Path.GetFileName(destination));
            }
        }
        if (locked.Count > 0) WarnStaleFiles(locked);
    }

    // Raccourcis via WScript.Shell (pas de dépendance supplémentaire).
    // Deux points d'entrée : le Bureau pour l'utilisateur, le menu Démarrer pour
    // Windows Search (qui ne regarde que les dossiers Start Menu).
    private static void CreateShortcuts(string exePath, int port)
    {
        Type? shellType;
        try { shellType = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { shellType = null; }   // Mono : pas de COM
        var shell = shellType is null ? null : Activator.CreateInstance(shellType);
        if (shellType is null || shell is null) return;

        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(folder), ShortcutName);
                var shortcut = shellType.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, [path]);
                void Set(string property, object? value)
                    => shortcut!.GetType().InvokeMember(property,
                        System.Reflection.BindingFlags.SetProperty, null, shortcut, [value]);
                if (shortcut is null) continue;
                Set("TargetPath", exePath);
                Set("Arguments", $"--open --port {port}");
                Set("WorkingDirectory", Path.GetDirectoryName(exePath));
                Set("Description", "Ouvre Excel avec le volet OpS");
                shortcut.GetType().InvokeMember("Save",
                    System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[!] Raccourci non cree : {e.Message}");
            }
        }
        Console.WriteLine($"[OK] Raccourci \"Solrotec OpS pour Excel\" sur le Bureau");
    }

    private static int ResolveFreePort(int requested, string manifestPath)
    {
        var port = requested;
        var alreadyServing = Process.GetProcessesByName("OpsAddinHost").Length > 1;
        if (!CanBind(requested) && !alreadyServing)
        {
            port = Enumerable.Range(requested + 1, 19).FirstOrDefault(CanBind);
            if (port == 0)
            {
                Console.Error.WriteLine($"[!] Aucun port libre entre {requested} et {requested + 19}.");
                return requested;
            }
            Console.WriteLine($"[i] Port {requested} occupe, bascule sur {port}");
        }
        AlignManifestPort(manifestPath, port);
        return port;
    }

    // Le classeur embarque une référence au manifeste, avec sa version et son
    // identifiant : on aligne cette référence sur le manifeste de l'install.
    private static string? AlignWorkbookReference(string workbookPath, string manifestPath)
    {
        if (!File.Exists(workbookPath) || !File.Exists(manifestPath)) return null;
        try
        {
            var version = ReadManifestVersion(manifestPath);
            if (string.IsNullOrEmpty(version)) return null;
            var id = ReadManifestId(manifestPath);

            using var archive = System.IO.Compression.ZipFile.Open(workbookPath,
                System.IO.Compression.ZipArchiveMode.Update);
            var entry = archive.GetEntry("xl/webextensions/webextension.xml");
            if (entry is null) return null;

            string original;
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                original = reader.ReadToEnd();
            if (!original.Contains("<we:reference", StringComparison.OrdinalIgnoreCase)) return null;

            var modified = Regex.Replace(original,
                @"(<we:reference\b[^>]*?version="")[^""]*("")", "${1}" + version + "${2}");
            if (!string.IsNullOrWhiteSpace(id))
            {
                modified = Regex.Replace(modified,
                    @"(<we:reference\b[^>]*?\bid="")[^""]*("")", "${1}" + id + "${2}");
                modified = Regex.Replace(modified,
                    @"(<we:webextension\b[^>]*?\bid=""\{)[^""}]*(\}"")", "${1}" + id + "${2}");
            }
            if (modified == original) return version;

            entry.Delete();
            using (var writer = new StreamWriter(archive.CreateEntry(
                       "xl/webextensions/webextension.xml").Open(), new UTF8Encoding(true)))
                writer.Write(modified);
            return version;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[!] Classeur non aligne sur la version du manifeste : {e.Message}");
            return null;
        }
    }

    private static bool IsWorkbook(string argument) =>
        argument.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
        || argument.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase);

    // S'inscrit sur un classeur : Excel reprend alors la version réellement
    // installée, sans repasser par l'installeur.
    private static int RepairWorkbook(string workbookPath)
    {
        Banner();
        var manifest = Path.Combine(InstallDirectory, "manifest.xml");
        if (!File.Exists(manifest))
        {
            Console.Error.WriteLine("Add-in pas encore installe : lance ce programme sans rien lui glisser dessus.");
            return Pause(1);
        }
        if (!File.Exists(workbookPath))
        {
            Console.Error.WriteLine($"Classeur introuvable : {workbookPath}");
            return Pause(1);
        }
        var version = AlignWorkbookReference(workbookPath, manifest);
        if (version is null)
        {
            Console.WriteLine($"{Path.GetFileName(workbookPath)} ne reference pas l'add-in OpS : rien a reparer.");
            return Pause(0);
        }
        Console.WriteLine($"[OK] {Path.GetFileName(workbookPath)} realigne sur la version {version}.");
        Console.WriteLine("     Rouvre-le dans Excel.");
        return Pause(0);
    }

    private static string? ReadManifestVersion(string manifestPath)
    {
        var root = XDocument.Load(manifestPath).Root;
        return root?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Version")
            ?.Value;
    }

    /// Vrai si le manifeste pointe sur un serveur local (https://localhost :PORT) que
    /// cet exe sait démarrer. Faux si les manifestes de production de Solrotec sont
    /// en place.
    private static bool IsSelfHosted(string manifestPath)
    {
        try
        {
            var document = XDocument.Load(manifestPath);
            var source = document.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "SourceLocation")
                ?.Attribute("DefaultValue")?.Value;
            return source is null
                || !Uri.TryCreate(source, UriKind.Absolute, out var uri)
                || uri.IsLoopback;
        }
        catch { return true; }
    }

    /// Réécrit le port de toutes les adresses https://localhost:N du manifeste.
    private static void AlignManifestPort(string manifestPath, int port)
    {
        try
        {
            var content = File.ReadAllText(manifestPath);
            var updated = Regex.Replace(content, @"localhost:\d+", $"localhost:{port}");
            if (updated != content) File.WriteAllText(manifestPath, updated);
        }
        catch (IOException e)
        {
            Console.Error.WriteLine($"[!] Manifeste non aligne sur le port {port} : {e.Message}");
        }
    }

    private static bool CanBind(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    // Lance un second exe en mode serveur : l'installeur lui-même bloquerait là.
    private static void StartServer(string exePath, int port)
    {
        if (IsServerListening(port))
        {
            Console.WriteLine($"[OK] Volet deja servi         (https://localhost:{port})");
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = $"--serve --port {port}",
            WorkingDirectory = Path.GetDirectoryName(exePath),
            UseShellExecute = false,
            CreateNoWindow = true,
        });

        for (var i = 0; i < 40 && !IsServerListening(port); i++) Thread.Sleep(100);
        Console.WriteLine($"[OK] Volet servi              (https://localhost:{port})");
    }

    private static bool IsServerListening(int port)
    {
        try
        {
            using var probe = new TcpClient();
            return probe.ConnectAsync(IPAddress.Loopback, port).Wait(300) && probe.Connected;
        }
        catch { return false; }
    }

    // Le fichier .xlsx est associé à Excel : un double-clic l'ouvre directement.
    private static void OpenWorkbook(string workbook) =>
        Process.Start(new ProcessStartInfo { FileName = workbook, UseShellExecute = true });

    private static bool PathsEqual(string left, string right) =>
        string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    private static int Pause(int exitCode)
    {
        Console.WriteLine("Appuie sur Entree pour fermer cette fenetre.");
        try { Console.ReadLine(); } catch (InvalidOperationException) { }
        return exitCode;
    }

    private static int ReadPort(string[] args)
    {
        var index = Array.IndexOf(args, "--port");
        return index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var p)
            ? p : 3080;
    }

    private static void Banner()
    {
        ConsoleWindow.Show();
        Console.WriteLine("=======================================================");
        Console.WriteLine("  Solrotec OpS pour Excel " + AddinVersion());
        Console.WriteLine("=======================================================");
    }

    private static string AddinVersion()
    {
        try
        {
            using var payload = typeof(Program).Assembly.GetManifestResourceStream(PayloadResource);
            if (payload is null) return "";
            using var zip = new System.IO.Compression.ZipArchive(payload,
                System.IO.Compression.ZipArchiveMode.Read);
            var entry = zip.Entries.FirstOrDefault(
                e => e.FullName.EndsWith("manifest.xml", StringComparison.OrdinalIgnoreCase));
            if (entry is null) return "";
            using var xml = entry.Open();
            var version = XDocument.Load(xml).Root?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "Version")?.Value;
            return string.IsNullOrEmpty(version) ? "" : $"v{version}";
        }
        catch (Exception) { return ""; }   // bannière : jamais bloquante
    }

    // ---------------------------------------------------------------- certificat

    private static X509Certificate2 PrepareCertificate(bool announce)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpsExcelAddin");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "localhost.pfx");

        var existing = LoadExisting(path);
        if (existing is not null) return existing;

        using var created = CreateSelfSigned();
        File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        if (announce) Console.WriteLine("[OK] Certificat local cree");
        return LoadExisting(path)!;
    }

    private static X509Certificate2? LoadExisting(string pfxPath)
    {
        if (!File.Exists(pfxPath)) return null;
        try
        {
            var certificate = X509CertificateLoader.LoadPkcs12(
                File.ReadAllBytes(pfxPath),
                password: null,
                keyStorageFlags: X509KeyStorageFlags.UserKeySet
                               | X509KeyStorageFlags.Exportable
                               | X509KeyStorageFlags.PersistKeySet);
            // Marge de 7 j avant l'expiration.
            return certificate.NotAfter > DateTime.Now.AddDays(7) ? certificate : null;
        }
        catch { return null; }
    }

    private static X509Certificate2 CreateSelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(CertSubject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, true));   // TLS serveur

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());

        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
    }

    private static void TrustCertificate(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (store.Certificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == certificate.Thumbprint))
        {
            Console.WriteLine("[OK] Certificat deja approuve");
            return;
        }

        Console.WriteLine();
        Console.WriteLine(">>> Windows va demander d'installer un certificat pour \"localhost\".");
        Console.WriteLine(">>> Reponds OUI : c'est ce qui autorise Excel a ouvrir le volet en HTTPS.");
        Console.WriteLine();
        using var copy = X509CertificateLoader.LoadCertificate(certificate.RawData);
        store.Add(copy);   // ouvre la confirmation Windows
        Console.WriteLine("[OK] Certificat approuve");
    }

    // --------------------------------------------------------------- manifeste

    private static string? ReadManifestId(string manifestPath)
    {
        var root = XDocument.Load(manifestPath).Root;
        return root?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Id")
            ?.Value;
    }

    private static void RegisterManifest(string manifestPath)
    {
        var id = ReadManifestId(manifestPath);
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("manifest.xml sans <Id>.");

        using var key = Registry.CurrentUser.CreateSubKey(DeveloperKey, writable: true)
                      ?? throw new InvalidOperationException("cle Wef\\Developer inaccessible.");
        key.SetValue(id, Path.GetFullPath(manifestPath), RegistryValueKind.String);

        using var addinKey = key.CreateSubKey(id, writable: true);
        addinKey?.SetValue("UseDirectDebugger", 0, RegistryValueKind.DWord);
        addinKey?.SetValue("UseWebDebugger", 0, RegistryValueKind.DWord);
        addinKey?.SetValue("UseLiveReload", 0, RegistryValueKind.DWord);
    }

    // ------------------------------------------------------------ serveur HTTPS

    private static int Serve(int port, string webRoot, X509Certificate2 certificate)
    {
        TcpListener listener;
        try { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); }
        catch (SocketException error)
        {
            return Fail($"Port {port} inutilisable ({error.SocketErrorCode}). Ferme le programme qui l'occupe, " +
                        $"ou relance avec --port <autre> ET remplace {port} par ce port dans manifest.xml.");
        }

        new Thread(() => Accept(listener, webRoot, certificate)) { IsBackground = true }.Start();
        System.Windows.Forms.Application.Run(new ServerTray(port));
        return 0;
    }

    private static int Fail(string message)
    {
        System.Windows.Forms.MessageBox.Show(message, "Solrotec OpS pour Excel",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Error);
        return 1;
    }

    private static void Accept(TcpListener listener, string webRoot, X509Certificate2 certificate)
    {
        while (true)
        {
            var client = listener.AcceptTcpClient();
            _ = Task.Run(() => HandleClient(client, webRoot, certificate));
        }
    }

    private static async Task HandleClient(TcpClient client, string webRoot, X509Certificate2 certificate)
    {
        using (client)
        {
            SslStream stream = null!;
            try
            {
                stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
                await stream.AuthenticateAsServerAsync(certificate, clientCertificateRequired: false,
                    enabledSslProtocols: System.Security.Authentication.SslProtocols.Tls12
                                       | System.Security.Authentication.SslProtocols.Tls13,
                    checkCertificateRevocation: false);

                var request = await ReadRequestLineAsync(stream);
                if (request is null) return;

                var parts = request.Split(' ');
                var path = parts.Length >= 2 ? ResolvePath(webRoot, parts[1]) : null;

                if (path is null || !File.Exists(path))
                    await WriteResponseAsync(stream, 404, "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                else if (parts[0] is not ("GET" or "HEAD"))
                    await WriteResponseAsync(stream, 405, "text/plain", Encoding.UTF8.GetBytes("Method Not Allowed"));
                else
                    await WriteResponseAsync(stream, 200, ContentType(path), await File.ReadAllBytesAsync(path),
                                             headOnly: parts[0] == "HEAD");
            }
            catch (Exception) when (stream is not null)
            {
                // Échec handshake / réseau : on ferme cette connexion, pas le serveur.
            }
            finally
            {
                if (stream is not null) await stream.DisposeAsync();
            }
        }
    }

    /// Première ligne seulement.
    private static async Task<string?> ReadRequestLineAsync(SslStream stream)
    {
        var buffer = new byte[8192];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total));
            if (read == 0) break;
            total += read;
            var text = Encoding.ASCII.GetString(buffer, 0, total);
            var lineEnd = text.IndexOf("\r\n", StringComparison.Ordinal);
            if (lineEnd >= 0) return text[..lineEnd];
        }
        return null;
    }

    private static string? ResolvePath(string webRoot, string target)
    {
        var path = target.Split('?')[0].Split('#')[0];
        if (path is "/" or "") path = "/taskpane.html";
        path = Uri.UnescapeDataString(path).TrimStart('/');

        var full = Path.GetFullPath(Path.Combine(webRoot, path));
        var root = Path.GetFullPath(webRoot) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html"  => "text/html; charset=utf-8",
        ".js"    => "text/javascript; charset=utf-8",
        ".json"  => "application/json; charset=utf-8",
        ".css"   => "text/css; charset=utf-8",
        ".png"   => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg"   => "image/svg+xml",
        ".ico"   => "image/x-icon",
        ".woff"  => "font/woff",
        ".woff2" => "font/woff2",
        ".map"   => "application/json; charset=utf-8",
        _        => "application/octet-stream",
    };

    private static async Task WriteResponseAsync(SslStream stream, int status, string contentType, byte[] body,
                                                 bool headOnly = false)
    {
        var reason = status switch { 200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" };
        var header = new StringBuilder()
            .Append($"HTTP/1.1 {status} {reason}\r\n")
            .Append($"Content-Type: {contentType}\r\n")
            .Append($"Content-Length: {body.Length}\r\n")
            .Append("Cache-Control: no-store\r\n")
            .Append("Connection: close\r\n\r\n")
            .ToString();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
        if (!headOnly && body.Length > 0) await stream.WriteAsync(body);
        await stream.FlushAsync();
    }
}
