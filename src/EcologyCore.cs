/*
 * Places marker models around the ship's landing spot for each moon territory, and hooks the
 * ecology runtime into the game's round lifecycle through Harmony patches. On the host, each level
 * change or arrival first updates EcologyRuntime and then rebuilds, in order, the specimen hold
 * replicas, the cultivation visuals and the territory anchors. Refreshing the enemy list applies
 * ecology data to the current level and then recomputes runtime caps. Ship departure pulls the
 * local player out of the hold before saving, enemy kills are reported to the runtime, and
 * terminal input is offered to EcoTerminal before vanilla parsing. Each patch catches and logs its
 * own exceptions, so a failure never propagates into the game method it follows.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LethalEcology
{
    public static class TerritoryAnchors
    {
        /// <summary>
        /// Single parent object for every anchor; _levelKey records which level it was built for,
        /// so a level switch destroys the whole root rather than only its children.
        /// </summary>
        private static GameObject _root;
        private static string _levelKey = "";

        /// <summary>
        /// Rebuilds all anchors from scratch on every call: the old children are destroyed, then
        /// one anchor is built per surviving territory. A null level, a missing moon state or a
        /// missing landing position leaves nothing new built.
        /// </summary>
        public static void Refresh(SelectableLevel level)
        {
            if (level == null) return;
            MoonState moon = EcologyRuntime.GetOrCreate(level);
            if (moon == null) return;
            string key = EcologyRuntime.LevelKey(level);
            if (_root != null && _levelKey != key) { CultivationVisuals.DestroyWithMaterials(_root); _root = null; }
            if (_root == null) { _root = new GameObject("LethalEcology_TerritoryAnchors"); _levelKey = key; }
            foreach (Transform child in _root.transform) CultivationVisuals.DestroyWithMaterials(child.gameObject);

            StartOfRound start = StartOfRound.Instance;
            // This check comes after the clear, so without a ship landing position the root stays
            // empty instead of keeping stale anchors.
            if (start == null || start.shipLandingPosition == null) return;
            Vector3 center = start.shipLandingPosition.position;
            int slot = 0;
            // Sorting by Type then Id gives each territory the same slot on every rebuild, which
            // keeps its bearing stable.
            foreach (TerritoryState t in moon.Territories.Values.OrderBy(t => t.Type).ThenBy(t => t.Id))
            {
                // Destroyed territories still use up a slot, so the remaining anchors keep their
                // positions instead of shifting around the ring.
                if (t.Destroyed) { slot++; continue; }
                // Anchors ring the landing spot at a fixed radius per type and are set down on the terrain below.
                float bearing = (slot * 137 + (t.Type == "Relay" ? 12 : 64)) * Mathf.Deg2Rad;
                float radius = t.Type == "Relay" ? 34f : 25f;
                Vector3 raw = center + new Vector3(Mathf.Cos(bearing) * radius, 0f, Mathf.Sin(bearing) * radius);
                Vector3 position = Ground(raw, center.y);
                if (t.Type == "Relay") BuildRelay(t, position, slot); else BuildBurrow(t, position, slot);
                slot++;
            }
        }

        public static void Clear()
        {
            if (_root != null) CultivationVisuals.DestroyWithMaterials(_root);
            _root = null; _levelKey = "";
        }

        /// <summary>
        /// Casts straight down from 40 units above the point for 100 units, so ground up to 60
        /// units below it is found. All layers are tested and triggers are ignored; on a miss, x
        /// and z are kept and the landing height is used.
        /// </summary>
        private static Vector3 Ground(Vector3 position, float fallbackY)
        {
            if (Physics.Raycast(position + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 100f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point;
            return new Vector3(position.x, fallbackY, position.z);
        }

        /// <summary>
        /// Every part is placed in local coordinates under the anchor, so the grounded anchor
        /// position sets the base and the rest stacks above it, ending in a red point light just
        /// over the core.
        /// </summary>
        private static void BuildRelay(TerritoryState territory, Vector3 position, int index)
        {
            GameObject anchor = new GameObject("Relay_" + territory.Id);
            anchor.transform.SetParent(_root.transform, false);
            anchor.transform.position = position;
            Color dark = new Color(0.22f, 0.24f, 0.27f), metal = new Color(0.34f, 0.38f, 0.42f);
            MakeBox(anchor.transform, "RelayBase", new Vector3(0f, 0.30f, 0f), new Vector3(2.8f, 0.6f, 2.8f), dark);
            MakeCylinder(anchor.transform, "RelayTower", new Vector3(0f, 3.7f, 0f), new Vector3(0.45f, 3.4f, 0.45f), metal);
            MakeCylinder(anchor.transform, "RelayRing.Lower", new Vector3(0f, 2.4f, 0f), new Vector3(1.15f, 0.08f, 1.15f), metal);
            MakeCylinder(anchor.transform, "RelayRing.Upper", new Vector3(0f, 5.7f, 0f), new Vector3(0.80f, 0.08f, 0.80f), metal);
            MakeCylinder(anchor.transform, "RelayDish", new Vector3(0f, 7.1f, 0f), new Vector3(1.3f, 0.16f, 1.3f), new Color(0.55f, 0.58f, 0.6f));
            MakeSphere(anchor.transform, "RelayCore", new Vector3(0f, 7.25f, 0f), new Vector3(0.32f, 0.32f, 0.32f), new Color(1f, 0.18f, 0.12f));
            GameObject lamp = new GameObject("RelayWarningLight");
            lamp.transform.SetParent(anchor.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 7.55f, 0f);
            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point; light.range = 9f; light.intensity = 2f; light.color = new Color(1f, 0.12f, 0.08f);
        }

        private static void BuildBurrow(TerritoryState territory, Vector3 position, int index)
        {
            GameObject anchor = new GameObject("Burrow_" + territory.Id);
            anchor.transform.SetParent(_root.transform, false);
            anchor.transform.position = position;
            Color soil = new Color(0.26f, 0.19f, 0.13f);
            MakeSphere(anchor.transform, "BurrowMound", new Vector3(0f, 0.15f, 0f), new Vector3(3.4f, 0.65f, 3.4f), soil);
            MakeCylinder(anchor.transform, "BurrowHole", new Vector3(0f, 0.48f, 0f), new Vector3(1.15f, 0.03f, 1.15f), new Color(0.015f, 0.012f, 0.01f));
            MakeCylinder(anchor.transform, "BurrowRim.A", new Vector3(1.05f, 0.35f, 0f), new Vector3(0.15f, 0.35f, 0.15f), new Color(0.42f, 0.34f, 0.25f));
            MakeCylinder(anchor.transform, "BurrowRim.B", new Vector3(-0.9f, 0.32f, 0.5f), new Vector3(0.12f, 0.28f, 0.12f), new Color(0.42f, 0.34f, 0.25f));
            MakeBox(anchor.transform, "BurrowBone", new Vector3(0.4f, 0.58f, 0.9f), new Vector3(1.2f, 0.08f, 0.08f), new Color(0.78f, 0.74f, 0.63f));
        }

        /// <summary>
        /// CreatePrimitive also adds a collider to each part, so anchors are physical obstacles as
        /// well as visuals.
        /// </summary>
        private static void MakeBox(Transform parent, string name, Vector3 local, Vector3 scale, Color color) { GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name; o.transform.SetParent(parent, false); o.transform.localPosition = local; o.transform.localScale = scale; Paint(o, color); }
        private static void MakeCylinder(Transform parent, string name, Vector3 local, Vector3 scale, Color color) { GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cylinder); o.name = name; o.transform.SetParent(parent, false); o.transform.localPosition = local; o.transform.localScale = scale; Paint(o, color); }
        private static void MakeSphere(Transform parent, string name, Vector3 local, Vector3 scale, Color color) { GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere); o.name = name; o.transform.SetParent(parent, false); o.transform.localPosition = local; o.transform.localScale = scale; Paint(o, color); }
        /// <summary>
        /// Prefers an HDRP/Lit material and falls back to Standard; if neither shader is found, the
        /// renderer's own material is recolored instead.
        /// </summary>
        private static void Paint(GameObject obj, Color color)
        {
            Renderer r = obj.GetComponent<Renderer>();
            if (r == null) return;
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            Material m = shader != null ? new Material(shader) : r.material;
            m.color = color;
            r.material = m;
        }
    }

    /// <summary>
    /// Postfix on StartOfRound.ChangeLevel that only runs on the server. EcologyRuntime is updated
    /// first so the visual refreshes after it read the new level's state.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ChangeLevel")]
    public static class ChangeLevelPatch
    {
        [HarmonyPostfix]
        public static void Postfix(StartOfRound __instance)
        {
            if (__instance == null || !__instance.IsServer) return;
            try
            {
                EcologyRuntime.OnLevelChanged();
                SpecimenHold.OnLevelChanged();
                CultivationVisuals.Refresh(__instance.currentLevel);
                TerritoryAnchors.Refresh(__instance.currentLevel);
            }
            catch (Exception e) { Plugin.Log.LogError("ChangeLevel patch: " + e); }
        }
    }

    /// <summary>
    /// Same sequence as the level-change patch, but it tells the runtime the ship has arrived
    /// rather than that the level changed.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ArriveAtLevel")]
    public static class ArriveAtLevelPatch
    {
        [HarmonyPostfix]
        public static void Postfix(StartOfRound __instance)
        {
            if (__instance == null || !__instance.IsServer) return;
            try
            {
                EcologyRuntime.OnArriveAtLevel();
                SpecimenHold.OnLevelChanged();
                CultivationVisuals.Refresh(__instance.currentLevel);
                TerritoryAnchors.Refresh(__instance.currentLevel);
            }
            catch (Exception e) { Plugin.Log.LogError("ArriveAtLevel patch: " + e); }
        }
    }

    /// <summary>
    /// After the game rebuilds its enemy list on the server, the ecology data is reapplied to the
    /// current level and runtime caps are recomputed. Caps are refreshed even when there is no
    /// current level.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "RefreshEnemiesList")]
    public static class RefreshEnemiesPatch
    {
        [HarmonyPostfix]
        public static void Postfix(RoundManager __instance)
        {
            if (__instance == null || !__instance.IsServer) return;
            try
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                    EcologyRuntime.ApplyToLevel(StartOfRound.Instance.currentLevel);
                EcologyRuntime.RefreshRuntimeCaps();
            }
            catch (Exception e) { Plugin.Log.LogError("RefreshEnemiesList patch: " + e); }
        }
    }

    /// <summary>
    /// Has no server check, so it runs on every peer when the ship leaves.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    public static class ShipHasLeftPatch
    {
        [HarmonyPostfix]
        public static void Postfix(StartOfRound __instance)
        {
            try
            {
                // Never leave a player in the hold when the ship departs.
                if (SpecimenHold.InHold) SpecimenHold.ForceExitToShip();
                EcologyRuntime.Save();
            }
            catch (Exception e) { Plugin.Log.LogError("ShipHasLeft patch: " + e); }
        }
    }

    /// <summary>
    /// Has no server check, so every KillEnemy call on any peer is passed on to the runtime.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
    public static class EnemyKilledPatch
    {
        [HarmonyPostfix]
        public static void Postfix(EnemyAI __instance)
        {
            try { EcologyRuntime.OnEnemyKilled(__instance); }
            catch (Exception e) { Plugin.Log.LogError("KillEnemy patch: " + e); }
        }
    }

    [HarmonyPatch(typeof(Terminal), "OnSubmit")]
    public static class TerminalSubmitPatch
    {
        // Runs before Terminal.OnSubmit parses verbs. Commands we handle are consumed (false skips vanilla).
        [HarmonyPrefix]
        public static bool Prefix(Terminal __instance)
        {
            // Returning true lets vanilla handle the input; this happens whenever the mod is
            // disabled or its config entry is missing.
            if (__instance == null || Plugin.Enabled == null || !Plugin.Enabled.Value) return true;
            // textAdded counts the characters typed since the prompt, and only that tail of the
            // screen text is treated as the command. Example: text ending "...>ecohold" with
            // textAdded 7 yields "ecohold"; the clamp keeps Substring in range if the count
            // exceeds the text length.
            int added = __instance.textAdded;
            if (!__instance.terminalInUse || added <= 0) return true;
            TerminalNode node = __instance.currentNode;
            // Nodes that accept free text are left to vanilla so their prompts are not
            // intercepted.
            if (node != null && node.acceptAnything) return true;
            TMPro.TMP_InputField screen = __instance.screenText;
            if (screen == null) return true;
            string text = screen.text ?? "";
            int n = Mathf.Clamp(added, 0, text.Length);
            string trimmed = n <= 0 ? text : text.Substring(text.Length - n);
            // A handled command returns false, which skips Terminal.OnSubmit entirely.
            return !EcoTerminal.TryHandle(__instance, trimmed);
        }
    }
}
