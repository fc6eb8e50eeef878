namespace Evtarix;

/// <summary>The start-up settings that newer SDKs generate and net48 lacks.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
