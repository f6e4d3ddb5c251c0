using System.IO.Compression;
using Xunit;

namespace OpsAddinHost.Tests;

public class RepairTests
{
    [Fact]
    public void Workbook_reference_is_realigned_on_the_installed_manifest()
    {
        var home = Host.NewHome();
        var installed = Host.InstallDirectory(home);
        Directory.CreateDirectory(installed);
        File.WriteAllText(Path.Combine(installed, "manifest.xml"),
            """<OfficeApp xmlns="http://schemas.microsoft.com/office/appforoffice/1.1"><Id>6f1c2b3a-0000-4000-8000-000000000002</Id><Version>2.3.4.5</Version></OfficeApp>""");
        var workbook = Path.Combine(home, "classeur.xlsx");
        using (var zip = ZipFile.Open(workbook, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("xl/webextensions/webextension.xml").Open()))
            writer.Write("""<we:webextension xmlns:we="http://schemas.microsoft.com/office/webextensions/webextension/2010/11" id="{00000000-0000-0000-0000-000000000001}"><we:reference id="00000000-0000-0000-0000-000000000001" version="1.0.0.0" store="developer" storeType="Registry"/></we:webextension>""");

        var (exitCode, output) = Host.Run(home, Host.Exe, workbook);

        Assert.Equal(0, exitCode);
        Assert.Contains("classeur.xlsx realigne sur la version 2.3.4.5", output);
        var xml = Host.WebExtension(workbook);
        Assert.Contains("""id="{6f1c2b3a-0000-4000-8000-000000000002}">""", xml);
        Assert.Contains("""<we:reference id="6f1c2b3a-0000-4000-8000-000000000002" version="2.3.4.5" """, xml);
    }

    [Fact]
    public void Repair_before_any_install_fails()
    {
        var home = Host.NewHome();

        var (exitCode, output) = Host.Run(home, Host.Exe, Path.Combine(home, "classeur.xlsx"));

        Assert.Equal(1, exitCode);
        Assert.Contains("Add-in pas encore installe", output);
    }
}
