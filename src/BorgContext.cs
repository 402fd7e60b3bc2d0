namespace WarPOSBorg;

/// <summary>
/// The tray agent: loads the settings, starts the local discovery and shows the icon with its menu.
/// </summary>
sealed class BorgContext : ApplicationContext
{
    readonly LocalDiscovery discovery;
    readonly NotifyIcon icon;

    public BorgContext()
    {
        var settings = BorgSettings.Load();
        // The first start gives the agent its id; saving keeps it and writes every field for the user.
        if (string.IsNullOrEmpty(settings.AgenteId))
        {
            settings.AgenteId = Guid.NewGuid().ToString();
            settings.Save();
        }

        discovery = new LocalDiscovery(settings.AgenteId);
        discovery.Start();

        var menu = new ContextMenuStrip();
        menu.Items.Add(discovery.Status).Enabled = false;
        menu.Items.Add("Servidor: " + settings.NombreServidor).Enabled = false;
        menu.Items.Add("Salir", null, (_, _) => ExitThread());
        icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "WarPOS-borg",
            ContextMenuStrip = menu,
            Visible = true
        };
    }

    protected override void ExitThreadCore()
    {
        icon.Visible = false;
        icon.Dispose();
        discovery.Dispose();
        base.ExitThreadCore();
    }
}
