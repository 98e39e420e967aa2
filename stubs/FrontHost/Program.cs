// Stand-in for the POS host's part of starting the plug-in: loads Resto.Front.Api.SberbankPlugin.dll
// in its own AppDomain with the dll's .config, installs the in-memory host there (log, messages and
// printed documents to the console; config and data folders under the folder given on the command
// line, else the current one), creates the IFrontPlugin class, reports shutdown requests, disposes it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.StandIn;

namespace FrontHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var plugin = Path.Combine(bin, "Resto.Front.Api.SberbankPlugin.dll");
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                // Mono's settings provider reads the entry program's .config, so the plug-in's domain
                // runs this program again; FrontHost.exe.config is built from the plug-in's app.config.
                var domain = AppDomain.CreateDomain("SberbankPlugin", null,
                    new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = plugin + ".config" });
                domain.ExecuteAssembly(typeof(Program).Assembly.Location, args);
                AppDomain.Unload(domain);
                return;
            }

            var host = Host.Install(Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory()), Console.Out);
            var type = Assembly.LoadFrom(plugin).GetTypes().First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Console.WriteLine("Creating " + type.FullName);
            var instance = (IFrontPlugin)Activator.CreateInstance(type);
            Console.WriteLine("Shutdown requests: " + string.Join("; ", host.ShutdownRequests.Select(r => r ?? "(no reason)")));
            instance.Dispose();
            Console.WriteLine("Disposed " + type.FullName);
        }
    }
}
