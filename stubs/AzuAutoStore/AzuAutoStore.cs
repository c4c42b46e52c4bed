// Stand-in for the AzuAutoStore mod (not the mod): it keeps the containers it may store items into,
// and adds every Container that wakes, as the mod does with a postfix on Container.Awake.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace AzuAutoStore
{
    [BepInPlugin("AzuAutoStore", "AzuAutoStore", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("AzuAutoStore").Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(ContainerAwakePostfix)));

        private static void ContainerAwakePostfix(Container __instance) => Util.Boxes.AddContainer(__instance);
    }
}

namespace AzuAutoStore.Util
{
    public static class Boxes
    {
        public static readonly List<Container> Containers = new List<Container>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddContainer(Container container)
        {
            if (!Containers.Contains(container)) Containers.Add(container);
        }
    }
}
