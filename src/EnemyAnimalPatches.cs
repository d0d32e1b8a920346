/*
 * Keeps the stock EnemyAnimal and EnemyAnimalAnim code from running on the mod's enemy while
 * leaving every other instance untouched. Each Harmony prefix asks ZenrodorPatchHelper whether the
 * component sits under an enemy that also carries a ZenrodorBrain. It returns false for those,
 * which makes Harmony skip the original method, and true for all others.
 */
using HarmonyLib;
using UnityEngine;

namespace JalnoRex
{
    internal static class ZenrodorPatchHelper
    {
        /// <summary>True if the given component belongs to our Zenrodor enemy.</summary>
        public static bool IsZenrodor(Component comp)
        {
            // It walks up to the owning EnemyParent and searches all of its children, inactive
            // ones included, so a brain on a disabled child still counts; a component with no
            // EnemyParent above it counts as stock.
            if (comp == null) return false;
            var parent = comp.GetComponentInParent<EnemyParent>();
            if (parent == null) return false;
            return parent.GetComponentInChildren<ZenrodorBrain>(includeInactive: true) != null;
        }
    }

    /// <summary>Skip EnemyAnimal's Update for Zenrodor entirely.</summary>
    [HarmonyPatch(typeof(EnemyAnimal), "Update")]
    static class Patch_EnemyAnimal_Update
    {
        /// <summary>
        /// This runs every frame for every EnemyAnimal, so the two hierarchy searches in IsZenrodor
        /// are paid once per instance per frame.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimal __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }

    /// <summary>
    /// The event handlers below are skipped the same way, so the stock hurt, vision, investigate,
    /// grab, spawn and death reactions never fire on the mod's enemy.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAnimal), "OnHurt")]
    static class Patch_EnemyAnimal_OnHurt
    {
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimal __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }

    [HarmonyPatch(typeof(EnemyAnimal), "OnVision")]
    static class Patch_EnemyAnimal_OnVision
    {
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimal __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }

    [HarmonyPatch(typeof(EnemyAnimal), "OnInvestigate")]
    static class Patch_EnemyAnimal_OnInvestigate
    {
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimal __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }

    [HarmonyPatch(typeof(EnemyAnimal), "OnGrabbed")]
    static class Patch_EnemyAnimal_OnGrabbed
    {
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimal __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }

    [HarmonyPatch(typeof(EnemyAnimal), "OnSpawn")]
    static class Patch_EnemyAnimal_OnSpawn
    {
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimal __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }

    [HarmonyPatch(typeof(EnemyAnimal), "OnDeath")]
    static class Patch_EnemyAnimal_OnDeath
    {
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimal __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }

    /// <summary>Skip EnemyAnimalAnim's Update for Zenrodor.</summary>
    [HarmonyPatch(typeof(EnemyAnimalAnim), "Update")]
    static class Patch_EnemyAnimalAnim_Update
    {
        /// <summary>
        /// Skipping the animator's update as well keeps the stock animation code from driving the
        /// model.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(EnemyAnimalAnim __instance) => !ZenrodorPatchHelper.IsZenrodor(__instance);
    }
}
