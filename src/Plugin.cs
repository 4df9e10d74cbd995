using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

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

        public static void Tip(string title, string body)
        {
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(title, body);
        }
    }
}
