// Stand-in for the PortablePals mod (not the mod): a Pal Stone is an item whose m_customData holds a
// stored creature. Capturing saves the creature and the ZDO values other mods registered into the
// stone; releasing spawns a new creature and hands it the stone's data after it wakes.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace PortablePals
{
    [BepInPlugin("PortablePals", "PortablePals", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class API
    {
        private static readonly List<string> s_savedZdoValues = new List<string>();

        public static void AddZDOToSavedValues(string key)
        {
            if (!s_savedZdoValues.Contains(key)) s_savedZdoValues.Add(key);
        }

        public static void CaptureCreature(Character creature, ItemDrop.ItemData stone)
        {
            SaveDataToPalStone(creature, stone.m_customData);
            Object.Destroy(creature.gameObject);
        }

        public static Character ReleaseCreature(ItemDrop.ItemData stone)
        {
            var spawned = Object.Instantiate(ZNetScene.instance.GetPrefab(stone.m_customData["PrefabName"]));
            // Prefabs stay inactive in the stand-in's scene; the spawned copy wakes here.
            spawned.SetActive(true);
            var creature = spawned.GetComponent<Character>();
            ReleaseCreature_PostAwake(creature, stone.m_customData);
            stone.m_customData.Clear();
            return creature;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveDataToPalStone(Character creature, Dictionary<string, string> data)
        {
            var zdo = creature.GetComponent<ZNetView>().GetZDO();
            data["PrefabName"] = creature.gameObject.name.Replace("(Clone)", "");
            data["Name"] = creature.m_name;
            data["Level"] = creature.GetLevel().ToString(CultureInfo.InvariantCulture);
            foreach (var key in s_savedZdoValues)
            {
                var text = zdo.GetString(key);
                data[key] = text != "" ? text : zdo.GetInt(key).ToString(CultureInfo.InvariantCulture);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReleaseCreature_PostAwake(Character creature, Dictionary<string, string> data)
        {
            creature.SetTamed(true);
            creature.m_name = data["Name"];
            creature.SetLevel(int.Parse(data["Level"], CultureInfo.InvariantCulture));
        }
    }
}
