using System;
using System.Linq;
using System.Windows;

namespace BrivoBex
{
    internal static class Program
    {
        /// <summary>
        /// WPF requires its UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var application = new Application();
            var controller = new AppController { StartInTray = args.Contains("--tray") };
            application.Run(controller.Window);
        }
    }
}
