using System;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter;

/// Keeps the characters the mod manages out of the game's own AI, damage and
/// targeting, and adds their carry line to the hover text.
internal static class Patches
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class MonsterAI_UpdateAI
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            // Returning true lets the game's own UpdateAI run for every character the mod does not
            // manage.
            if (!SorterBrain.AIs.Contains(__instance)) return true;  // not ours

            // Set before any early return, so a destroyed or failing instance reports no AI
            // update.
            __result = false;
            try
            {
                if (!__instance) return false;                   // destroyed since the check above
                // Runs the base class's update, skipping MonsterAI's own behaviour; if it returns
                // false, the brain is not ticked that frame.
                if (!BaseAI_UpdateAI_Original.Call(__instance, dt)) return false;

                __result = __instance.GetComponent<SorterBrain>().Tick(dt);
            }
            catch (Exception e)
            {
                // Every frame, through every instance: a persistent fault must not become
                // thousands of identical lines a second — the log would grow without bound.

                if (Time.time - _lastErrorLog > 10f)
                {
                    _lastErrorLog = Time.time;
                    DvergrSorterPlugin.Log.LogError($"Sorter AI tick failed (shown at most every 10 s): {e}");
                }
            }

            // Always skips MonsterAI.UpdateAI for managed characters, including after an
            // exception.
            return false;
        }

        /// <summary>
        /// Starts far in the past so the very first failure is logged at once.
        /// </summary>
        private static float _lastErrorLog = -999f;
    }

    /// The game's own BaseAI.UpdateAI, called from the prefix above without going
    /// through MonsterAI's override.

    [HarmonyPatch]
    internal static class BaseAI_UpdateAI_Original
    {
        [HarmonyReversePatch(HarmonyReversePatchType.Original)]
        [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        internal static bool Call(BaseAI instance, float dt)
        {
            // Harmony swaps this body for a copy of BaseAI.UpdateAI; the throw is reached only if
            // that patch did not apply.
            throw new InvalidOperationException("Reverse patch not applied.");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Character_Damage
    {
        /// <summary>
        /// Returning false skips Damage entirely, so a managed character takes no hits of any kind.
        /// </summary>
        private static bool Prefix(Character __instance) => !SorterBrain.Characters.Contains(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    private static class Character_GetHoverText
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (!SorterBrain.Characters.Contains(__instance)) return;

            var brain = __instance.GetComponent<SorterBrain>();
            if (brain == null || !brain.IsCarryingVisibly) return;  // nothing to tell apart

            // Localization resolves the $ tokens in this line, including the key-binding token.
            var line = Localization.L("[<color=yellow><b>$KEY_Use</b></color>] " + Localization.Take + " " + brain.CarryLabel);
            // Appended on a new line so the game's own hover text is kept.
            __result = string.IsNullOrEmpty(__result) ? line : __result + "\n" + line;
        }
    }

    /// A managed character is never anyone's enemy and never has one.

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    private static class BaseAI_IsEnemy
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only clears a true result, so the outcome for unmanaged pairs is untouched.
            if (__result && (SorterBrain.Characters.Contains(a) || SorterBrain.Characters.Contains(b)))
                __result = false;
        }
    }
}
