/*
 * Harmony hooks that make the game's enemy loading yield the mod's enemy: one answers a single
 * Resources.Load path with the prepared template, and the other lets ZenrodorEnemy replace the
 * director's chosen enemy setup.
 */
using HarmonyLib;
using UnityEngine;

namespace JalnoRex
{
    /// <summary>
    /// When the game calls Resources.Load for the Zenrodor enemy's path, we intercept
    /// so the load resolves to our prepared template prefab instead of asking Unity
    /// for something that does not exist in its asset table.
    /// </summary>
    [HarmonyPatch(typeof(Resources), nameof(Resources.Load), new System.Type[] { typeof(string), typeof(System.Type) })]
    static class Patch_ResourcesLoad
    {
        // Only the Load(string, Type) overload is hooked; returning false skips Unity's lookup and
        // hands back __result, while any other path or type, or a template not yet built, takes
        // the normal load.
        [HarmonyPrefix]
        static bool Prefix(string path, System.Type systemTypeInstance, ref Object __result)
        {
            if (systemTypeInstance == typeof(GameObject) && path == ZenrodorEnemy.ResourcePath
                && ZenrodorEnemy.TemplatePrefab != null)
            {
                __result = ZenrodorEnemy.TemplatePrefab;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Lets ZenrodorEnemy replace the enemy setup returned by the director.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "GetEnemy")]
    static class Patch_EnemyDirector_GetEnemy
    {
        [HarmonyPostfix]
        static void Postfix(ref EnemySetup __result)
        {
            // Runs after the director has picked, and whatever MaybeOverrideGetEnemy returns, the
            // original included, is what the game receives.
            __result = ZenrodorEnemy.MaybeOverrideGetEnemy(__result);
        }
    }
}
