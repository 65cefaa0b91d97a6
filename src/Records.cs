/*
 * Holds plain state objects that Director changes in place. A Rec tracks one room change on the
 * host through its states, timers and pending client sets. A ClientReport is one client's last
 * DayReport. A Day holds one level's roll, schedule and outcome flags.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LeMatrix.Core;
using Unity.Netcode;
using UnityEngine;

namespace LeMatrix
{
    internal sealed class Rec
    {
        public int Id;
        public RunMode Mode;
        public Pick Pick;
        public SwapPlan Plan;
        public PrepareMsg Msg;
        /// <summary>
        /// Director.Step moves this through Preparing, Prepared, Querying, Active and
        /// RestoreQuerying to Done or Cancelled.
        /// </summary>
        public RecState State;
        /// <summary>
        /// Reset only when entering Preparing or Prepared; used for their timeouts.
        /// </summary>
        public float Since;
        public float RestoreAt;
        public float CommittedAt;
        /// <summary>
        /// Clients whose prepare acknowledgement is still due.
        /// </summary>
        public readonly HashSet<ulong> AcksPending = new HashSet<ulong>();
        /// <summary>
        /// Clients yet to answer the current query, plus ulong.MaxValue while an apply is queued.
        /// </summary>
        public readonly HashSet<ulong> AnswersPending = new HashSet<ulong>();
        public bool LocalReady;
        public string NackReason;
        public int QueryId;
        public bool AnySeen;
        public float QuerySent;
        /// <summary>
        /// -1 means not currently holding; otherwise the time the unseen hold began.
        /// </summary>
        public float UnseenSince = -1f;
        public List<int> RoomTiles = new List<int>();
        public List<UnityEngine.Vector3> KeptDoorPositions = new List<UnityEngine.Vector3>();
        public string Waiting = "";
        public string Label = "";
        public string Cluster = "";
		public Core.Box Bounds;
        /// <summary>
        /// Committed means the room is currently changed; a pending restore still counts.
        /// </summary>
        public bool IsCommitted { get { return State == RecState.Active || State == RecState.RestoreQuerying; } }
        /// <summary>
        /// Over records are removed from Director.Recs after each tick.
        /// </summary>
        public bool IsOver { get { return State == RecState.Done || State == RecState.Cancelled; } }
    }

    internal sealed class ClientReport
    {
        public int Protocol;
        public int DayKey;
        public int Count;
        public uint Hash;
        public bool Enabled;
        public string Version = "";
    }

    internal sealed class Day
    {
        public int DayKey;
        public uint Hash;
        public int Count;
        public bool Allowed;
        public string NotAllowedWhy;
        public bool Rolled;
        public bool RollHit;
        public double RollValue;
        /// <summary>
        /// A fraction of the day; -1 until an event is planned.
        /// </summary>
        public float PlannedAt = -1f;
        /// <summary>
        /// Far in the past, so the first event never waits on the 90 s gap.
        /// </summary>
        public float LastEventEnd = -1000f;
        /// <summary>
        /// -1 until the host first sees the ship landed.
        /// </summary>
        public float LandedAt = -1f;
        public int EventsDone;
        public bool EventRunning;
        public bool Disabled;
        public string DisabledWhy;
        public bool Ended;
        public bool SurveyDue;
        public string LastResult = "";
        public bool LoggedWaitingInside;
        public bool LoggedClients;
        public bool InfoDue;
    }
}
