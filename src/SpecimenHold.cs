/*
 * Implements a host-only containment room built from primitives at a fixed far-off world position,
 * where each held specimen appears as a frozen copy of its enemy prefab. Enter builds the room
 * once, rebuilds the replicas from EcologyRuntime hold data, remembers where the player stood and
 * teleports them in. Exit returns them to that spot or to a point in the ship. Roster and level
 * changes rebuild the replicas only after the room exists. The shared static state (InHold, the
 * room, the replica root and the return point) is reset by ForceExitToShip, Exit and Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LethalEcology
{
    // Containment deck with its own geometry, far from the map, where held specimens are shown as inert replicas in pens.
    public static class SpecimenHold
    {
        /// <summary>
        /// True while the local player is in the room; Toggle and ShipHasLeftPatch decide what to
        /// do based on it.
        /// </summary>
        public static bool InHold { get; private set; }
        /// <summary>
        /// RoomOrigin is in world space; SpawnPosition is local to the room, just inside the aisle
        /// near the north wall.
        /// </summary>
        private static readonly Vector3 RoomOrigin = new Vector3(4000f, 200f, 4000f);
        private static readonly Vector3 SpawnPosition = new Vector3(0f, 1.2f, 4.2f);
        private static GameObject _room;
        private static GameObject _heldRoot;
        /// <summary>
        /// _returnPosition is only meaningful while _hasReturn is set.
        /// </summary>
        private static Vector3 _returnPosition;
        private static bool _hasReturn;

        // Pen positions: two rows of four.
        private static Vector3 PenAnchor(int index) { float x = -3.3f + (index % 4) * 2.2f; float z = index < 4 ? -2.2f : 1.1f; return new Vector3(x, 0f, z); }

        public static void Toggle()
        {
            if (InHold) Exit(); else Enter();
        }

        public static void Enter()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            if (manager == null || manager.localPlayerController == null) { Plugin.Tip("Specimen Hold", "No local player."); return; }
            if (!StartOfRound.Instance.IsServer) { Plugin.Tip("Specimen Hold", "Only the host can open the hold."); return; }
            EnsureRoom();
            ClearVisuals();
            SpawnVisuals();
            // Re-entering while already inside keeps the original return point instead of
            // overwriting it with a spot in the room.
            if (!InHold)
            {
                _returnPosition = manager.localPlayerController.transform.position;
                _hasReturn = true;
            }
            // The room only ever gets a position, so this is RoomOrigin plus SpawnPosition: (4000,
            // 201.2, 4004.2).
            Vector3 dest = _room.transform.TransformPoint(SpawnPosition);
            manager.localPlayerController.TeleportPlayer(dest, false, 0f, false, true);
            InHold = true;
            Plugin.Tip("Specimen Hold", "Containment deck opened. F9 or 'ecohold exit' returns to the ship.");
        }

        public static void Exit()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            if (manager == null || manager.localPlayerController == null) return;
            Vector3 dest = _returnPosition;
            // With no remembered spot, or one exactly at the origin, the first inside-ship
            // position is used, then the center of the ship's inner room bounds.
            if (!_hasReturn || dest == Vector3.zero)
            {
                StartOfRound start = StartOfRound.Instance;
                if (start != null && start.insideShipPositions != null && start.insideShipPositions.Length > 0 && start.insideShipPositions[0] != null)
                    dest = start.insideShipPositions[0].position;
                else if (start != null && start.shipInnerRoomBounds != null)
                    dest = start.shipInnerRoomBounds.bounds.center;
            }
            manager.localPlayerController.TeleportPlayer(dest, false, 0f, false, true);
            _hasReturn = false;
            InHold = false;
            Plugin.Tip("Specimen Hold", "Returned to the ship.");
        }

        /// <summary>
        /// Ignores any remembered spot and always aims for the ship. If no ship point is found, the
        /// player is not moved, but the hold state is still reset.
        /// </summary>
        public static void ForceExitToShip()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            if (manager == null || manager.localPlayerController == null) return;
            StartOfRound start = StartOfRound.Instance;
            Vector3 dest = Vector3.zero;
            if (start != null && start.insideShipPositions != null && start.insideShipPositions.Length > 0 && start.insideShipPositions[0] != null)
                dest = start.insideShipPositions[0].position;
            else if (start != null && start.shipInnerRoomBounds != null)
                dest = start.shipInnerRoomBounds.bounds.center;
            if (dest != Vector3.zero)
                manager.localPlayerController.TeleportPlayer(dest, false, 0f, false, true);
            _hasReturn = false;
            InHold = false;
        }

        /// <summary>
        /// Does nothing until the room exists. Otherwise it rebuilds the replicas for the new
        /// level's data and re-teleports a player who is inside back to the spawn point.
        /// </summary>
        public static void OnLevelChanged()
        {
            if (_room == null) return;
            ClearVisuals();
            SpawnVisuals();
            if (InHold)
            {
                GameNetworkManager manager = GameNetworkManager.Instance;
                if (manager != null && manager.localPlayerController != null)
                    manager.localPlayerController.TeleportPlayer(_room.transform.TransformPoint(SpawnPosition), false, 0f, false, true);
            }
        }

        // Rebuild the held visuals whenever the roster changes.
        public static void OnSpecimenAdded()
        {
            if (_room != null) { ClearVisuals(); SpawnVisuals(); }
        }

        public static void OnSpecimenRemoved()
        {
            if (_room != null) { ClearVisuals(); SpawnVisuals(); }
        }

        /// <summary>
        /// Destroys the room along with its replicas and clears InHold without moving the player.
        /// </summary>
        public static void Clear()
        {
            if (_room != null) UnityEngine.Object.Destroy(_room);
            _room = null;
            _heldRoot = null;
            InHold = false;
        }

        /// <summary>
        /// Builds the room once. DontDestroyOnLoad keeps it across scene loads. The floor spans 13
        /// by 11, with walls at x ±6.5 and z ±5.5, and the aisle strip at z 3.9 sits under the
        /// spawn point.
        /// </summary>
        private static void EnsureRoom()
        {
            if (_room != null) return;
            _room = new GameObject("LethalEcology_SpecimenHold");
            UnityEngine.Object.DontDestroyOnLoad(_room);
            _room.transform.position = RoomOrigin;
            CreateBox("Floor", new Vector3(0f, -0.1f, 0f), new Vector3(13f, 0.2f, 11f), new Color(0.12f, 0.14f, 0.16f));
            CreateBox("Ceiling", new Vector3(0f, 3.1f, 0f), new Vector3(13f, 0.2f, 11f), new Color(0.09f, 0.10f, 0.12f));
            CreateBox("Wall.N", new Vector3(0f, 1.5f, 5.5f), new Vector3(13f, 3f, 0.2f), new Color(0.16f, 0.18f, 0.20f));
            CreateBox("Wall.S", new Vector3(0f, 1.5f, -5.5f), new Vector3(13f, 3f, 0.2f), new Color(0.16f, 0.18f, 0.20f));
            CreateBox("Wall.E", new Vector3(6.5f, 1.5f, 0f), new Vector3(0.2f, 3f, 11f), new Color(0.16f, 0.18f, 0.20f));
            CreateBox("Wall.W", new Vector3(-6.5f, 1.5f, 0f), new Vector3(0.2f, 3f, 11f), new Color(0.16f, 0.18f, 0.20f));
            CreateBox("Aisle", new Vector3(0f, 0.01f, 3.9f), new Vector3(12f, 0.02f, 2f), new Color(0.30f, 0.24f, 0.12f));
            GameObject lightObj = new GameObject("HoldLight");
            lightObj.transform.SetParent(_room.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 2.7f, 0f);
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point; light.range = 18f; light.intensity = 1.7f; light.color = new Color(1f, 0.88f, 0.68f);
            // Each pen gets a pad plus rails on its east, west and south sides, leaving the north
            // side open toward the aisle.
            for (int i = 0; i < 8; i++)
            {
                Vector3 anchor = PenAnchor(i);
                CreateBox("PenPad." + i, anchor + new Vector3(0f, 0.03f, 0f), new Vector3(1.9f, 0.06f, 1.9f), new Color(0.19f, 0.22f, 0.24f));
                CreateBox("PenRail." + i + ".A", anchor + new Vector3(-1f, 0.35f, 0f), new Vector3(0.08f, 0.7f, 2f), new Color(0.45f, 0.5f, 0.52f));
                CreateBox("PenRail." + i + ".B", anchor + new Vector3(1f, 0.35f, 0f), new Vector3(0.08f, 0.7f, 2f), new Color(0.45f, 0.5f, 0.52f));
                CreateBox("PenRail." + i + ".C", anchor + new Vector3(0f, 0.35f, -1f), new Vector3(2f, 0.7f, 0.08f), new Color(0.45f, 0.5f, 0.52f));
            }
            // Moves the new colliders into place immediately, so the floor is solid when the
            // player is teleported in during the same frame.
            Physics.SyncTransforms();
        }

        // Show the held roster as inert prefab replicas in their pens, scaled down by pen cost.
        private static void SpawnVisuals()
        {
            if (_room == null) return;
            // Destroy is deferred to the end of the frame, so the old root lingers briefly while
            // the new one is filled.
            if (_heldRoot != null) UnityEngine.Object.Destroy(_heldRoot);
            _heldRoot = new GameObject("HeldSpecimens");
            _heldRoot.transform.SetParent(_room.transform, false);
            // Missing runtime data or a missing hold yields an empty roster, which leaves the pens
            // empty.
            IEnumerable<SpecimenState> active = EcologyRuntime.Data?.Hold?.Specimens ?? new List<SpecimenState>();
            foreach (SpecimenState specimen in active.OrderBy(s => s.Pen))
            {
                SpeciesRuntime runtime = EcoCatalog.GetRuntime(specimen.Key);
                // Specimens whose species has no prefab are skipped, and their pen stays empty.
                if (runtime == null || runtime.Type == null || runtime.Type.enemyPrefab == null) continue;
                // Pen numbers are 1-based. Pen 1 maps to index 0, while out-of-range values clamp
                // to the end pens, so pen 0 shares index 0 and pen 12 shares index 7.
                Vector3 anchor = PenAnchor(Mathf.Clamp(specimen.Pen - 1, 0, 7));
                GameObject instance = UnityEngine.Object.Instantiate(runtime.Type.enemyPrefab, _room.transform.TransformPoint(anchor + new Vector3(0f, 0.1f, 0f)), Quaternion.identity, _heldRoot.transform);
                instance.name = "Held_" + specimen.Name + "_" + specimen.Id;
                // Worked example: PenCost 4 or more scales by 0.45, 3 by 0.65, 2 by 0.82, and 1 or
                // less stays full size.
                float scale = specimen.PenCost >= 4 ? 0.45f : specimen.PenCost == 3 ? 0.65f : specimen.PenCost == 2 ? 0.82f : 1f;
                instance.transform.localScale = instance.transform.localScale * scale;
                // The AI script, its agent and its animator are switched off so the replica
                // neither acts nor animates.
                EnemyAI enemy = instance.GetComponent<EnemyAI>();
                if (enemy != null)
                {
                    enemy.enabled = false;
                    if (enemy.agent != null) enemy.agent.enabled = false;
                    if (enemy.creatureAnimator != null) enemy.creatureAnimator.enabled = false;
                }
                // Every nested NavMeshAgent is disabled, rigidbodies are made kinematic without
                // gravity so nothing falls or moves, and any NetworkObject components are disabled
                // as well.
                foreach (UnityEngine.AI.NavMeshAgent agent in instance.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true)) agent.enabled = false;
                foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true)) { body.useGravity = false; body.isKinematic = true; }
                foreach (NetworkObject networkObject in instance.GetComponentsInChildren<NetworkObject>(true)) networkObject.enabled = false;
            }
        }

        private static void ClearVisuals()
        {
            if (_heldRoot != null) { UnityEngine.Object.Destroy(_heldRoot); _heldRoot = null; }
        }

        /// <summary>
        /// Builds one room part under _room. Its collider from CreatePrimitive makes the floor and
        /// walls solid, and it is colored the same way as the anchor parts.
        /// </summary>
        private static GameObject CreateBox(string name, Vector3 localPosition, Vector3 scale, Color color)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(_room.transform, false);
            box.transform.localPosition = localPosition;
            box.transform.localScale = scale;
            Renderer renderer = box.GetComponent<Renderer>();
            if (renderer != null)
            {
                Shader lit = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                Material material = lit != null ? new Material(lit) : renderer.material;
                material.color = color;
                renderer.material = material;
            }
            return box;
        }
    }
}
