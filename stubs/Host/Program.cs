// Stand-in for the game's start: `dotnet run --project stubs/Host [script]` starts the unit editor with
// the plug-in loaded and reads a player's commands from the script file, else from standard input.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The plug-in folder is BepInEx/plugins under the game's folder (here the current one), so
            // the saves are still there at the next start.
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            using (Session session = new Session(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins")))
            {
                Console.WriteLine("unit editor running, plug-in loaded; saves under " + session.PluginPath + " (help lists the commands)");
                string line;
                while ((line = input.ReadLine()) != null && line.Trim() != "quit")
                {
                    string output = session.Run(line);
                    if (output.Length > 0) Console.WriteLine(output);
                }
            }
            return 0;
        }
    }
}
