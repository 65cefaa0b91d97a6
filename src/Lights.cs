using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LeMatrix
{
    // Keeps the powered lights of placed copies in the round's lists, so the game's power events and
    // light bookkeeping reach them like the level's own lights.
    static class Lights
    {
        /// <summary>
        /// Only used to vary the flicker speed of each animator that Register adds.
        /// </summary>
        static readonly System.Random Rng = new System.Random();

        // The animators under every object tagged as a powered light.
        internal static List<Animator> PoweredAnimators(GameObject root, bool includeInactive)
        {
            var animators = new List<Animator>();
            foreach (var tagged in root.GetComponentsInChildren<Transform>(includeInactive))
            {
                // The tag sits on the light object, and only the first animator on it or its
                // children is taken.
                if (!tagged.CompareTag("PoweredLight")) continue;
                var animator = tagged.GetComponentInChildren<Animator>(includeInactive);
                if (animator != null) animators.Add(animator);
            }
            return animators;
        }

        // The lights under root that the round already counts as powered.
        internal static List<Light> PoweredLights(GameObject root)
        {
            var round = RoundManager.Instance;
            var result = new List<Light>();
            if (round == null || round.allPoweredLights == null) return result;
            foreach (var l in root.GetComponentsInChildren<Light>(true))
            {
                if (l != null && round.allPoweredLights.Contains(l)) result.Add(l);
            }
            return result;
        }

        // Adds one copy's active powered lights to the round's lists and brings their animators to the
        // level's current state. Indirect fill lights follow the advanced lighting setting.
        internal static void Register(GameObject repl,
                                      List<Animator> anims, List<Light> lights)
        {
            var round = RoundManager.Instance;
            if (round == null || round.allPoweredLightsAnimators == null || round.allPoweredLights == null) return;

            // The state is read before this copy's animators are added, and anims is excluded, so
            // a copy never takes its state from itself.
            bool? state = CurrentState(anims);
            bool advanced = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.settings != null
                            && IngamePlayerSettings.Instance.settings.advancedLightMode;

            var mine = new List<Light>();
            // Only active objects count here, unlike PoweredAnimators, which can include inactive
            // ones.
            foreach (var t in repl.GetComponentsInChildren<Transform>(false))
            {
                if (!t.CompareTag("PoweredLight")) continue;
                var animator = t.GetComponentInChildren<Animator>();
                if (animator == null) continue;
                round.allPoweredLightsAnimators.Add(animator);
                anims.Add(animator);
                mine.Clear();
                // One list is reused and cleared for each light, so entries from an earlier light
                // are never registered twice.
                t.gameObject.GetComponentsInChildren<Light>(true, mine);
                foreach (var l in mine)
                {
                    if (!l.CompareTag("IndirectLightSource"))
                    {
                        round.allPoweredLights.Add(l);
                        lights.Add(l);
                        continue;
                    }
                    l.enabled = advanced;
                }
                // The speed lies in [0.6, 1.4): a draw of 0.5 gives 0.6 + 0.4 = 1.0. A failing
                // animator is skipped so the rest still register.
                try { animator.SetFloat("flickerSpeed", (float)(0.6 + Rng.NextDouble() * 0.8)); }
                catch { }
                // When no other active light exists, the animators keep their own default state.
                if (state.HasValue)
                {
                    try { animator.SetBool("on", state.Value); }
                    catch { }
                }
            }
        }

        // Removes a copy's entries again and sweeps destroyed ones from the round's lists.
        internal static void Unregister(List<Animator> anims, List<Light> lights)
        {
            var round = RoundManager.Instance;
            if (round != null)
            {
                if (round.allPoweredLightsAnimators != null)
                    foreach (var animator in anims) round.allPoweredLightsAnimators.Remove(animator);
                if (round.allPoweredLights != null)
                    foreach (var light in lights) round.allPoweredLights.Remove(light);
                // Destroyed Unity objects compare equal to null, so this also drops entries whose
                // objects were destroyed elsewhere.
                round.allPoweredLightsAnimators?.RemoveAll(a => a == null);
                round.allPoweredLights?.RemoveAll(l => l == null);
            }
            // The copy's lists are emptied, so a second Unregister removes nothing.
            anims.Clear();
            lights.Clear();
        }

        // Re-adds a copy's missing entries and brings its active animators to the current state.
        internal static void EnsureRegistered(List<Animator> anims, List<Light> lights)
        {
            var round = RoundManager.Instance;
            if (round == null || anims == null) return;
            if (round.allPoweredLightsAnimators != null)
            {
                // The Contains checks keep repeated calls from adding duplicates to the round's
                // lists.
                foreach (var a in anims)
                    if (a != null && !round.allPoweredLightsAnimators.Contains(a)) round.allPoweredLightsAnimators.Add(a);
            }
            if (round.allPoweredLights != null && lights != null)
            {
                foreach (var l in lights)
                    if (l != null && !round.allPoweredLights.Contains(l)) round.allPoweredLights.Add(l);
            }
            // Excluding the copy's own animators makes it follow the rest of the level.
            var state = CurrentState(anims);
            if (state.HasValue)
                foreach (var a in anims)
                {
                    if (a == null || !a.isActiveAndEnabled) continue;
                    try { a.SetBool("on", state.Value); }
                    catch { }
                }
        }

        // The "on" state of the first active powered light animator outside exclude; null when there is none.
        internal static bool? CurrentState(ICollection<Animator> exclude)
        {
            var round = RoundManager.Instance;
            if (round == null || round.allPoweredLightsAnimators == null) return null;
            // The first usable animator decides, so all powered lights are taken to share one
            // state.
            foreach (var a in round.allPoweredLightsAnimators)
            {
                if (a == null || !a.isActiveAndEnabled) continue;
                if (exclude != null && exclude.Contains(a)) continue;
                // An animator whose read fails is passed over for the next one.
                try { return a.GetBool("on"); }
                catch { }
            }
            return null;
        }
    }
}
