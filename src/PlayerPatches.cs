/*
 * Keeps the local player alive while ZenrodorPinballManager reports protection: prefixes on the
 * health Hurt and Death methods and on the avatar's PlayerDeath return false to skip them, but
 * only for the avatar marked local.
 */
using HarmonyLib;

namespace JalnoRex
{
    /// <summary>Block damage to the local player while pinball protection is active.</summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    static class Patch_PlayerHealth_Hurt
    {
        [HarmonyPrefix]
        static bool Prefix(PlayerHealth __instance)
        {
            // Remote players, a null instance or avatar, and the unprotected case all run the
            // original method.
            if (ZenrodorPinballManager.IsLocalPlayerProtected &&
                __instance != null && __instance.playerAvatar != null && __instance.playerAvatar.isLocal)
                return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Death")]
    static class Patch_PlayerHealth_Death
    {
        [HarmonyPrefix]
        static bool Prefix(PlayerHealth __instance)
        {
            if (ZenrodorPinballManager.IsLocalPlayerProtected &&
                __instance != null && __instance.playerAvatar != null && __instance.playerAvatar.isLocal)
                return false;
            return true;
        }
    }

    /// <summary>
    /// PlayerDeath sits on the avatar rather than the health component, so it needs its own hook.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath")]
    static class Patch_PlayerAvatar_PlayerDeath
    {
        [HarmonyPrefix]
        static bool Prefix(PlayerAvatar __instance)
        {
            if (ZenrodorPinballManager.IsLocalPlayerProtected &&
                __instance != null && __instance.isLocal)
                return false;
            return true;
        }
    }
}
