// Stand-in for the game itself (its Assembly-CSharp): the classes and members the plug-in and the host example
// touch. The methods that the plug-in's Harmony patches hook are real methods that do the game's plain part;
// NoInlining keeps the JIT from inlining them past a patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// DisplayTip only writes the header and body to the console in this stub; the game shows them as a
/// tip on the HUD, and the isWarning, useSave and prefsKey arguments are ignored here.
/// </summary>
public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string PlanetName;
    public string riskLevel;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount;
    public int maxOutsideEnemyPowerCount;
    public int maxDaytimeEnemyPowerCount;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public int MaxCount;
    public bool spawningDisabled;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canBeStunned = true;
    public float PowerLevel;
    public GameObject enemyPrefab;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public bool isEnemyDead;
    public float stunNormalizedTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public Transform shipLandingPosition;
    public Transform[] insideShipPositions = new Transform[0];
    public Collider shipInnerRoomBounds;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(int levelID)
    {
        currentLevel = levels.First(level => level.levelID == levelID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ArriveAtLevel()
    {
        Debug.Log("Landed on " + currentLevel.PlanetName + ".");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        Debug.Log("The ship has left orbit.");
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public float currentMaxInsidePower;
    public float currentMaxOutsidePower;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake() { Instance = this; }

    // The round starts from the level's own power limits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEnemiesList()
    {
        SelectableLevel level = StartOfRound.Instance.currentLevel;
        currentMaxInsidePower = level.maxEnemyPowerCount;
        currentMaxOutsidePower = level.maxOutsideEnemyPowerCount;
    }

    public void DespawnEnemyOnServer(NetworkObjectReference enemyNetworkObject)
    {
        if (!enemyNetworkObject.TryGet(out NetworkObject networkObject)) return;
        SpawnedEnemies.Remove(networkObject.GetComponent<EnemyAI>());
        UnityEngine.Object.Destroy(networkObject.gameObject);
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public bool acceptAnything;
}

public class Terminal : NetworkBehaviour
{
    public bool terminalInUse;
    public int textAdded;
    public TerminalNode currentNode;
    public TMP_InputField screenText;
    public int groupCredits;

    // Reached only by a line no patch handled: the game's own words are not part of this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        string text = screenText.text;
        string typed = text.Substring(text.Length - Math.Min(textAdded, text.Length)).Trim();
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "[The terminal does not recognise '" + typed + "'.]\n";
        node.clearPreviousText = true;
        LoadNewNode(node);
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + node.displayText;
        textAdded = 0;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() { Instance = this; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine("[Tip] " + headerText + ": " + bodyText);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        /// <summary>
        /// Only the position is set in this stub; withRotation, rot and the other flags are
        /// ignored, unlike the game's teleport.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
        }
    }
}
