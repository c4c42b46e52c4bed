using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TamedCreatureXP.Example
{
    /// <summary>
    /// The host's part: the game objects Valheim would have loaded, and the BepInEx loader bringing in
    /// Jotunn, the plug-in and the mods it works with.
    /// </summary>
    public static class World
    {
        public static Player Player { get; private set; }

        /// <summary>Plug-ins in <paramref name="loadedBefore"/> are loaded ahead of Tamed Creature XP.</summary>
        public static void Start(string configPath, params Type[] loadedBefore)
        {
            Paths.ConfigPath = configPath;
            var host = new GameObject("_GameMain");
            foreach (var type in new[] { typeof(ZNet), typeof(MessageHud), typeof(InventoryGui), typeof(ObjectDB), typeof(ZNetScene) }) host.AddComponent(type);
            foreach (var name in new[] { "AskHide", "MorgenSinew", "Flametal", "DeerHide", "LeatherScraps", "Resin", "SaddleLox" }) AddItem(name);
            var cape = AddItem("CapeAsh").AddComponent<Renderer>();
            cape.sharedMaterials = new[] { new Material(null) };
            cape.sharedMaterials[0].SetColor("_Color", new Color(0.5f, 0.5f, 0.95f, 1f));
            foreach (var station in new[] { "blackforge", "piece_workbench" }) ZNetScene.instance.m_prefabs.Add(Prefab(station, typeof(CraftingStation)));
            // A creature prefab stays inactive so that it never wakes as a live creature.
            ZNetScene.instance.m_prefabs.Add(Prefab("Wolf", typeof(ZNetView), typeof(Character), typeof(Tameable)));
            Player = Prefab("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            Player.gameObject.SetActive(true);
            Player.m_localPlayer = Player;
            Chainloader.LoadPlugin(typeof(Jotunn.Main));
            foreach (var type in loadedBefore) Chainloader.LoadPlugin(type);
            Chainloader.LoadPlugin(typeof(Plugin));
            Chainloader.LoadPlugin(typeof(PortablePals.Plugin));
            Chainloader.LoadPlugin(typeof(AzuAutoStore.Plugin));
        }

        public static Character Spawn(string prefab, bool tamed, int level = 1, float health = 200f)
        {
            var creature = Prefab(prefab, typeof(ZNetView), typeof(Character), typeof(Tameable)).GetComponent<Character>();
            creature.m_name = prefab;
            creature.m_health = health;
            creature.gameObject.SetActive(true);
            creature.SetTamed(tamed);
            creature.SetLevel(level);
            return creature;
        }

        /// <summary>One hit from the attacker through Character.Damage, as the game's attacks land.</summary>
        public static void Hit(Character attacker, Character victim, float damage)
        {
            var hit = new HitData { m_damage = damage };
            hit.SetAttacker(attacker);
            victim.Damage(hit);
        }

        /// <summary>A new item of the prefab, as the game makes one from ObjectDB.</summary>
        public static ItemDrop.ItemData Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();

        private static GameObject AddItem(string name)
        {
            var prefab = Prefab(name, typeof(ItemDrop));
            var data = prefab.GetComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            data.m_dropPrefab = prefab;
            ObjectDB.instance.m_items.Add(prefab);
            return prefab;
        }

        private static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }
    }
}
