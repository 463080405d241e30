/*
 * Stand-in for the iikoFront cash register program, which can't run here. Like the cash register,
 * it sets PluginContext, finds the IFrontPlugin class in KitchenDisplaySystemPlugin.dll in the
 * plugin's folder (this program's folder) and creates it; on quit it disposes the plugin and ends
 * the process. Typed commands play the cashier: list and press the plugins menu buttons, read
 * the data file again.
 *
 * Usage: mono FrontHost.exe [data file] [configs directory]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Resto.Front.Api;

namespace FrontHost
{
    public static class Program
    {
        private const string PluginFileName = "KitchenDisplaySystemPlugin.dll";

        public static int Main(string[] args)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            Console.OutputEncoding = new UTF8Encoding(false);
            var front = new FrontStandIn(
                Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(folder, "sample-data.json")),
                Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(folder, "configs")));
            PluginContext.Initialize(front, front, front, front);
            var pluginType = Assembly.LoadFrom(Path.Combine(folder, PluginFileName)).GetTypes()
                .First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);

            Console.WriteLine("Commands: buttons | press N | reload | quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case "buttons":
                            for (var i = 0; i < front.MenuButtons.Count; i++)
                                Console.WriteLine($"{i + 1}. {front.MenuButtons[i].Caption}");
                            break;
                        case "press":
                            front.MenuButtons[int.Parse(words[1]) - 1].Callback((front, null));
                            break;
                        case "reload":
                            Console.WriteLine($"Data file read again: {front.Reload()} notification(s) raised.");
                            break;
                        case null:
                            break;
                        default:
                            Console.WriteLine("Unknown command: " + line);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Command failed: " + ex.Message);
                }
            }

            plugin.Dispose();
            // The cash register's exit also ends the threads the plugin left running.
            Environment.Exit(0);
            return 0;
        }
    }
}
