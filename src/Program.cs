/*
 * Starts the WinForms app with BorgContext, allowing one instance per session through a named
 * mutex held until Main returns.
 */
namespace WarPOSBorg;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        using var mutex = new Mutex(true, @"Local\WarPOS-borg-single-instance", out var firstInstance);
        if (!firstInstance)
        {
            MessageBox.Show("WarPOS-borg ya está ejecutándose.");
            return;
        }
        Application.Run(new BorgContext());
    }
}
