using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace LeMatrix
{
    // Puts loose items and enemies back on the ground after a tile changed under them.
    static class Settle
    {
        // Lets every loose item inside the bounds fall onto the floor below it, or onto the nearest
        // AI node of the tile when there is no floor.
        internal static void Items(Core.Box bounds, Tile orig)
        {
            var start = StartOfRound.Instance;
            if (start == null) return;
            int mask = start.collidersAndRoomMaskAndDefault;
            foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>()) {
                // Only loose items move. Anything held, pocketed or in the ship or elevator is
                // left alone.
                if (item == null || item.isHeld || item.isPocketed || item.isHeldByEnemy
                    || item.playerHeldBy != null || item.isInShipRoom || item.isInElevator) continue;
                var pos = item.transform.position;
                // A 0.25 tolerance also takes items resting just outside the box.
                if (!bounds.Contains(Conv.V(pos), 0.25)) continue;
                float offset = item.itemProperties != null ? item.itemProperties.verticalOffset : 0f;
                Vector3 target;
                RaycastHit hit;
                // The ray starts 1 unit above the item and reaches 5 down, so a floor up to 4
                // below counts. Trigger colliders are ignored.
                if (Physics.Raycast(pos + Vector3.up, Vector3.down, out hit, 5f, mask, QueryTriggerInteraction.Ignore)) {
                    target = hit.point + Vector3.up * offset;
                } else {
                    var node = NearestNode(pos, orig);
                    // An item with neither a floor nor a node stays where it is.
                    if (!node.HasValue) continue;
                    target = node.Value + Vector3.up * offset;
                }
                var parent = item.transform.parent;
                // Both positions are stored in the parent's space when the item has a parent, and
                // in world space otherwise.
                item.startFallingPosition = parent != null ? parent.InverseTransformPoint(pos) : pos;
                item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(target) : target;
                // These reset the fall so the item moves from its current position toward the new
                // target.
                item.fallTime = 0f;
                item.hasHitGround = false;
                item.reachedFloorTarget = false;
            }
        }

        // The closest inside AI node, limited to the tile when one is given.
        static Vector3? NearestNode(Vector3 p, Tile orig)
        {
            var round = RoundManager.Instance;
            if (round == null || round.insideAINodes == null) return null;
            Vector3? best = null;
            float bestDist = float.MaxValue;
            foreach (var node in round.insideAINodes) {
                if (node == null) continue;
                // Without a tile, every inside node is a candidate.
                if (orig != null && !node.transform.IsChildOf(orig.transform)) continue;
                // Squared distances give the same order without a square root.
                float d = (node.transform.position - p).sqrMagnitude;
                if (d < bestDist) {
                    bestDist = d;
                    best = node.transform.position;
                }
            }
            return best;
        }

        // Warps every owned, living enemy inside the bounds onto the nearest navmesh point.
        internal static void Enemies(Core.Box bounds)
        {
            foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>()) {
                // Only the owner moves an enemy, so each enemy is warped by exactly one machine.
                if (enemy == null || enemy.isEnemyDead || !enemy.IsOwner) continue;
                if (enemy.agent == null || !enemy.agent.enabled) continue;
                if (!bounds.Contains(Conv.V(enemy.transform.position), 0.5)) continue;
                NavMeshHit hit;
                // The search looks within 3 units, and an enemy with no navmesh point nearby stays
                // put.
                if (NavMesh.SamplePosition(enemy.transform.position, out hit, 3f, NavMesh.AllAreas))
                    enemy.agent.Warp(hit.position);
            }
        }
    }
}
