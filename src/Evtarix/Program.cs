#nullable disable
namespace Evtarix;

/// <summary>Entry point, plus a headless mode that manages the tunnel service.</summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms requires a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Elevated + headless: manage the tunnel service.
        if (args.Length == 2 && args[0] == "/service")
        {
            // Only exactly two arguments starting with "/service" take this path, and the second
            // is handed to the service.
            Tunnel.Service.Run(args[1]);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
