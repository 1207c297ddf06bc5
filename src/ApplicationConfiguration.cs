namespace CyraLor;

/// <summary>What the .NET 6+ template generates; net48 needs it written out.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
