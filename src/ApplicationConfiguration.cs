namespace WarPOSBorg;

// net48 has no source generator for this class; this does what the generated one does.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
