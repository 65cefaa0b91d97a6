// Stand-in for DunGen: the generated dungeon (tiles, doorways, connections), tile sets and their
// weights, the flow, random props with a seeded stream, and the runtime generator that holds the
// current dungeon. What the generator itself does is the start program's part here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        public Graph.DungeonFlow DungeonFlow;
        public readonly List<Tile> AllTiles = new List<Tile>();
        public readonly List<DoorwayConnection> Connections = new List<DoorwayConnection>();
    }

    [Serializable]
    public class TilePlacementData
    {
        [SerializeField] private Bounds localBounds;
        public Bounds LocalBounds { get => localBounds; set => localBounds = value; }
    }

    public class Tile : MonoBehaviour
    {
        [SerializeField] private TilePlacementData placement;
        [SerializeField] private BoxCollider triggerVolume;
        public bool AllowRotation = true;
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> UsedDoorways = new List<Doorway>();
        // Set by the generator when it places a tile; Instantiate doesn't copy them.
        [field: NonSerialized] public GameObject Prefab { get; private set; }
        [field: NonSerialized] public Dungeon Dungeon { get; private set; }

        public TilePlacementData Placement => placement;
        public bool HasValidBounds => placement != null && placement.LocalBounds.size.sqrMagnitude > 0;

        /// <summary>The world hull of the placement's local bounds.</summary>
        public Bounds Bounds
        {
            get
            {
                var b = placement != null ? placement.LocalBounds : default;
                var w = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return w;
            }
        }
    }

    public class Doorway : MonoBehaviour
    {
        [SerializeField] private Tile tile;
        [SerializeField] private bool placedByGenerator;
        public DoorwaySocket Socket;
        public Doorway ConnectedDoorway;
        public GameObject UsedDoorPrefabInstance;
        public List<GameObject> BlockerSceneObjects = new List<GameObject>();
        public List<GameObject> ConnectorSceneObjects = new List<GameObject>();
        public List<GameObjectWeight> BlockerPrefabWeights = new List<GameObjectWeight>();
        public Vector3 BlockerPrefabPositionOffset;
        public Vector3 BlockerPrefabRotationOffset;
        public bool AvoidRotatingBlockerPrefab;

        public Tile Tile => tile;
    }

    /// <summary>A shared asset; doorways connect where their sockets are the same asset.</summary>
    public class DoorwaySocket : ScriptableObject
    {
        public Vector2 Size = new Vector2(2f, 3f);
        public static bool CanSocketsConnect(DoorwaySocket a, DoorwaySocket b) => a != null && a == b;
    }

    public class DoorwayConnection
    {
        public Doorway A, B;
        public DoorwayConnection(Doorway a, Doorway b) { A = a; B = b; }
    }

    [Serializable]
    public class GameObjectWeight
    {
        public GameObject GameObject;
        public float Weight = 1f;
        public GameObjectWeight() { }
        public GameObjectWeight(GameObject gameObject, float weight = 1f) { GameObject = gameObject; Weight = weight; }
    }

    [Serializable]
    public class GameObjectChance
    {
        public GameObject Value;
    }

    [Serializable]
    public class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();
    }

    public class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new GameObjectChanceTable();
    }

    /// <summary>The generator's random numbers: the same seed gives the same numbers on every peer.</summary>
    public class RandomStream
    {
        readonly System.Random _r;
        public RandomStream(int seed) { _r = new System.Random(seed); }
        public int Next() => _r.Next();
        public int Next(int minValue, int maxValue) => _r.Next(minValue, maxValue);
        public double NextDouble() => _r.NextDouble();
    }

    public abstract class RandomProp : MonoBehaviour
    {
        public abstract void Process(RandomStream randomStream, Tile tile, ref List<GameObject> spawnedObjects);
    }

    /// <summary>Places one of its weighted prefabs under itself.</summary>
    public class RandomPrefab : RandomProp
    {
        public List<GameObjectWeight> Props = new List<GameObjectWeight>();

        public override void Process(RandomStream randomStream, Tile tile, ref List<GameObject> spawnedObjects)
        {
            float total = Props.Sum(p => Math.Max(0f, p.Weight)), r = (float)randomStream.NextDouble() * total;
            foreach (var p in Props)
            {
                r -= Math.Max(0f, p.Weight);
                if (r >= 0f || p.GameObject == null) continue;
                spawnedObjects.Add(Instantiate(p.GameObject, transform));
                return;
            }
        }
    }

    public class GlobalProp : MonoBehaviour { }

    /// <summary>
    /// Holds only the current dungeon and flow. DunGen's generator also carries the seed, the
    /// Generate method and its status events, none of which exist here.
    /// </summary>
    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
        public Graph.DungeonFlow DungeonFlow;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
        public List<TileSet> TileSets = new List<TileSet>();
        /// <summary>
        /// Takes the distinct non-null sets from this one list. DunGen's flow has no such list and
        /// gathers its tile sets from the archetypes of its nodes and lines.
        /// </summary>
        public TileSet[] GetUsedTileSets() => TileSets.Where(t => t != null).Distinct().ToArray();
    }
}
