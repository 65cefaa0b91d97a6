/*
 * Builds a small round of the game in code. Start creates the round, two players with gameplay
 * cameras, the ship's map camera, both teleporters, the managers, Netcode as host or client and
 * the other plug-ins' state, and adds the plug-in last. Generate then lays a grid of rooms 200
 * units below the origin: it makes four room prefabs, joins the cells with a seeded random
 * spanning tree plus five extra links, and picks and turns a prefab per cell so its doorways match
 * its links. It then opens and pairs those doorways, adds the main entrance and a fire exit, and
 * calls RoundManager.FinishGeneratingLevel. Every random choice comes from one System.Random
 * seeded with randomMapSeed, so peers given the same seed build the same layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace LeMatrix.Example
{
    /// <summary>
    /// The game's side of a round: the ship, the players, the round and day managers, Netcode,
    /// the plug-in loaded as BepInEx loads it, and the interior, generated from the map seed so
    /// every peer gets the same one.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// 5 × 4 gives 20 cells, each 10 units square. Cell c sits in column c % Columns and row c
        /// / Columns.
        /// </summary>
        public const int Columns = 5, Rows = 4;
        public const float Cell = 10f;
        public static readonly Vector3 ShipPos = new Vector3(0, 0, -60);

        public StartOfRound Round;
        public RoundManager Manager;
        public TimeOfDay Day;
        public NetworkManager Net;
        public Dungeon Dungeon;
        public DungeonFlow Flow;
        public DoorwaySocket Socket;
        public readonly List<GameObject> Prefabs = new List<GameObject>();
        public GameObject Assets, Wall;
        public ShipTeleporter Teleporter, InverseTeleporter;
        public PlayerControllerB[] Players => Round.allPlayerScripts;

        /// <summary>Everything up to the plug-in; Generate then builds the interior.</summary>
        public static World Start(int seed, bool client, int port)
        {
            var w = new World();
            var sor = new GameObject("StartOfRound");
            w.Round = sor.AddComponent<StartOfRound>();
            w.Round.randomMapSeed = seed;
            w.Round.shipInnerRoom = new GameObject("ShipInnerRoom").transform;
            w.Round.shipInnerRoom.position = ShipPos;
            int radar = LayerMask.NameToLayer("MapRadar");
            var players = new List<PlayerControllerB>();
            // Two players are created. A client plays player 1 and a host plays player 0.
            for (int i = 0; i < 2; i++)
            {
                var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
                p.playerClientId = (ulong)i;
                p.playerUsername = "Player" + i;
                p.transform.position = ShipPos + new Vector3(i * 2, 0, 0);
                var cam = new GameObject("GameplayCamera").AddComponent<Camera>();
                // The gameplay cameras leave out the MapRadar layer, while the map camera draws
                // MapRadar and layer 0; << binds tighter than |.
                cam.cullingMask = ~(1 << radar);
                cam.transform.SetParent(p.transform, false);
                cam.transform.localPosition = new Vector3(0, 1.6f, 0);
                p.gameplayCamera = cam;
                players.Add(p);
            }
            w.Round.allPlayerScripts = players.ToArray();
            w.Round.localPlayerController = players[client ? 1 : 0];
            w.Round.activeCamera = w.Round.localPlayerController.gameplayCamera;
            w.Round.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
            // The ship's map screen: an orthographic camera over the ship that draws MapRadar.
            w.Round.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
            var map = new GameObject("MapCamera").AddComponent<Camera>();
            map.orthographic = true;
            map.orthographicSize = 20f;
            map.aspect = 1f;
            // The map camera looks straight down from 50 units above the ship. Its orthographic
            // size of 20 covers a 40-unit square, rendered to a 512 × 512 texture.
            map.targetTexture = new RenderTexture(512, 512);
            map.cullingMask = 1 << radar | 1;
            map.transform.position = ShipPos + new Vector3(0, 50, 0);
            map.transform.rotation = Quaternion.Euler(90, 0, 0);
            w.Round.mapScreen.mapCamera = map;
            w.Round.mapScreen.targetedPlayer = players[0];
            w.Teleporter = new GameObject("Teleporter").AddComponent<ShipTeleporter>();
            w.InverseTeleporter = new GameObject("InverseTeleporter").AddComponent<ShipTeleporter>();
            w.InverseTeleporter.isInverseTeleporter = true;

            w.Manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            w.Manager.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
            w.Day = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();

            w.Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            w.Net.Port = port;
            // The port is set before StartClient or StartHost.
            if (client) w.Net.StartClient(); else w.Net.StartHost();

            // The other plug-ins that are installed beside it.
            PerfWatcher.Runner.I = new PerfWatcher.Runner();
            LethalLevelLoader.DungeonManager.CurrentExtendedDungeonFlow = new LethalLevelLoader.ExtendedDungeonFlow { DungeonName = "Facility" };
            // BepInEx: a GameObject with the plug-in added.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return w;
        }

        // ---------------------------------------------------------------- assets

        static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            return go;
        }

        /// <summary>
        /// Array indexes are side numbers, matching Neighbour and Side.
        /// </summary>
        static readonly Vector3[] Sides = { Vector3.forward, Vector3.right, -Vector3.forward, -Vector3.right };   // N, E, S, W

        /// <summary>A square room with doorways in the middle of the given sides (0 N, 1 E, 2 S, 3 W).</summary>
        GameObject Room(string name, params int[] sides)
        {
            // Prefabs are built under Assets, which Generate deactivates first, so the templates
            // stay inactive. Place clones them under the dungeon root.
            var go = Child(Assets, name, Vector3.zero);
            var tile = go.AddComponent<Tile>();
            // The bounds span the full 10 × 10 cell and are 4 high, from floor level 0 up to 4,
            // because the centre is 2 up.
            var placement = new TilePlacementData { LocalBounds = new Bounds(new Vector3(0, 2, 0), new Vector3(Cell, 4, Cell)) };
            AccessTools.FieldRefAccess<Tile, TilePlacementData>("placement")(tile) = placement;
            var floor = Child(go, "Floor", Vector3.zero).AddComponent<BoxCollider>();
            floor.gameObject.layer = 8;
            floor.center = new Vector3(0, -0.1f, 0);
            floor.size = new Vector3(Cell, 0.2f, Cell);
            foreach (int s in sides)
            {
                // Each doorway sits half a cell out on its side and is turned 90 × s degrees, so
                // its yaw encodes its side for Side. For example, E (s = 1) is at (5, 0, 0) with
                // yaw 90.
                var d = Child(go, "Doorway" + "NESW"[s], Sides[s] * (Cell / 2)).AddComponent<Doorway>();
                d.transform.localRotation = Quaternion.Euler(0, 90 * s, 0);
                d.Socket = Socket;
                d.BlockerPrefabWeights.Add(new GameObjectWeight(Wall, 1f));
                // Each doorway gets its own Wall child; Connect hides it on doorways that are
                // used, so unused ones stay walled.
                d.BlockerSceneObjects.Add(Child(d.gameObject, "Wall", Vector3.zero));
                tile.AllDoorways.Add(d);
            }
            var light = Child(go, "Light", new Vector3(0, 3.8f, 0));
            // The tag, Animator and Light are the parts Place looks up to switch the light on and
            // register it with RoundManager.
            light.tag = "PoweredLight";
            light.AddComponent<Animator>();
            light.AddComponent<Light>();
            Child(go, "AINode", Vector3.zero);
            var props = Child(go, "Props", new Vector3(3, 0, 3)).AddComponent<RandomPrefab>();
            // Each Room call makes its own Crate and Barrel templates under Assets, weighted 2 to
            // 1.
            props.Props.Add(new GameObjectWeight(Child(Assets, "Crate", Vector3.zero), 2f));
            props.Props.Add(new GameObjectWeight(Child(Assets, "Barrel", Vector3.zero), 1f));
            Child(go, "ScrapSpawn", new Vector3(-3, 0, 3)).AddComponent<RandomScrapSpawn>();
            return go;
        }

        // ---------------------------------------------------------------- the interior

        /// <summary>Rooms on a grid, joined by a random spanning tree and a few more links so there
        /// is more than one route, the main entrance and a fire exit inside; then the game's
        /// FinishGeneratingLevel.</summary>
        public void Generate()
        {
            // This one generator feeds the link shuffle, the prefab picks and the prop seeds, in
            // that order. Any change in the order of rng calls changes the layout a given seed
            // produces.
            var rng = new System.Random(Round.randomMapSeed);
            Assets = new GameObject("Assets");
            Assets.SetActive(false);
            Socket = ScriptableObject.CreateInstance<DoorwaySocket>();
            Socket.name = "DoorSocket";
            Wall = Child(Assets, "WallBlocker", Vector3.zero);
            Prefabs.Add(Room("Cross", 0, 1, 2, 3));
            Prefabs.Add(Room("TJunction", 0, 1, 3));
            Prefabs.Add(Room("Corner", 0, 1));
            Prefabs.Add(Room("Straight", 0, 2));
            var set = ScriptableObject.CreateInstance<TileSet>();
            set.name = "Rooms";
            foreach (var p in Prefabs) set.TileWeights.Weights.Add(new GameObjectChance { Value = p });
            Flow = ScriptableObject.CreateInstance<DungeonFlow>();
            Flow.name = "Level1Flow";
            Flow.TileSets.Add(set);

            // Links: (cell, side) pairs; a spanning tree first, then extra links for loops.
            var links = new List<(int a, int side)>();
            for (int z = 0; z < Rows; z++)
                for (int x = 0; x < Columns; x++)
                {
                    // Each cell offers a link east (side 1) and north (side 0) while it stays
                    // inside the grid: 4 × 4 east plus 5 × 3 north gives 31 links.
                    if (x + 1 < Columns) links.Add((z * Columns + x, 1));
                    if (z + 1 < Rows) links.Add((z * Columns + x, 0));
                }
            // Shuffled by giving each link a random sort key.
            links = links.OrderBy(_ => rng.Next()).ToList();
            var group = Enumerable.Range(0, Columns * Rows).ToArray();
            // Union-find with path compression: group[c] == c marks a group's root.
            int Find(int c) => group[c] == c ? c : group[c] = Find(group[c]);
            var chosen = new List<(int a, int side)>();
            // A link is kept only when it joins two separate groups, so the kept links form a
            // spanning tree of 19 links that reaches all 20 cells.
            foreach (var l in links) if (Find(l.a) != Find(Neighbour(l.a, l.side))) { group[Find(l.a)] = Find(Neighbour(l.a, l.side)); chosen.Add(l); }
            // The first five unused links in shuffled order add loops, for 24 links in all.
            chosen.AddRange(links.Where(l => !chosen.Contains(l)).Take(5));

            var rootGo = new GameObject("Level1Dungeon");
            rootGo.transform.position = new Vector3(0, -200, 0);
            Dungeon = rootGo.AddComponent<Dungeon>();
            Dungeon.DungeonFlow = Flow;
            var needs = new List<int>[Columns * Rows];
            for (int c = 0; c < needs.Length; c++) needs[c] = new List<int>();
            // Each link adds its side to one cell and the opposite side, (side + 2) % 4, to the
            // neighbour. For example, cell 3's east link makes cell 3 need 1 and cell 4 need 3.
            foreach (var l in chosen) { needs[l.a].Add(l.side); needs[Neighbour(l.a, l.side)].Add((l.side + 2) % 4); }
            // The AllTiles index equals the cell number, which Door, Neighbour and Centre rely on.
            for (int c = 0; c < needs.Length; c++) Dungeon.AllTiles.Add(Place(c, needs[c], rng));
            // Runs only after every tile is placed, because Door looks up the neighbour's tile in
            // AllTiles.
            foreach (var l in chosen) Connect(Door(l.a, l.side), Door(Neighbour(l.a, l.side), (l.side + 2) % 4));

            // The main entrance goes in cell 0 and the fire exit in cell 19, the opposite corner.
            // Their outside twins are at fixed world positions.
            Entrance(Dungeon.AllTiles[0], 0, new Vector3(-30, 0, -40));
            Entrance(Dungeon.AllTiles[Columns * Rows - 1], 1, new Vector3(30, 0, -40));
            // One AINode per tile, in tile order.
            Manager.insideAINodes = Dungeon.AllTiles.Select(t => t.GetComponentsInChildren<Transform>().First(n => n.name == "AINode").gameObject).ToArray();
            var surface = new GameObject("NavMeshSurface").AddComponent<NavMeshSurface>();
            // The bounds start from tile 0 and grow to enclose every tile, giving the NavMeshData
            // its extent.
            var all = Dungeon.AllTiles[0].Bounds;
            foreach (var t in Dungeon.AllTiles) all.Encapsulate(t.Bounds);
            surface.navMeshData = new NavMeshData { sourceBounds = all };
            // fullBakeSurfaces is private, so the surface is added through a field reference.
            AccessTools.FieldRefAccess<RoundManager, List<NavMeshSurface>>("fullBakeSurfaces")(Manager).Add(surface);
            Manager.dungeonGenerator.Generator.DungeonFlow = Flow;
            Manager.dungeonGenerator.Generator.CurrentDungeon = Dungeon;
            // Called last, once the dungeon, its flow and the generator's references are all set.
            Manager.FinishGeneratingLevel();
        }

        /// <summary>
        /// North (0) is the next row up in z, hence +Columns. For example, cell 7 with side 0 gives
        /// 12. There is no bounds check; links are only made for neighbours inside the grid.
        /// </summary>
        static int Neighbour(int c, int side) => side switch { 0 => c + Columns, 1 => c + 1, 2 => c - Columns, _ => c - 1 };

        /// <summary>The room whose doorways, turned, cover the sides this cell needs with the fewest
        /// left over; the rest stay closed.</summary>
        Tile Place(int c, List<int> need, System.Random rng)
        {
            // Tries every prefab in all four turns. A fit covers every needed side, and extra
            // counts its unused doorways. For example, need {0, 1} fits Corner at turn 0 with
            // extra 0 and Cross with extra 2. Every cell has at least one link and Cross fits any
            // need, so fits is never empty.
            var fits = new List<(GameObject prefab, int turn, int extra)>();
            foreach (var p in Prefabs)
                for (int turn = 0; turn < 4; turn++)
                {
                    var sides = p.GetComponent<Tile>().AllDoorways.Select(d => (Side(d.transform.localRotation) + turn) % 4).ToList();
                    if (need.All(sides.Contains)) fits.Add((p, turn, sides.Count - need.Count));
                }
            int least = fits.Min(f => f.extra);
            // One fit is chosen at random, with the shared rng, among those with the fewest extra
            // doorways.
            var pick = fits.Where(f => f.extra == least).ToList()[rng.Next(fits.Count(f => f.extra == least))];
            var go = Object.Instantiate(pick.prefab, Dungeon.transform);
            go.name = pick.prefab.name;
            // For example, c = 7 lands at local (20, 0, 10), which is world (20, -200, 10).
            go.transform.localPosition = new Vector3(c % Columns * Cell, 0, c / Columns * Cell);
            // Turning the tile by 90 × turn makes each doorway's world yaw equal its original side
            // plus turn. Door reads that world yaw to find it.
            go.transform.localRotation = Quaternion.Euler(0, 90 * pick.turn, 0);
            var tile = go.GetComponent<Tile>();
            // Prefab and Dungeon have only compiler-generated backing fields, so they are written
            // through field references.
            AccessTools.FieldRefAccess<Tile, GameObject>("<Prefab>k__BackingField")(tile) = pick.prefab;
            AccessTools.FieldRefAccess<Tile, Dungeon>("<Dungeon>k__BackingField")(tile) = Dungeon;
            // The trigger volume matches the tile's placement bounds.
            var trigger = go.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = tile.Placement.LocalBounds.center;
            trigger.size = tile.Placement.LocalBounds.size;
            AccessTools.FieldRefAccess<Tile, BoxCollider>("triggerVolume")(tile) = trigger;
            foreach (var d in tile.AllDoorways) AccessTools.FieldRefAccess<Doorway, Tile>("tile")(d) = tile;
            var spawned = new List<GameObject>();
            // The room's prop spawner gets its own RandomStream, seeded from the shared rng.
            go.GetComponentInChildren<RandomProp>().Process(new RandomStream(rng.Next()), tile, ref spawned);
            var light = go.GetComponentInChildren<Animator>();
            // The light is switched on and added to both of RoundManager's powered-light lists.
            light.SetBool("on", true);
            Manager.allPoweredLightsAnimators.Add(light);
            Manager.allPoweredLights.Add(go.GetComponentInChildren<Light>());
            return tile;
        }

        /// <summary>
        /// Yaw is rounded to a quarter turn. For example, 270 gives 3, and 359.99 rounds to 4,
        /// which % 4 turns into 0.
        /// </summary>
        static int Side(Quaternion q) => (int)Math.Round(q.eulerAngles.y / 90f) % 4;

        /// <summary>
        /// First throws if the tile has no doorway on that side; Place makes sure every needed side
        /// has one.
        /// </summary>
        Doorway Door(int c, int side) =>
            Dungeon.AllTiles[c].AllDoorways.First(d => Side(d.transform.rotation) == side);

        /// <summary>
        /// Both doorways share one Door object under tile a. Each is marked as placed by the
        /// generator, its walls are hidden and it is added to its tile's UsedDoorways. The two
        /// doorways are then linked to each other and recorded as a connection.
        /// </summary>
        void Connect(Doorway a, Doorway b)
        {
            var door = new GameObject("Door");
            door.transform.SetParent(a.Tile.transform, false);
            door.transform.position = a.transform.position;
            foreach (var d in new[] { a, b })
            {
                AccessTools.FieldRefAccess<Doorway, bool>("placedByGenerator")(d) = true;
                foreach (var wall in d.BlockerSceneObjects) wall.SetActive(false);
                d.UsedDoorPrefabInstance = door;
                d.Tile.UsedDoorways.Add(d);
            }
            a.ConnectedDoorway = b;
            b.ConnectedDoorway = a;
            Dungeon.Connections.Add(new DoorwayConnection(a, b));
        }

        /// <summary>
        /// The inside door is a child of the tile at (-3, 0, -3); its twin has the same id and
        /// isEntranceToBuilding true, at a world position outside. Doors are paired by id and
        /// opposite flag.
        /// </summary>
        static void Entrance(Tile tile, int id, Vector3 outside)
        {
            var inside = Child(tile.gameObject, id == 0 ? "EntranceTeleportA" : "FireExit", new Vector3(-3, 0, -3)).AddComponent<EntranceTeleport>();
            inside.entranceId = id;
            var twin = new GameObject("Outside" + id).AddComponent<EntranceTeleport>();
            twin.transform.position = outside;
            twin.entranceId = id;
            twin.isEntranceToBuilding = true;
        }

        // ---------------------------------------------------------------- players

        public Vector3 Centre(int tile) => Dungeon.AllTiles[tile].transform.position;

        /// <summary>
        /// Moves the player straight to the tile's origin and sets the inside flags, without going
        /// through an entrance.
        /// </summary>
        public void Goto(int player, int tile)
        {
            var p = Players[player];
            p.transform.position = Centre(tile);
            p.isInsideFactory = true;
            p.isInHangarShipRoom = false;
        }
    }
}
