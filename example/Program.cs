using System;
using System.Linq;
using AAABuildMenu.Example;

// Starts the mod as the mod loader and the game would, then reads commands from standard input, one a
// line (see README.md). "--plugin GUID" adds another installed plugin.
string[] plugins = args.Select((a, i) => (a, i)).Where(p => p.i > 0 && args[p.i - 1] == "--plugin").Select(p => p.a).ToArray();
Host host = Host.Start(plugins);
string line;
while (!host.Quit && (line = Console.ReadLine()) != null) {
  Console.WriteLine("> " + line);
  Console.Write(host.Run(line));
}
