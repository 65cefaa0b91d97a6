// Stand-in for the game's own types. The methods the plug-in hooks are real, non-inlined methods
// that do the game's visible part; the rest is the state the plug-in reads.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public int randomMapSeed;
    public bool shipHasLanded, shipIsLeaving, inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public ManualCameraRenderer mapScreen;
    public Camera spectateCamera, activeCamera;
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    /// <summary>Where players stand in the ship.</summary>
    public Transform shipInnerRoom;

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipIsLeaving = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false) { shipIsLeaving = true; }

    /// <summary>The ship is back in orbit: everyone still alive is in it again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = shipIsLeaving = false;
        inShipPhase = true;
        foreach (var p in allPlayerScripts) if (!p.isPlayerDead) p.EnterShip(this);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public RuntimeDungeon dungeonGenerator;
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public List<Light> allPoweredLights = new List<Light>();
    public GameObject[] insideAINodes = new GameObject[0];
    public bool dungeonCompletedGenerating;
    [SerializeField] private List<NavMeshSurface> fullBakeSurfaces = new List<NavMeshSurface>();

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel() { dungeonCompletedGenerating = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadSceneObjectsEarly() { }

    /// <summary>Loose items left in the level are removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (var item in FindObjectsOfType<GrabbableObject>())
            if (despawnAllItems || !item.isInShipRoom) Destroy(item.gameObject);
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public float totalTime = 720f;
    public float currentDayTime;
    public float normalizedTimeOfDay;

    void Awake() { Instance = this; }

    /// <summary>The day runs while the ship is landed.</summary>
    void Update()
    {
        var sor = StartOfRound.Instance;
        if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime);
        normalizedTimeOfDay = currentDayTime / totalTime;
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public class Settings
    {
        public bool advancedLightMode;
    }

    public static IngamePlayerSettings Instance;
    public Settings settings = new Settings();

    void Awake() { Instance = this; }
}

public class DeadBodyInfo : MonoBehaviour { }

public class Item : ScriptableObject
{
    public string itemName = "";
    public float verticalOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, isPocketed, isHeldByEnemy, isInShipRoom, isInElevator;
    public PlayerControllerB playerHeldBy;
    public Vector3 startFallingPosition, targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround = true, reachedFloorTarget = true;

    /// <summary>A dropped item falls from its start position to its floor target.</summary>
    void Update()
    {
        if (hasHitGround || isHeld) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = reachedFloorTarget = true;
    }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public NavMeshAgent agent;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;

    /// <summary>The matching door on the other side of the building's wall.</summary>
    EntranceTeleport Other() => FindObjectsOfType<EntranceTeleport>()
        .FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);

    /// <summary>Moves the local player through this entrance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer() => Move(StartOfRound.Instance.localPlayerController);

    /// <summary>Another player went through this entrance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerClientRpc(int playerObj) => Move(StartOfRound.Instance.allPlayerScripts[playerObj]);

    void Move(PlayerControllerB p)
    {
        var other = Other();
        if (p == null || other == null) return;
        p.transform.position = (other.entrancePoint != null ? other.entrancePoint : other.transform).position;
        p.isInsideFactory = isEntranceToBuilding;
        p.isInHangarShipRoom = false;
    }
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    static readonly System.Random Rng = new System.Random();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PressTeleportButtonOnLocalClient() => PressTeleportButtonClientRpc();

    /// <summary>The normal teleporter beams the player the map screen follows back to the ship;
    /// the inverse one sends the players in the ship to a random inside node.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PressTeleportButtonClientRpc()
    {
        var sor = StartOfRound.Instance;
        // This stub moves players at once; the game's teleporter beams players over a timed
        // sequence.
        if (!isInverseTeleporter) { sor.mapScreen?.targetedPlayer?.EnterShip(sor); return; }
        var nodes = RoundManager.Instance.insideAINodes;
        if (!sor.shipHasLanded || nodes.Length == 0) return;
        foreach (var p in sor.allPlayerScripts)
            if (!p.isPlayerDead && p.isInHangarShipRoom)
            {
                p.transform.position = nodes[Rng.Next(nodes.Length)].transform.position;
                p.isInsideFactory = true;
                p.isInHangarShipRoom = false;
            }
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera mapCamera;
    public PlayerControllerB targetedPlayer;
    [SerializeField] private bool isScreenOn = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchScreenOn(bool on) { isScreenOn = on; }
}

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

public class RandomScrapSpawn : MonoBehaviour { }
public class RandomMapObject : MonoBehaviour { }
public class MineshaftElevatorController : NetworkBehaviour { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory, isInHangarShipRoom = true;
        public Camera gameplayCamera;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public DeadBodyInfo deadBody;

        /// <summary>Back in the ship, out of the building.</summary>
        public void EnterShip(StartOfRound sor)
        {
            if (sor.shipInnerRoom != null) transform.position = sor.shipInnerRoom.position;
            isInsideFactory = false;
            isInHangarShipRoom = true;
        }
    }
}
