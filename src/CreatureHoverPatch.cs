using HarmonyLib;

namespace TamedCreatureXP
{
    /// <summary>
    /// Decorates an allowed tame's hover name with its stars from level 4 and its level and XP.
    /// SafeName sets SuppressNameDecorations while it reads a name, so messages get the bare name.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class CharacterHoverNamePatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (Plugin.SuppressNameDecorations || !Plugin.IsAllowedTamedCreature(__instance)) return;
            int level = __instance.GetLevel();
            // One star per level above 1, shown only past the game's own two-star cap.
            if (Plugin.ShowStarsAboveVanillaCap.Value && level >= 4) __result += " " + new string('★', level - 1);
            if (Plugin.ShowCreatureStatusOnHover.Value) __result += Plugin.GetHoverDetails(__instance);
        }
    }

    /// <summary>
    /// Adds the open-backpack key hint under the hover text of a creature that carries a backpack.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class TameableHoverTextPatch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (CreatureBackpack.HasBackpack(__instance.GetComponent<Character>())) __result += "\n" + Plugin.GetBackpackInteractionHint();
        }
    }
}
