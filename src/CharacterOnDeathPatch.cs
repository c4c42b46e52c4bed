/*
 * After a character dies, this gives kill XP. It takes the attacker of the last recorded hit as
 * killer, asks Plugin for the recipients, and gives each an equal share of XPPerKill.
 */
using HarmonyLib;

namespace TamedCreatureXP
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CharacterOnDeathPatch
    {
        private static void Postfix(Character __instance)
        {
            try
            {
                var hit = Plugin.GetLastHit(__instance);
                // A missing last hit or one without an attacker gives a null killer, which is
                // still passed to GetXPRecipients.
                var killer = hit != null && hit.HaveAttacker() ? hit.GetAttacker() : null;

                var recipients = Plugin.GetXPRecipients(__instance, killer);
                if (recipients.Count == 0) return;

                // XP is split evenly across all recipients.
                float share = 1f / recipients.Count;
                foreach (var recipient in recipients)
                {
                    Plugin.AddXP(recipient, __instance, Plugin.XPPerKill.Value, share);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.ModLog.LogError("[Tamed Creature XP] Error while adding XP: " + ex);
            }
        }
    }
}
