using System;

namespace LethalEcology.Example
{
    /// <summary>
    /// The host example: builds the game world, loads the plug-in as the mod loader does, then reads host verbs
    /// (land, leave, spawn, stun, kill, key, credits, scene) or terminal lines from standard input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            World world = World.Build(args.Length > 0 ? args[0] : "GameRoot");
            world.LoadPlugin();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                Console.WriteLine(world.Run(line));
            }
        }
    }
}
