using System;
using System.IO;
using LethalEcology.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalEcology.Tests
{
    /// <summary>
    /// One game world for the whole run: the plug-in loads once, as in the game, and its state is static.
    /// A test that needs a fresh ecology switches to a save name of its own.
    /// </summary>
    public static class Game
    {
        private static World _world;

        public static World World => _world ??= Start();
        public static string Root { get; private set; }

        private static World Start()
        {
            Root = Path.Combine(Path.GetTempPath(), "LethalEcologyTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"), "[General]\n# Pens in the hold\nHoldPens = 6\n");
            World world = World.Build(Root);
            world.LoadPlugin();
            return world;
        }

        public static string Type(string line) => World.Type(line);

        /// <summary>Switches the game to a new save, so the ecology starts from nothing.</summary>
        public static string NewSave()
        {
            string name = "Test" + Guid.NewGuid().ToString("N").Substring(0, 8);
            World.Network.currentSaveFileName = name;
            return name;
        }

        /// <summary>What the HUD shows as tips while the action runs.</summary>
        public static string Tips(Action action)
        {
            TextWriter console = Console.Out;
            var tips = new StringWriter();
            Console.SetOut(tips);
            try { action(); }
            finally { Console.SetOut(console); }
            return tips.ToString();
        }

        public static string SidecarPath(string saveName) => Path.Combine(Root, "BepInEx", "config", "LethalEcology", "saves", saveName + ".json");
    }
}
