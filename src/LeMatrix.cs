/*
 * Ties a BepInEx plugin into the game. On load it binds the config, patches round and teleport
 * methods with Harmony, and creates a hidden Runner object that persists across scenes. Each patch
 * body in Hooks, and each Runner frame, calls into Director inside Safe.Run, so an exception is
 * logged instead of reaching the game. Net carries length-prefixed byte messages on one named
 * Netcode channel and must be re-registered for each new session. L holds log lines until this
 * side is known to be the host or a client, then writes them on the host and drops them on a
 * client.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LeMatrix
{
    /// Harmony patch bodies. Each one hands over to the Director inside Safe.Run, so a
    /// failure is logged and never reaches the game.
    internal static class Hooks
    {
        /// After the level has generated.
        internal static void AfterFinishGeneratingLevel()
        {
            // Postfix on RoundManager.FinishGeneratingLevel, so Director sees the level only after
            // generation has finished.
            Safe.Run("FinishGeneratingLevel", Director.OnLevelGenerated);
        }

        /// Before the ship takes off: restore everything.
        internal static void BeforeShipLeave()
        {
            // Both ShipLeave and ShipLeaveAutomatically use this prefix, so either way of
            // departing triggers the restore before the game's own code runs.
            Safe.Run("ShipLeave", () => Director.SafetyRestoreAll("ship leaving"));
        }

        /// Before the level is torn down.
        internal static void BeforeLevelEnd()
        {
            // Three game methods share this prefix: ShipHasLeft, UnloadSceneObjectsEarly and
            // DespawnPropsAtEndOfRound. EndOfLevel can therefore be reached from more than one of
            // them.
            Safe.Run("LevelEnd", () => Director.EndOfLevel("level ending"));
        }

        /// After any entrance teleporter moves a player (ours or anyone's).
        internal static void AfterEntranceTeleport()
        {
            // The cooldown is read from config at call time, so a changed setting applies to the
            // next teleport. The local TeleportPlayer and the TeleportPlayerClientRpc path both
            // land here.
            Safe.Run("EntranceTeleport", () => Director.NoteTeleport(Plugin.TeleportCooldownSeconds.Value));
        }

        /// After the ship teleporters are pressed (normal or inverse).
        internal static void AfterTeleporterPressed(ShipTeleporter __instance)
        {
            Safe.Run("ShipTeleporter", () =>
            {
                // Harmony injects the patched teleporter as __instance. A null instance is treated
                // as a normal teleporter.
                bool inverse = __instance != null && __instance.isInverseTeleporter;
                // An inverse press gets at least 10 s of cooldown. With the default 3 s, inverse
                // gives Max(10, 3) = 10 and normal gives 3. With 20 s, both give 20.
                Director.NoteTeleport(inverse ? Mathf.Max(10f, Plugin.TeleportCooldownSeconds.Value) : Plugin.TeleportCooldownSeconds.Value);
                // Only the host restores. Clients still record the cooldown above but never start
                // the restore themselves.
                if (inverse && Plugin.RestoreOnInverseTeleport.Value && Net.IsHost)
                    Director.SafetyRestoreAll("inverse teleporter pressed");
            });
        }
    }

    /// Named messages on our own channel. Host and clients both receive.
    internal static class Net
    {
        /// <summary>
        /// Registration and every send use this one name, so both ends have to use the same string.
        /// </summary>
        internal const string Channel = "talvotor.lematrix";

        /// <summary>
        /// The messaging manager the handler was last registered with. It is compared by reference
        /// to spot a new session, and set to null while no session is running.
        /// </summary>
        private static Unity.Netcode.CustomMessagingManager _registeredWith;

        /// <summary>
        /// True only while Netcode is listening as the server, which includes a listen-server host.
        /// </summary>
        internal static bool IsHost
        {
            get
            {
                var m = Unity.Netcode.NetworkManager.Singleton;
                return m != null && m.IsListening && m.IsServer;
            }
        }

        /// <summary>
        /// False while this side is still connecting, because IsConnectedClient must also be true.
        /// </summary>
        internal static bool IsClientOnly
        {
            get
            {
                var m = Unity.Netcode.NetworkManager.Singleton;
                return m != null && m.IsListening && !m.IsServer && m.IsConnectedClient;
            }
        }

        /// The handler is tied to the NetworkManager's custom messaging manager, which is
        /// recreated for every session. Registering is therefore redone whenever the manager
        /// changes, not once per game run.
        internal static void EnsureRegistered()
        {
            var m = Unity.Netcode.NetworkManager.Singleton;
            // Clearing the remembered manager means the next session re-registers, even if Netcode
            // reuses the same object.
            if (m == null || !m.IsListening || m.CustomMessagingManager == null) { _registeredWith = null; return; }
            // Returns early while still registered with the same manager, so repeated calls are
            // cheap.
            if (ReferenceEquals(_registeredWith, m.CustomMessagingManager)) return;
            // The manager is stored before registering. If RegisterNamedMessageHandler throws, the
            // warning is logged and no retry is made against that same manager.
            _registeredWith = m.CustomMessagingManager;
            try { _registeredWith.RegisterNamedMessageHandler(Channel, Receive); }
            catch (Exception e) { L.Warn("Couldn't register the LeMatrix message: " + e.Message); }
        }

        /// <summary>
        /// Wire format matches Send: an int length, then that many bytes. The bytes go to Director
        /// unchanged, so their first byte is the Op written by Msg.
        /// </summary>
        private static void Receive(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out int n);
                // Sizes from 1 to 65536 are accepted. Zero, negative or larger values drop the
                // message before any allocation.
                if (n < 1 || n > 64 * 1024) return;                 // corrupted size, ignore the message
                var bytes = new byte[n];
                // ReadBytesSafe throws when fewer than n bytes remain in the buffer. The catch
                // below reports that as a handled error.
                reader.ReadBytesSafe(ref bytes, n);
                // sender is the Netcode client id of the peer that sent the message.
                Director.OnMessage(sender, bytes);
            }
            catch (Exception e) { Safe.Report("Net.Receive", e); }
        }

        private static void Send(ulong client, byte[] bytes)
        {
            var m = Unity.Netcode.NetworkManager.Singleton;
            if (m == null || !m.IsListening || m.CustomMessagingManager == null) return;
            // Initial capacity is the payload plus 8 bytes, which covers the 4-byte length prefix.
            // It may grow to 64 bytes past the payload; for 100 bytes that is 108 initial and 164
            // maximum. The using frees the native Temp buffer once sent.
            using var w = new Unity.Netcode.FastBufferWriter(bytes.Length + 8, Unity.Collections.Allocator.Temp, 64 + bytes.Length);
            w.WriteValueSafe(bytes.Length);
            w.WriteBytesSafe(bytes, bytes.Length);
            m.CustomMessagingManager.SendNamedMessage(Channel, client, w);
        }

        internal static void ToHost(Core.ByteWriter w)
        {
            // ServerClientId is the host's id, so a client uses this to address the host.
            try { Send(Unity.Netcode.NetworkManager.ServerClientId, w.ToArray()); }
            catch (Exception e) { Safe.Report("Net.ToHost", e); }
        }

        internal static void ToClient(ulong id, Core.ByteWriter w)
        {
            // Sending to the server's own id is skipped, so the host never messages itself this
            // way.
            if (id == Unity.Netcode.NetworkManager.ServerClientId) return;
            try { Send(id, w.ToArray()); }
            catch (Exception e) { Safe.Report("Net.ToClient", e); }
        }

        internal static void ToClients(Core.ByteWriter w)
        {
            var m = Unity.Netcode.NetworkManager.Singleton;
            // Only the server knows the full client list. On a client this sends nothing.
            if (m == null || !m.IsServer) return;
            // The payload is serialised once and reused for every recipient.
            var b = w.ToArray();
            // Each send has its own try, so one failing client doesn't stop the others from
            // receiving.
            foreach (var c in m.ConnectedClientsIds)
                if (c != Unity.Netcode.NetworkManager.ServerClientId) { try { Send(c, b); } catch (Exception e) { Safe.Report("Net.ToClients", e); } }
        }

        /// Clients (not host) on this server. Empty when solo.
        internal static List<ulong> RemoteClients()
        {
            var l = new List<ulong>();
            var m = Unity.Netcode.NetworkManager.Singleton;
            // Returns an empty list, never null, on a client or when Netcode is absent, so callers
            // can iterate without checks.
            if (m == null || !m.IsServer) return l;
            foreach (var c in m.ConnectedClientsIds) if (c != Unity.Netcode.NetworkManager.ServerClientId) l.Add(c);
            return l;
        }

        /// <summary>
        /// Every message starts with its Op as one byte; the caller appends the fields after it.
        /// For example, Msg(op) followed by ToClients(w) sends the length, then the op byte, then
        /// the fields.
        /// </summary>
        internal static Core.ByteWriter Msg(Core.Op op) { var w = new Core.ByteWriter(); w.U8((byte)op); return w; }
    }

    /// Drives the Director (which is not a MonoBehaviour) every frame.
    internal class Runner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Delegates are built once and reused, so handing them to Safe.Run each frame creates no
        /// new delegate.
        /// </summary>
        private static readonly Action DoUpdate = Director.Update;
        private static readonly Action DoLateUpdate = Director.LateUpdate;

        /// <summary>
        /// Awake runs inside AddComponent in Plugin.Awake, so Director.Runner is set as soon as the
        /// runner exists.
        /// </summary>
        private void Awake() { Director.Runner = this; }
        private void Update()
        {
            Safe.Run("Runner.Update", DoUpdate);
            // RoomView.Tick has its own try. A Director.Update failure, already caught by
            // Safe.Run, does not skip the view, and a view failure is reported under its own site.
            try { RoomView.Tick(); } catch (Exception e) { Safe.Report("RoomView.Tick", e); }
        }
        private void LateUpdate()
        {
            Safe.Run("Runner.LateUpdate", DoLateUpdate);
        }
    }

    /// <summary>
    /// BepInEx reads the plugin id, name and version from these constants. Guid is also the Harmony
    /// id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "talvotor.lematrix";
        public const string Name = "LeMatrix";
        public const string Version = "1.0.5";
        public const int Protocol = 1;

        /// <summary>
        /// Set in Awake before anything else runs.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Every ConfigEntry stays null until BindConfig runs. L checks LogLevel for null for this
        /// reason.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<RunMode> Mode;
        internal static ConfigEntry<float> DayChancePercent;
        internal static ConfigEntry<float> WindowStart;
        internal static ConfigEntry<float> WindowEnd;
        internal static ConfigEntry<int> MaxEventsPerDay;
        internal static ConfigEntry<int> MinRooms;
        internal static ConfigEntry<int> MaxRooms;
        internal static ConfigEntry<float> RestoreMinSeconds;
        internal static ConfigEntry<float> RestoreMaxSeconds;
        internal static ConfigEntry<string> ExitWeights;
        internal static ConfigEntry<float> RouteBonus;
        internal static ConfigEntry<float> CutClosestExitBonus;
        internal static ConfigEntry<float> ModeSameLinks;
        internal static ConfigEntry<float> ModeFewerLinks;
        internal static ConfigEntry<float> ModeSealOnly;
        internal static ConfigEntry<bool> AllowRotatedSelf;
        internal static ConfigEntry<int> CandidateTiles;
        internal static ConfigEntry<int> ClusterRadius;
        internal static ConfigEntry<float> DifferentPrefabBonus;
        internal static ConfigEntry<float> ExitNeighbourBonus;
        // 1.0.4 default change.
        internal const string OldExitWeights = "0,8,5,3,2,1,1";
        /// <summary>
        /// The index is the hop count from the nearest exit tile. Hop 1 weighs 20, hop 2 weighs 8,
        /// and hops 5 and 6 weigh 0, as does anything past the seventh entry.
        /// </summary>
        internal const string NewExitWeights = "0,20,8,3,1,0,0";
        /// Modded components a config may additionally allow (kept in sync by RebuildAllowedComponents).
        internal static readonly HashSet<string> AllowedComponentNames =
            new HashSet<string>(StringComparer.Ordinal);
        // Full type names. 1.0.4 extends the old default to the reviewed list of local-only
        // components (see the AllowedComponents description).
        internal const string OldAllowedComponents = "JLL.Components.JModConfigGrabber";
        /// <summary>
        /// Parsed by RebuildAllowedComponents. Both commas and semicolons separate names, and
        /// surrounding spaces are trimmed.
        /// </summary>
        internal const string DefaultAllowedComponents =
            "JLL.Components.JModConfigGrabber, JLL.Components.Filters.LevelFilter, " +
            "JLL.Components.Filters.DateFilter, JLL.Components.Filters.PlayerFilter, " +
            "JLL.Components.JWeatherObject, JLL.Components.JMaterialReplacer, " +
            "JLL.Components.RandomClipPlayer, JLL.Components.DayCycleAnimator, " +
            "JLL.Components.DelayScript, JLL.Components.JLevelEventTriggers, " +
            "WesleysInteriorTools.Features.MaterialReplacer, " +
            "WesleysInteriorTools.Features.Hyxifier, " +
            "WesleysInteriorTools.Features.MassAudioManager, " +
            "WesleysInteriorTools.Features.AnimationAudioPlayer, " +
            "UnityMeshSimplifier.LODBackupComponent, " +
            "itolib.Behaviours.Helpers.SpecificDoorway";
        internal static ConfigEntry<bool> AdjacentCountsAsSeen;
        internal static ConfigEntry<bool> RadarCountsAsViewer;
        internal static ConfigEntry<bool> ClientVeto;
        internal static ConfigEntry<float> UnseenHoldSeconds;
        internal static ConfigEntry<float> PortalMargin;
        internal static ConfigEntry<float> TeleportCooldownSeconds;
        internal static ConfigEntry<float> PendingTimeoutSeconds;
        internal static ConfigEntry<bool> RestoreOnInverseTeleport;
        internal static ConfigEntry<bool> RequireWithinOriginalBounds;
        internal static ConfigEntry<NavmeshMode> Navmesh;
        internal static ConfigEntry<bool> AsyncInstantiate;
        internal static ConfigEntry<string> InteriorAllow;
        internal static ConfigEntry<string> InteriorDeny;
        internal static ConfigEntry<bool> AllowModdedComponents;
        internal static ConfigEntry<string> AllowedComponents;

        internal static ConfigEntry<LogDetail> LogLevel;
        internal static ConfigEntry<bool> SurveyOnLoad;
        internal static ConfigEntry<bool> ShowInPerfWatcher;
        internal static ConfigEntry<bool> ShowRooms;
        internal static ConfigEntry<bool> ShowRoomsWithDayInfo;
        internal static ConfigEntry<bool> ShowCandidates;

        /// Re-read on start and on config change.
        internal static void RebuildAllowedComponents()
        {
            // Cleared first, so names removed from the setting stop being allowed after a rebuild.
            AllowedComponentNames.Clear();
            // A null value is treated as empty. For example, "A, B;;C" yields A, B and C, with the
            // empty piece between the semicolons dropped.
            foreach (var p in (AllowedComponents.Value ?? "").Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                var t = p.Trim();
                // Matching is ordinal, so a name must match the full type name's exact case.
                if (t.Length > 0) AllowedComponentNames.Add(t);
            }
        }

        private void Awake()
        {
            // L.Src is assigned before BindConfig because BindConfig may warn. Those warnings are
            // held by L until the network role is known.
            Instance = this;
            L.Src = Logger;
            BindConfig();
            // Patches are applied after BindConfig because hook bodies read config values such as
            // TeleportCooldownSeconds.
            var h = new Harmony(Guid);
            // A missing target logs and is skipped; the rest still work.
            Patch(h, typeof(RoundManager), "FinishGeneratingLevel", null, "AfterFinishGeneratingLevel");
            Patch(h, typeof(StartOfRound), "ShipLeave", "BeforeShipLeave");
            Patch(h, typeof(StartOfRound), "ShipLeaveAutomatically", "BeforeShipLeave");
            Patch(h, typeof(StartOfRound), "ShipHasLeft", "BeforeLevelEnd");
            Patch(h, typeof(RoundManager), "UnloadSceneObjectsEarly", "BeforeLevelEnd");
            Patch(h, typeof(RoundManager), "DespawnPropsAtEndOfRound", "BeforeLevelEnd");
            // Both the local method and the client RPC are patched, so whichever path runs on this
            // side records the teleport.
            Patch(h, typeof(EntranceTeleport), "TeleportPlayer", null, "AfterEntranceTeleport");
            Patch(h, typeof(EntranceTeleport), "TeleportPlayerClientRpc", null, "AfterEntranceTeleport");
            Patch(h, typeof(ShipTeleporter), "PressTeleportButtonOnLocalClient", null, "AfterTeleporterPressed");
            Patch(h, typeof(ShipTeleporter), "PressTeleportButtonClientRpc", null, "AfterTeleporterPressed");
            // Hidden and marked DontDestroyOnLoad, so the Runner keeps ticking across scene loads
            // and does not appear in the scene.
            var go = new GameObject("LeMatrixRunner");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
        }

        private void BindConfig()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
            Mode = Config.Bind("General", "Mode", RunMode.Live,
                "Survey = never swaps, writes the Survey to the log each landing. DryRun = rolls, " +
                "plans and waits like the real thing but only logs what it would do; nothing changes " +
                "in the world and nothing is sent to clients. PrepareTest = DryRun plus building each " +
                "replacement hidden on the host and destroying it again (tests the build step, still " +
                "invisible). Live = the real event (default). Survey, DryRun and PrepareTest are for testing.");
            // A value of 4 means a 4 % chance for each landed day.
            DayChancePercent = Config.Bind("Event", "DayChancePercent", 4f,
                new ConfigDescription("Chance per landed day (0 to 100, decimals allowed).",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Both window bounds are fractions of the day from 0 to 1. With the defaults, an event
            // can start between 15 % and 80 % of the day.
            WindowStart = Config.Bind("Event", "WindowStart", 0.15f,
                new ConfigDescription("Earliest trigger, as a fraction of the day.",
                    new AcceptableValueRange<float>(0f, 1f)));
            WindowEnd = Config.Bind("Event", "WindowEnd", 0.80f,
                new ConfigDescription("Latest trigger. The event is dropped if nobody has gone inside by then.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // BepInEx clamps the value to 1 through 5 via AcceptableValueRange.
            MaxEventsPerDay = Config.Bind("Event", "MaxEventsPerDay", 1,
                new ConfigDescription("Extra events need their own roll and start at least 90 s after the previous one restores.",
                    new AcceptableValueRange<int>(1, 5)));
            MinRooms = Config.Bind("Rooms", "MinRooms", 1,
                new ConfigDescription("Fewest rooms per event (count is uniform between Min and Max).",
                    new AcceptableValueRange<int>(1, 5)));
            MaxRooms = Config.Bind("Rooms", "MaxRooms", 5,
                new ConfigDescription("Most rooms per event (hard cap 5).",
                    new AcceptableValueRange<int>(1, 5)));
            RestoreMinSeconds = Config.Bind("Rooms", "RestoreMinSeconds", 10f,
                new ConfigDescription("Shortest time before a room may restore.", new AcceptableValueRange<float>(1f, 600f)));
            RestoreMaxSeconds = Config.Bind("Rooms", "RestoreMaxSeconds", 30f,
                new ConfigDescription("Longest time before a room may restore.", new AcceptableValueRange<float>(1f, 600f)));
            ExitWeights = Config.Bind("Rooms", "ExitWeights", NewExitWeights,
                "Weight by hops from the nearest exit tile (index = hops). Beyond the list = 0. " +
                "Hop 0 (the exit tile) is never used. 1.0.4 default: hop 1 (the room right in front " +
                "of an exit) dominates. Rooms on the target's route always count.");
            // Spaces are stripped before comparing, so "0, 8, 5, 3, 2, 1, 1" also matches. Any
            // other custom value is left as it is.
            if (ExitWeights.Value.Replace(" ", "") == OldExitWeights)
            {
                ExitWeights.Value = NewExitWeights;
                L.Warn("LeMatrix 1.0.4: ExitWeights was the old default; changed to 0,20,8,3,1,0,0.");
            }
            // A multiplier, not an addition. With the default of 2, a route tile weighs twice its
            // exit weight.
            RouteBonus = Config.Bind("Rooms", "RouteBonus", 2f,
                "Weight multiplier for tiles on a player's shortest route to their closest exit.");
            CutClosestExitBonus = Config.Bind("Rooms", "CutClosestExitBonus", 3f,
                "Weight multiplier for rooms and plans that cut a player off from their closest exit while another exit stays reachable.");
            // The three mode weights default to 30, 50 and 20.
            ModeSameLinks = Config.Bind("Rooms", "ModeSameLinks", 30f,
                "Weight for swaps that keep every connection (corridor for corridor).");
            ModeFewerLinks = Config.Bind("Rooms", "ModeFewerLinks", 50f,
                "Weight for swaps that keep some connections and seal others.");
            ModeSealOnly = Config.Bind("Rooms", "ModeSealOnly", 20f,
                "Weight for sealing one connection without replacing the room.");
            AllowRotatedSelf = Config.Bind("Rooms", "AllowRotatedSelf", true,
                "Allow the room's own prefab turned by 90/180/270 degrees as a candidate.");
            CandidateTiles = Config.Bind("Rooms", "CandidateTiles", 20,
                new ConfigDescription("How many of the highest-weighted rooms near the target get a full plan search per event.",
                    new AcceptableValueRange<int>(5, 60)));
            ClusterRadius = Config.Bind("Rooms", "ClusterRadius", 6,
                new ConfigDescription("1.0.4: an event's rooms form one connected cluster within this many hops of the target player.",
                    new AcceptableValueRange<int>(1, 15)));
            DifferentPrefabBonus = Config.Bind("Rooms", "DifferentPrefabBonus", 3f,
                new ConfigDescription("1.0.4: weight multiplier for a different prefab over the room's own prefab turned.",
                    new AcceptableValueRange<float>(1f, 20f)));
            ExitNeighbourBonus = Config.Bind("Rooms", "ExitNeighbourBonus", 3f,
                new ConfigDescription("1.0.4: weight multiplier for the room right next to the target's closest exit.",
                    new AcceptableValueRange<float>(1f, 20f)));
            AdjacentCountsAsSeen = Config.Bind("Visibility", "AdjacentCountsAsSeen", true,
                "Tiles next to a viewer's tile count as seen (latency margin).");
            RadarCountsAsViewer = Config.Bind("Visibility", "RadarCountsAsViewer", true,
                "The ship radar view counts when someone alive is in the ship.");
            ClientVeto = Config.Bind("Visibility", "ClientVeto", true,
                "Ask every client before committing or restoring.");
            UnseenHoldSeconds = Config.Bind("Visibility", "UnseenHoldSeconds", 1f,
                new ConfigDescription("How long a room must stay unseen before a change.", new AcceptableValueRange<float>(0.25f, 30f)));
            PortalMargin = Config.Bind("Visibility", "PortalMargin", 0.5f,
                new ConfigDescription("Extra metres added round every doorway opening in the line-of-sight test (bigger = more cautious).", new AcceptableValueRange<float>(0f, 5f)));
            // The 10-second floor for inverse teleporters is applied in
            // Hooks.AfterTeleporterPressed, not by this range.
            TeleportCooldownSeconds = Config.Bind("Safety", "TeleportCooldownSeconds", 3f,
                new ConfigDescription("No commits or restores within this long of any entrance or ship teleport (10 s after an inverse teleporter press).", new AcceptableValueRange<float>(0f, 60f)));
            RestoreOnInverseTeleport = Config.Bind("Safety", "RestoreOnInverseTeleport", true,
                "Restore everything when an inverse teleporter is pressed.");
            RequireWithinOriginalBounds = Config.Bind("Safety", "RequireWithinOriginalBounds", true,
                "A replacement must fit inside the original room's box. Keeps culling, visibility and AI nodes valid. The Survey shows how many extra options turning this off would give.");
            PendingTimeoutSeconds = Config.Bind("Safety", "PendingTimeoutSeconds", 60f,
                new ConfigDescription("A prepared room that can't be swapped unseen within this long is dropped.", new AcceptableValueRange<float>(10f, 600f)));
            Navmesh = Config.Bind("Navmesh", "Mode", NavmeshMode.Surface,
                "Surface = NavMeshSurface.UpdateNavMesh on the dungeon surfaces; Local = bounded rebuild round the room under PathfindingLib's lock; Off = no rebuild (testing only).");
            AsyncInstantiate = Config.Bind("Navmesh", "AsyncInstantiate", true,
                "Build replacements with Object.InstantiateAsync (off the main thread). Off = plain Instantiate.");
            // "*" allows every interior. Deny is checked with priority over Allow.
            InteriorAllow = Config.Bind("Interiors", "Allow", "*",
                "LLL DungeonNames (or DunGen flow names) where LeMatrix may run. * = every interior (the per-room safety checks still decide which rooms can change). The vanilla-only list was: Facility,Facility3Exits,Haunted Mansion,Mineshaft,Expanded facility");
            InteriorDeny = Config.Bind("Interiors", "Deny", "",
                "Always wins over Allow.");
            AllowModdedComponents = Config.Bind("Interiors", "AllowModdedComponents", false,
                "Allow tiles containing components from assemblies outside Unity, DunGen and the game.");
            AllowedComponents = Config.Bind("Interiors", "AllowedComponents", DefaultAllowedComponents,
                "Full type names of modded components that are safe to copy (comma separated): " +
                "local only, no network objects, no lasting side effects (they toggle children, swap " +
                "materials or play sounds when the room loads). Network components (NetworkObject, " +
                "NetworkBehaviour, InteractTrigger) are always refused. Read on start and when changed.");
            // Only an exact match after trimming is rewritten. Any edited list is kept as it is.
            if (AllowedComponents.Value.Trim() == OldAllowedComponents)
            {
                AllowedComponents.Value = DefaultAllowedComponents;
                L.Warn("LeMatrix 1.0.4: AllowedComponents was the 1.0.3 default; extended to the reviewed list.");
            }
            // Built after the migration above, so the set reflects the final stored value.
            RebuildAllowedComponents();
            // Editing the setting rebuilds the set and asks Components to clear its cache as well.
            AllowedComponents.SettingChanged += (s, e) => { RebuildAllowedComponents(); Components.ClearCache(); };
            // The "clients never log" rule is enforced in L.Emit, which drops lines when this side
            // is a client.
            LogLevel = Config.Bind("Debug", "LogLevel", LogDetail.Info, "Host log detail: Off, Info, Verbose. Clients never log.");
            SurveyOnLoad = Config.Bind("Debug", "SurveyOnLoad", false, "Write the Survey to the host log every level load.");
            ShowRooms = Config.Bind("Debug", "ShowRooms", false,
                "Host only, live. Draws see-through boxes round rooms: red = changed (in DryRun: " +
                "would have been changed, labelled DryRun), yellow = planned or prepared and waiting " +
                "to be unseen, green = just restored (fades over 10 s), grey = candidates (see " +
                "ShowCandidates). Each box is labelled, the Status list sits on the left, the radar " +
                "gets flat marks, and a 6 s note explains each day's result and each DNC Trigger. " +
                "Costs nothing while off; nothing runs on a client.");
            ShowRoomsWithDayInfo = Config.Bind("Debug", "ShowRoomsWithDayInfo", true,
                "Host only. Also show the ShowRooms view while PerfWatcher's Day Info panel (I) is " +
                "open, so I toggles it live. Set false for normal play if you don't want the hidden event spoiled.");
            ShowCandidates = Config.Bind("Debug", "ShowCandidates", true,
                "With the ShowRooms view on in Survey or DryRun mode, also draw grey boxes round the " +
                "rooms the picker could choose (exit weight above 0, eligible, at least one plan). " +
                "Counted once per day, 3 s after landing.");
            ShowInPerfWatcher = Config.Bind("Integration", "ShowInPerfWatcher", false,
                "Fill LeMatrix.MatrixState for PerfWatcher's Day Info panel.");
        }

        /// <summary>
        /// Prefix and postfix are names of methods in Hooks, resolved by name through
        /// HarmonyMethod. Null means that side isn't patched.
        /// </summary>
        private void Patch(Harmony h, Type type, string method, string prefix = null, string postfix = null)
        {
            var target = AccessTools.Method(type, method);
            // The missing target is warned about and skipped, and Awake goes on to the remaining
            // patches.
            if (target == null) { L.Warn("Hook target missing: " + type.Name + "." + method + " (that safety feature is off)"); return; }
            try
            {
                h.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(Hooks), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(Hooks), postfix));
            }
            catch (Exception e) { L.Warn("Couldn't hook " + type.Name + "." + method + ": " + e.Message); }
        }
    }

    /// Host-only log. Lines written before the session is known are held (up to 40) and
    /// flushed once this side turns out to be the host; a client drops them.
    internal static class L
    {
        /// <summary>
        /// Assigned in Plugin.Awake. While null, nothing is written even on the host.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Src;

        /// <summary>
        /// The bool key marks a warning (true) or an info line (false). Order is kept so a flush
        /// replays lines in the order they were emitted.
        /// </summary>
        private static readonly List<KeyValuePair<bool, string>> Held = new List<KeyValuePair<bool, string>>();

        /// 0 = not connected yet, 1 = host, -1 = client.
        private static int Role()
        {
            var m = Unity.Netcode.NetworkManager.Singleton;
            // Returns 0 whenever Netcode is not listening, both before a session starts and after
            // it stops.
            if (m == null || !m.IsListening) return 0;
            if (!m.IsServer) return -1;
            return 1;
        }

        /// <summary>
        /// False until config is bound, so Debug lines are never emitted before then.
        /// </summary>
        internal static bool Verbose => Plugin.LogLevel != null && Plugin.LogLevel.Value == LogDetail.Verbose;

        internal static void Info(string s)
        {
            // Info is dropped only when LogLevel is Off. Before binding, LogLevel is null and
            // lines still go through. Warn has no level check at all.
            if (Plugin.LogLevel != null && Plugin.LogLevel.Value == LogDetail.Off) return;
            Emit(false, s);
        }

        internal static void Debug(string s)
        {
            if (Verbose) Emit(false, s);
        }

        internal static void Warn(string s)
        {
            Emit(true, s);
        }

        /// <summary>
        /// With the role unknown, held lines are kept. On the host they are written in order; on a
        /// client they are discarded. Both known cases empty the buffer.
        /// </summary>
        internal static void Flush()
        {
            int role = Role();
            if (role == 0 || Held.Count == 0) return;
            // On the host with no Src, the held lines are cleared below without being written.
            if (role > 0 && Src != null)
            {
                foreach (var kv in Held)
                {
                    if (kv.Key) Src.LogWarning(kv.Value);
                    else Src.LogInfo(kv.Value);
                }
            }
            Held.Clear();
        }

        private static void Emit(bool warn, string s)
        {
            int role = Role();
            if (role == 0)
            {
                // Only the first 40 lines are kept. The 41st and later lines are dropped, not the
                // oldest ones.
                if (Held.Count < 40) Held.Add(new KeyValuePair<bool, string>(warn, s));
                return;
            }
            // On a client, any held lines and the current line are all discarded.
            if (role < 0) { Held.Clear(); return; }
            // Flushing first keeps held lines ahead of the current one in the log.
            Flush();
            if (Src == null) return;
            if (warn) { Src.LogWarning(s); return; }
            Src.LogInfo(s);
        }
    }

    /// Runs a step and reports any exception instead of letting it reach the game. The
    /// first error per site is logged in full, repeats only in verbose detail.
    internal static class Safe
    {
        /// <summary>
        /// Counts every reported error, including repeats that are only written at Verbose detail.
        /// </summary>
        internal static int Errors;

        /// <summary>
        /// Sites are only ever added here, so each site's full trace is written at most once per
        /// game run.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        internal static void Run(string site, Action a)
        {
            try { a(); }
            catch (Exception e) { Report(site, e); }
        }

        internal static void Report(string site, Exception e)
        {
            Errors++;
            try
            {
                // HashSet.Add returns true only the first time a site is seen, which selects the
                // full warning. The empty catch below keeps a failure inside logging from escaping
                // Report.
                if (Seen.Add(site))
                    L.Warn("Error in " + site + " (handled): " + e?.ToString());
                else
                    L.Debug("Repeat error in " + site + ": " + e.Message);
            }
            catch { }
        }
    }
}
