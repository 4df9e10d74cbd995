/*
 * Assembles a small scene of game objects (network host, HUD, ship with its inner room, player,
 * round, three levels sharing creature types, round manager and a terminal with credits) and turns
 * each host verb into direct calls on them. Run splits a line into a verb and its argument and
 * dispatches it, and any other verb is typed at the terminal. Creatures made by spawn go into the
 * round manager's SpawnedEnemies list, which stun, kill and leave then search or clear. Build must
 * run first, since it sets the loader's root folder and every object the verbs read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace LethalEcology.Example
{
    /// <summary>
    /// A small game world built through the stand-in, and the game's part of each host verb. The example and
    /// the tests share it.
    /// </summary>
    public class World
    {
        public StartOfRound Round;
        public RoundManager Manager;
        public Terminal Terminal;
        public PlayerControllerB Player;
        public GameNetworkManager Network;
        public NetworkManager Netcode;

        public static World Build(string gameRoot)
        {
            // Points the loader's folders at gameRoot/BepInEx, so the plug-in's config file is
            // read from gameRoot/BepInEx/config.
            Paths.SetGameRoot(gameRoot);
            var world = new World();
            world.Netcode = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // The host is started before anything else exists; the plug-in's key handling and the
            // eco terminal's actions only act when StartOfRound reports IsServer.
            world.Netcode.StartHost();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            GameObject ship = new GameObject("Ship");
            ship.transform.position = new Vector3(12f, 0f, -6f);
            GameObject inside = new GameObject("ShipInside");
            inside.transform.SetParent(ship.transform, false);
            // The local position is set after parenting with worldPositionStays false, so the room
            // sits 1 above the ship: (12, 0, -6) becomes (12, 1, -6), where the player is then
            // placed.
            inside.transform.localPosition = new Vector3(0f, 1f, 0f);
            world.Player = new GameObject("Player").AddComponent<PlayerControllerB>();
            world.Player.transform.position = inside.transform.position;
            world.Network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            world.Network.localPlayerController = world.Player;
            world.Network.currentSaveFileName = "LCSaveFile1";
            world.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            world.Round.shipLandingPosition = ship.transform;
            world.Round.insideShipPositions = new[] { inside.transform };
            world.Round.shipInnerRoomBounds = inside.AddComponent<Collider>();
            // Level ids 0, 1 and 2 equal their positions in this array, and Land passes levelID to
            // ChangeLevel.
            world.Round.levels = new[]
            {
                Level(0, "41 Experimentation", "B", 6, 8, 6,
                    new[] { Enemy("Hoarding Bug", 1f, 8), Enemy("Snare Flea", 1f, 4), Enemy("Bunker Spider", 3f, 2), Enemy("Crawler", 3f, 3), Enemy("Spring", 1f, 5, stunnable: false) },
                    new[] { Enemy("Eyeless Dog", 2f, 8), Enemy("Old Bird", 3f, 3), Enemy("Earth Leviathan", 2f, 2, stunnable: false) },
                    new[] { Enemy("Manticoil", 1f, 10), Enemy("Circuit Bee", 1f, 6), Enemy("Roaming Locust", 1f, 5) }),
                Level(1, "220 Assurance", "D", 8, 10, 7,
                    new[] { Enemy("Hoarding Bug", 1f, 8), Enemy("Spore Lizard", 1f, 2), Enemy("Flowerman", 3f, 1), Enemy("Jester", 3f, 1) },
                    new[] { Enemy("Baboon Hawk", 1f, 12), Enemy("Giant Sapsucker", 3f, 2), Enemy("Forest Keeper", 3f, 3) },
                    new[] { Enemy("Manticoil", 1f, 10), Enemy("Roaming Locust", 1f, 5) }),
                Level(2, "56 Vow", "C", 7, 8, 6,
                    new[] { Enemy("Snare Flea", 1f, 4), Enemy("Crawler", 3f, 3), Enemy("Nutcracker", 1f, 3), Enemy("Butler", 2f, 2) },
                    new[] { Enemy("Eyeless Dog", 2f, 8), Enemy("Forest Keeper", 3f, 3) },
                    new[] { Enemy("Circuit Bee", 1f, 6), Enemy("Manticoil", 1f, 10) })
            };
            world.Manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            GameObject terminalObject = new GameObject("Terminal");
            world.Terminal = terminalObject.AddComponent<Terminal>();
            world.Terminal.screenText = terminalObject.AddComponent<TMP_InputField>();
            // The ship starts with 900 credits, which EcoTerminal's paid actions draw from.
            world.Terminal.groupCredits = 900;
            return world;
        }

        // Each creature is one EnemyType shared by every level that lists it, as in the game.
        private static readonly Dictionary<string, EnemyType> Types = new Dictionary<string, EnemyType>();

        private static EnemyType Enemy(string name, float power, int maxCount, bool stunnable = true)
        {
            // A name seen before returns the cached type and ignores the other arguments: Hoarding
            // Bug listed again for Assurance keeps power 1 and cap 8 from Experimentation. The
            // cache is static, so a second Build reuses the same types.
            if (Types.TryGetValue(name, out EnemyType known)) return known;
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            // Spaces are dropped for the asset name, so Hoarding Bug becomes HoardingBug and its
            // prefab HoardingBugPrefab, the suffix Scene filters out.
            type.name = name.Replace(" ", "");
            type.enemyName = name;
            type.PowerLevel = power;
            type.MaxCount = maxCount;
            type.canBeStunned = stunnable;
            // The prefab carries a network object, an AI that points back at its type, a nav
            // agent, an animator and a rigidbody, and each spawned copy gets all of them.
            type.enemyPrefab = new GameObject(type.name + "Prefab");
            type.enemyPrefab.AddComponent<NetworkObject>();
            EnemyAI ai = type.enemyPrefab.AddComponent<EnemyAI>();
            ai.enemyType = type;
            ai.agent = type.enemyPrefab.AddComponent<NavMeshAgent>();
            ai.creatureAnimator = type.enemyPrefab.AddComponent<Animator>();
            type.enemyPrefab.AddComponent<Rigidbody>();
            return Types[name] = type;
        }

        private static SelectableLevel Level(int id, string name, string risk, int inside, int outside, int daytime, EnemyType[] insideEnemies, EnemyType[] outsideEnemies, EnemyType[] daytimeEnemies)
        {
            SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
            // The leading number is dropped: 41 Experimentation has its first space at index 2,
            // giving ExperimentationLevel.
            level.name = name.Substring(name.IndexOf(' ') + 1) + "Level";
            level.levelID = id;
            level.PlanetName = name;
            level.riskLevel = risk;
            level.maxEnemyPowerCount = inside;
            level.maxOutsideEnemyPowerCount = outside;
            level.maxDaytimeEnemyPowerCount = daytime;
            foreach (EnemyType type in insideEnemies) level.Enemies.Add(new SpawnableEnemyWithRarity(type, 30));
            // These flags are set on the shared type, so a creature listed outside on any level is
            // marked outside wherever it appears. Every entry gets rarity 30.
            foreach (EnemyType type in outsideEnemies) { type.isOutsideEnemy = true; level.OutsideEnemies.Add(new SpawnableEnemyWithRarity(type, 30)); }
            foreach (EnemyType type in daytimeEnemies) { type.isDaytimeEnemy = true; level.DaytimeEnemies.Add(new SpawnableEnemyWithRarity(type, 30)); }
            return level;
        }

        /// <summary>The mod loader's part: the plug-in is a component on a manager object.</summary>
        public void LoadPlugin()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>Runs one host verb and returns what it prints; any other line is typed at the terminal.</summary>
        public string Run(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            // The verb is matched case-sensitively, so Land or LAND falls through to the terminal,
            // as eco commands do.
            string verb = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "land": return Land(argument);
                case "leave": Leave(); return "The ship has left.";
                case "spawn": return Spawn(argument) is EnemyAI spawned ? spawned.enemyType.enemyName + " spawned at " + spawned.transform.position + "." : "No creature named '" + argument + "'.";
                case "stun": return Stun(argument);
                case "kill": return Kill(argument);
                case "key": return Key(argument);
                case "credits": return "Credits: $" + Terminal.groupCredits;
                case "scene": return Scene();
                default: return Type(line);
            }
        }

        public string Land(string moon)
        {
            // Matching is a case-insensitive substring of the planet name, so exp finds 41
            // Experimentation and the first listed level wins. Empty text would match every level,
            // since IndexOf of an empty string is 0, so the length check refuses it.
            SelectableLevel level = Round.levels.FirstOrDefault(l => l.PlanetName.IndexOf(moon, StringComparison.OrdinalIgnoreCase) >= 0);
            if (level == null || moon.Length == 0) return "No moon named '" + moon + "'.";
            Round.ChangeLevel(level.levelID);
            Round.ArriveAtLevel();
            Manager.RefreshEnemiesList();
            return "Landed on " + level.PlanetName + ".";
        }

        // The round ends: its creatures are gone with it.
        public void Leave()
        {
            Round.ShipHasLeft();
            // Bodies are destroyed before the list is cleared. Clearing first would leave them in
            // the scene with nothing referring to them.
            foreach (EnemyAI enemy in Manager.SpawnedEnemies) UnityEngine.Object.Destroy(enemy.gameObject);
            Manager.SpawnedEnemies.Clear();
        }

        public EnemyAI Spawn(string creature)
        {
            // Any creature in the cached catalog can spawn, whichever moon is current; the name
            // must match exactly, ignoring case.
            EnemyType type = Types.Values.FirstOrDefault(t => string.Equals(t.enemyName, creature, StringComparison.OrdinalIgnoreCase));
            if (type == null) return null;
            // The body appears 2 along x from the player: with the player at (12, 1, -6) that is
            // (14, 1, -6).
            GameObject body = UnityEngine.Object.Instantiate(type.enemyPrefab, Player.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity, null);
            EnemyAI enemy = body.GetComponent<EnemyAI>();
            // Registering the creature here is what lets stun, kill, leave and the plug-in's
            // capture find it.
            Manager.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        public string Stun(string creature)
        {
            EnemyAI enemy = Living(creature);
            if (enemy == null) return "No living " + creature + " here.";
            if (!enemy.enemyType.canBeStunned) return enemy.enemyType.enemyName + " cannot be stunned.";
            // The plug-in's capture only takes creatures whose timer is above zero, so setting it
            // to 1 makes this one capturable.
            enemy.stunNormalizedTimer = 1f;
            return enemy.enemyType.enemyName + " is stunned.";
        }

        public string Kill(string creature)
        {
            EnemyAI enemy = Living(creature);
            if (enemy == null) return "No living " + creature + " here.";
            // The dead creature stays in SpawnedEnemies. Living skips it through isEnemyDead, so a
            // second kill finds the next living one or none.
            enemy.KillEnemy();
            return enemy.enemyType.enemyName + " killed.";
        }

        /// <summary>
        /// Null entries, including destroyed Unity objects, are skipped, and the first match in
        /// spawn order is returned.
        /// </summary>
        private EnemyAI Living(string creature) =>
            Manager.SpawnedEnemies.FirstOrDefault(e => e != null && !e.isEnemyDead && string.Equals(e.enemyType.enemyName, creature, StringComparison.OrdinalIgnoreCase));

        public string Key(string name)
        {
            // Parsing ignores case, so f9 gives F9. Enum.TryParse also accepts numeric text such
            // as 5.
            if (!Enum.TryParse(name, true, out Key key)) return "No key named '" + name + "'.";
            Engine.Frame(key);
            return "Pressed " + key + ".";
        }

        /// <summary>Types a line at the terminal and submits it, as the player does; returns what the screen shows.</summary>
        public string Type(string line)
        {
            Terminal.terminalInUse = true;
            // The line is appended after a blank line, and textAdded is set to its length so the
            // terminal treats those last characters as what the player typed when OnSubmit runs.
            Terminal.screenText.text += "\n\n" + line;
            Terminal.textAdded = line.Length;
            Terminal.OnSubmit();
            // The whole screen text is returned, not only the reply.
            return Terminal.screenText.text;
        }

        public string Scene()
        {
            var sb = new StringBuilder();
            // Prefabs are assets, not part of the scene.
            foreach (GameObject root in Engine.SceneRoots().Where(g => !g.name.EndsWith("Prefab"))) Tree(sb, root.transform, 0);
            return sb.ToString().TrimEnd();
        }

        private static void Tree(StringBuilder sb, Transform node, int depth)
        {
            // Each level of depth adds two spaces of indent, and the world position is printed:
            // ShipInside under Ship prints indented two spaces with (12, 1, -6).
            sb.AppendLine(new string(' ', depth * 2) + node.gameObject.name + " " + node.position);
            // Enumerating a Transform yields its direct children, so the recursion walks the whole
            // subtree depth-first.
            foreach (Transform child in node) Tree(sb, child, depth + 1);
        }
    }
}
