// Stand-in for the PCB design host program: it does the host's part and no more. It creates the
// client, loads the plug-in through its factory, takes the module (which registers its commands),
// and launches the command named by the first argument with the second as its parameter string.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Host COMMAND [PARAMETERS]");
                return 2;
            }
            var client = new DXP.Client();
            var module = new CSharpPlugin.PluginFactory().InvokePluginFactory(client) as DXP.ServerModule;
            if (module == null)
            {
                Console.Error.WriteLine("the plug-in gave no module; its load log says why");
                return 1;
            }
            client.AddServerModule(module);
            if (!module.CommandLauncher.LaunchCommand(args[0], null, args.Length > 1 ? args[1] : null))
            {
                Console.Error.WriteLine("no command named " + args[0]);
                return 1;
            }
            return 0;
        }
    }
}
