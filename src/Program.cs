using System;
using System.Configuration;
using System.Linq;
using System.Windows;

namespace HelpdeskClient
{
    /// <summary>
    /// The start: builds the core from App.config, lets the window subscribe, then starts the core.
    /// "/tray" starts hidden in the tray.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            var core = new HelpdeskCore(AppDomain.CurrentDomain.BaseDirectory, settings["ApiBaseUrl"], int.Parse(settings["UdpPort"]));
            bool startInTray = args.Any(a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase));
            var window = new MainWindow(core, startInTray);
            PortableLogger.Info("Programm gestartet.");
            _ = core.Start();
            new Application().Run(window);
        }
    }
}
