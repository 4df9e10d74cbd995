/*
 * Loads as a BepInEx plug-in. Awake binds the config entries, applies every Harmony patch in the
 * assembly and initializes the ecology runtime, in that order. On the host, Update checks the
 * configured capture key and F9, which toggles the specimen hold, each frame. A capture picks the
 * nearest stunned creature in reach and hands it to EcologyRuntime; on success the creature is
 * despawned and the hold updated, and the result shows as a HUD tip.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalEcology
{
    [BepInPlugin(Guid, "Lethal Ecology", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "LethalEcology";

        public static ManualLogSource Log;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<EcoProfile> Profile;
        public static ConfigEntry<int> HoldPens;
        public static ConfigEntry<float> ApexPower;
        public static ConfigEntry<string> CaptureKeyName;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Handle the eco terminal commands.");
            Profile = Config.Bind("General", "Profile", EcoProfile.FullEcology, "FullEcology writes budgets, rarities and caps into each level; CanonFirst keeps the game's own spawn values.");
            HoldPens = Config.Bind("General", "HoldPens", 4, "Specimen Hold pens, 1 to 8.");
            ApexPower = Config.Bind("General", "ApexPower", 12f, "Outside power taken by each apex territory resident.");
            CaptureKeyName = Config.Bind("General", "CaptureKey", "F8", "Key that captures a stunned creature within 5 m.");
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            EcologyRuntime.Initialize();
            Log.LogInfo("Lethal Ecology loaded.");
        }

        // The capture key and the hold-deck key are read each frame, on the host only.
        private void Update()
        {
            StartOfRound start = StartOfRound.Instance;
            Keyboard keyboard = Keyboard.current;
            // On a client, or with no round or no keyboard, neither key is checked.
            if (start == null || !start.IsServer || keyboard == null) return;
            if (keyboard[CaptureKey()].wasPressedThisFrame) Capture();
            if (keyboard[Key.F9].wasPressedThisFrame) SpecimenHold.Toggle();
        }

        private static Key CaptureKey()
        {
            // The name is parsed every frame, ignoring case, so f10 gives F10. Text that fails to
            // parse, a number that is not a defined key, or None all fall back to F8.
            return Enum.TryParse(CaptureKeyName.Value, true, out Key key) && Enum.IsDefined(typeof(Key), key) && key != Key.None ? key : Key.F8;
        }

        // Takes the nearest stunned, living creature within 5 m of the host player; it leaves the moon once held.
        private static void Capture()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            RoundManager round = RoundManager.Instance;
            EnemyAI target = null;
            // Reach is 5 m inclusive, and stunned means a timer above zero. Ties in distance keep
            // list order, since OrderBy is stable.
            if (player != null && round != null)
                target = round.SpawnedEnemies
                    .Where(e => e != null && !e.isEnemyDead && e.stunNormalizedTimer > 0f && Vector3.Distance(e.transform.position, player.transform.position) <= 5f)
                    .OrderBy(e => Vector3.Distance(e.transform.position, player.transform.position))
                    .FirstOrDefault();
            // TryCapture is called even when no target was found, and its message is shown either
            // way.
            if (EcologyRuntime.TryCapture(target, out string message))
            {
                round.DespawnEnemyOnServer(target.NetworkObject);
                SpecimenHold.OnSpecimenAdded();
            }
            Tip("Specimen Hold", message);
        }

        public static void Tip(string title, string body)
        {
            // With no HUD, the tip is dropped without notice.
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(title, body);
        }
    }
}
