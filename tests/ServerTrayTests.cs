using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace OpsAddinHost.Tests;

public class ServerTrayTests
{
    [Fact]
    public void Stop_item_of_the_menu_ends_the_message_loop()
    {
        var returned = false;
        var loop = new Thread(() =>
        {
            // Comme Serve : Application.Run sur l'icone de notification.
            var tray = (ApplicationContext)Activator.CreateInstance(
                Type.GetType("OpsAddinHost.ServerTray, OpsAddinHost", throwOnError: true)!, 3080);
            var icon = (NotifyIcon)tray.GetType()
                .GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray);
            var stop = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single();
            EventHandler? click = null;
            click = (_, _) =>
            {
                Application.Idle -= click;
                stop.PerformClick();
            };
            Application.Idle += click;
            Application.Run(tray);
            returned = true;
        }) { IsBackground = true };
        loop.SetApartmentState(ApartmentState.STA);
        loop.Start();

        Assert.True(loop.Join(TimeSpan.FromSeconds(30)));
        Assert.True(returned);
    }
}
