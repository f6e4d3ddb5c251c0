using System;
using System.Drawing;
using System.Windows.Forms;

namespace OpsAddinHost;

/// <summary>
/// Icone dans la zone de notification, avec un menu pour arreter le serveur.
/// </summary>
internal sealed class ServerTray : ApplicationContext
{
    private readonly NotifyIcon _icon;

    public ServerTray(int port)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Arreter le volet OpS", null, (_, _) => Stop());

        _icon = new NotifyIcon
        {
            // L'icone du .exe lui-meme.
            Icon = OwnIcon(),
            Text = $"Volet OpS servi sur https://localhost:{port}",
            ContextMenuStrip = menu,
            Visible = true,
        };
    }

    private void Stop()
    {
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }

    private static Icon OwnIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        }
        catch (Exception)
        {
            return SystemIcons.Application;
        }
    }
}
