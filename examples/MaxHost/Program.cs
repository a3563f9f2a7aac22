// Does 3ds Max's part for the plug-in, and no more: it calls ApplicationManager.AssemblyMain as 3ds
// Max does for each assembly in bin/assemblies, then runs the three items of the TelvoNex menu on
// typed commands. WPF runs on Windows only.
using NortaRio;
using System;
using System.Threading;
using System.Windows;

namespace MaxHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application app = new Application() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            ApplicationManager.AssemblyMain();
            new Thread(() =>
            {
                Console.WriteLine("Commands: show, settings, about, quit");
                string command;
                while ((command = Console.ReadLine()) != null && command != "quit")
                {
                    app.Dispatcher.Invoke(() =>
                    {
                        switch (command)
                        {
                            case "show":
                                _ = ApplicationManager.Show();
                                break;
                            case "settings":
                                new CuiActionCommand_ShowSettingsWindow().Execute(null);
                                break;
                            case "about":
                                new CuiActionCommand_ShowAboutWindow().Execute(null);
                                break;
                        }
                    });
                }
                app.Dispatcher.Invoke(app.Shutdown);
            }) { IsBackground = true }.Start();
            app.Run();
        }
    }
}
