/*
 * Harmony prefix on Character.Damage, run last among prefixes. While the target's level-up shield
 * is active it returns false, which skips the original Damage. Otherwise it records the hit as
 * assist damage and lets damage proceed.
 */
using HarmonyLib;

namespace TamedCreatureXP
{
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class CharacterDamageAssistPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Hard block for anyone still under the level-up damage shield.
            if (Plugin.IsLevelUpShieldActive(__instance))
            {
                Plugin.ModLog.LogDebug("LEVEL UP SHIELD BLOCK: " + Plugin.SafeName(__instance));
                return false;
            }

            // Recording errors are logged and swallowed, so a bookkeeping failure still ends in
            // return true and the hit applies.
            try
            {
                Plugin.RecordAssistDamage(__instance, hit);
            }
            catch (System.Exception ex)
            {
                Plugin.ModLog.LogDebug("Could not record tame damage contribution: " + ex.Message);
            }

            return true;
        }
    }
}
