// The start: dotnet run --project example -- <script file> [--root DIR] [--craft FILE] [--vessel FILE]... [--log]
// Boots the game stand-in with the parts loaded, puts the craft in flight with one kOS
// processor on it (and each --vessel craft beside it), runs the script there, then saves the vessel's modules (saved.craft in the root folder).
using System;
using System.Collections.Generic;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = null, root = "run", craft = Path.Combine(AppContext.BaseDirectory, "ship.craft");
            bool log = false;
            var vessels = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--craft" && i + 1 < args.Length) craft = args[++i];
                else if (args[i] == "--vessel" && i + 1 < args.Length) vessels.Add(args[++i]);
                else if (args[i] == "--log") log = true;
                else script = args[i];
            }
            if (script == null)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <script.ks> [--root DIR] [--craft FILE] [--vessel FILE]... [--log]");
                return 2;
            }
            if (!File.Exists(script))
            {
                Console.Error.WriteLine("no such script: " + script);
                return 2;
            }
            var host = new Host(root);
            if (log) host.LogEcho = Console.Out;
            host.Boot(craft);
            foreach (var v in vessels) host.AddVessel(v);
            new Script(host, Console.Out).Run(File.ReadAllText(script));
            host.Save();
            Console.Out.Flush();
            return 0;
        }
    }
}
