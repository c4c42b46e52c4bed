using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TamedCreatureXP
{
    /// <summary>
    /// Owns the creature backpack: it clones the prefab, builds the Workbench recipe unlocked at
    /// level 4, attaches a 4 x 2 container to each tame that was given one, opens and saves it, and
    /// keeps its wisp light. The contents live in the creature's ZDO, so they follow the creature
    /// into a Pal Stone and are never a target for AzuAutoStore.
    /// </summary>
    internal static class CreatureBackpack
    {
        private const string ItemPrefabName = "TamedCreatureXP_CreatureBackpack";
        private const string ItemInternalName = "$item_tamedcreaturexp_creaturebackpack";
        private const string RecipeName = "Recipe_TamedCreatureXP_CreatureBackpack";
        private const string BackpackObjectName = "TamedCreatureXP_Backpack";
        private const string HasBackpackKey = "TamedCreatureXP.HasBackpack";
        private const string ContentsKey = "TamedCreatureXP.BackpackContents";
        private const int UnlockLevel = 4;
        private static ObjectDB _registeredObjectDb;
        private static GameObject _itemPrefab;
        private static Recipe _recipe;
        private static bool _warnedRegistration;
        private static bool _azuAutoStorePatched;
        private static Container _openBackpack;
        private static readonly Dictionary<Container, GameObject> Wisps = new Dictionary<Container, GameObject>();

        internal static void RefreshRecipeUnlock()
        {
            try { EnsureObjectDbRegistration(); }
            catch (Exception ex) { if (!_warnedRegistration) { _warnedRegistration = true; Plugin.ModLog.LogWarning("Creature backpack registration is waiting for Valheim: " + ex.Message); } }
            if (!Plugin.BackpackUnlocked.Value)
            {
                foreach (var character in CreatureCape.SnapshotCharacters())
                {
                    if (!Plugin.IsAllowedTamedCreature(character) || character.GetLevel() < UnlockLevel) continue;
                    Plugin.BackpackUnlocked.Value = true;
                    if (Plugin.Instance != null) Plugin.Instance.Config.Save();
                    Plugin.ShowMessage(Plugin.IsFrench ? "Nouvelle recette débloquée : Sac de bât, à l'établi !" : "New recipe unlocked: Creature Backpack at the Workbench!", true);
                    break;
                }
            }
            // Only a change of the recipe's enabled state rebuilds the known-recipe list.
            if (_recipe == null || _recipe.m_enabled == Plugin.BackpackUnlocked.Value) return;
            _recipe.m_enabled = Plugin.BackpackUnlocked.Value;
            CreatureCape.RefreshKnownRecipes();
        }

        internal static bool HasBackpack(Character creature)
        {
            var zdo = GetZdo(creature, false);
            return zdo != null && zdo.GetBool(HasBackpackKey);
        }

        internal static void RefreshAttachedBackpacks()
        {
            foreach (var character in CreatureCape.SnapshotCharacters()) if (character.IsTamed()) EnsureAttachedBackpack(character);
        }

        /// <summary>
        /// Brings the creature in line with its ZDO: a backpack object holding the saved contents
        /// when it has one, none when it has not.
        /// </summary>
        internal static void EnsureAttachedBackpack(Character creature)
        {
            var zdo = GetZdo(creature, false); if (zdo == null) return;
            var attached = FindBackpack(creature);
            if (attached != null) { if (!zdo.GetBool(HasBackpackKey)) UnityEngine.Object.Destroy(attached.gameObject); return; }
            if (!zdo.GetBool(HasBackpackKey)) return;
            // The holder stays inactive until the container is sized, because Awake builds the
            // inventory from m_width and m_height.
            var holder = new GameObject(BackpackObjectName); holder.SetActive(false);
            holder.transform.position = creature.transform.position; holder.transform.parent = creature.transform;
            var backpack = holder.AddComponent<Container>(); backpack.m_name = Plugin.IsFrench ? "Sac de bât" : "Creature Backpack"; backpack.m_width = 4; backpack.m_height = 2;
            holder.SetActive(true);
            var contents = zdo.GetString(ContentsKey);
            if (!string.IsNullOrEmpty(contents)) backpack.GetInventory().Load(new ZPackage(contents));
            var wisp = new GameObject("TamedCreatureXP_BackpackWisp");
            var light = wisp.AddComponent<Light>(); light.color = new Color(0.55f, 0.85f, 1f, 1f); light.range = 2.5f; light.intensity = 1.2f;
            Wisps[backpack] = wisp;
        }

        internal static void TickBackpackWisps()
        {
            if (Wisps.Count == 0) return;
            List<Container> gone = null;
            foreach (var pair in Wisps)
            {
                // A backpack is destroyed with its creature, so this also covers a creature that is gone.
                if (pair.Key == null || pair.Value == null) { (gone = gone ?? new List<Container>()).Add(pair.Key); continue; }
                // Floats 2.2 m above the creature and bobs 0.15 m up and down.
                pair.Value.transform.position = pair.Key.transform.position + Vector3.up * (2.2f + Mathf.Sin(Time.time * 2f) * 0.15f);
            }
            if (gone == null) return;
            foreach (var backpack in gone) { UnityEngine.Object.Destroy(Wisps[backpack]); Wisps.Remove(backpack); }
        }

        internal static void TryOpenTargetedCreature()
        {
            var player = Player.m_localPlayer; var hovered = player == null ? null : player.GetHoverObject();
            var creature = hovered == null ? null : hovered.GetComponentInParent<Character>();
            if (!Plugin.IsAllowedTamedCreature(creature) || !HasBackpack(creature) || InventoryGui.instance == null) return;
            EnsureAttachedBackpack(creature);
            var backpack = FindBackpack(creature); if (backpack == null) return;
            // A backpack still open is written before another one takes its place.
            if (_openBackpack != null) SaveBackpack(_openBackpack);
            _openBackpack = backpack;
            InventoryGui.instance.Show(backpack);
        }

        internal static void SaveIfOpen()
        {
            if (_openBackpack == null) return;
            SaveBackpack(_openBackpack);
            // Once the screen has closed the contents have been written one last time above, and
            // the backpack is forgotten.
            if (InventoryGui.instance == null || !InventoryGui.instance.IsContainerOpen()) _openBackpack = null;
        }

        internal static void SaveForPortablePals(Character creature)
        {
            var backpack = FindBackpack(creature);
            if (backpack != null) SaveBackpack(backpack);
        }

        internal static void WritePortablePalsData(ZDO zdo, IDictionary<string, string> data)
        {
            data[HasBackpackKey] = zdo.GetBool(HasBackpackKey) ? "1" : "0";
            data[ContentsKey] = zdo.GetString(ContentsKey);
        }

        internal static void RestoreFromPortablePals(ZDO zdo, IDictionary<string, string> data)
        {
            string value;
            if (data.TryGetValue(HasBackpackKey, out value)) zdo.Set(HasBackpackKey, value == "1");
            if (data.TryGetValue(ContentsKey, out value)) zdo.Set(ContentsKey, value ?? string.Empty);
        }

        /// <summary>
        /// AzuAutoStore may load after this plug-in, so each call looks for it until its Boxes type
        /// is there, then patches AddContainer once.
        /// </summary>
        internal static void TryPatchAzuAutoStore(Harmony harmony)
        {
            if (_azuAutoStorePatched || harmony == null) return;
            var boxes = AccessTools.TypeByName("AzuAutoStore.Util.Boxes");
            var addContainer = boxes == null ? null : AccessTools.Method(boxes, "AddContainer", new[] { typeof(Container) });
            if (addContainer == null) return;
            _azuAutoStorePatched = true;
            try { harmony.Patch(addContainer, prefix: new HarmonyMethod(typeof(CreatureBackpack), nameof(SkipBackpackContainer))); Plugin.ModLog.LogInfo("AzuAutoStore compatibility enabled: creature backpacks are never auto-store targets."); }
            catch (Exception ex) { Plugin.ModLog.LogWarning("Could not patch AzuAutoStore: " + ex.Message); }
        }

        /// <summary>
        /// A closed backpack's items live only in the creature's ZDO, so anything auto-stored into
        /// its container would be lost. Returning false keeps it out of AzuAutoStore's list.
        /// </summary>
        private static bool SkipBackpackContainer(Container __0) { return __0 == null || __0.gameObject.name != BackpackObjectName; }

        [HarmonyPatch(typeof(Tameable), "UseItem")]
        private static class TameableUseItemPatch
        {
            /// <summary>
            /// Using a backpack on an allowed tame without one takes a single backpack from the
            /// user and attaches it. Anything else goes on to the game's own handling.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || item.m_shared == null || item.m_shared.m_name != ItemInternalName || user == null) return true;
                var creature = __instance.GetComponent<Character>();
                var zdo = Plugin.IsAllowedTamedCreature(creature) ? GetZdo(creature, true) : null;
                if (zdo == null || zdo.GetBool(HasBackpackKey) || !user.GetInventory().RemoveOneItem(item)) return true;
                zdo.Set(HasBackpackKey, true);
                EnsureAttachedBackpack(creature);
                __result = true;
                return false;
            }
        }

        private static ZDO GetZdo(Character creature, bool claimOwnership)
        {
            var view = creature == null ? null : Plugin.GetNView(creature);
            if (view == null || !view.IsValid()) return null;
            if (claimOwnership && !view.IsOwner()) view.ClaimOwnership();
            return view.GetZDO();
        }

        private static Container FindBackpack(Character creature)
        {
            foreach (var container in creature.GetComponentsInChildren<Container>(true)) if (container.gameObject.name == BackpackObjectName) return container;
            return null;
        }

        /// <summary>Writes the backpack's inventory to the ZDO of the creature that carries it.</summary>
        private static void SaveBackpack(Container backpack)
        {
            var zdo = GetZdo(backpack.GetComponentInParent<Character>(), true); if (zdo == null || backpack.GetInventory() == null) return;
            var package = new ZPackage(); backpack.GetInventory().Save(package);
            zdo.Set(ContentsKey, package.GetBase64());
        }

        private static void EnsureObjectDbRegistration()
        {
            var database = ObjectDB.instance; if (database == null) return;
            // A new ObjectDB drops the prefab and recipe that belonged to the old one.
            if ((object)_registeredObjectDb != database) { _registeredObjectDb = database; _itemPrefab = null; _recipe = null; }
            if (_itemPrefab == null) _itemPrefab = database.GetItemPrefab(ItemPrefabName);
            if (_itemPrefab == null) _itemPrefab = CreateItemPrefab(database);
            if (_recipe == null) _recipe = EnsureRecipe(database);
        }

        private static GameObject CreateItemPrefab(ObjectDB database)
        {
            var saddle = database.GetItemPrefab("SaddleLox");
            if (saddle == null) saddle = database.GetItemPrefab("SaddleAsksvin");
            if (saddle == null) throw new InvalidOperationException("Could not find the Lox saddle prefab (SaddleLox) for the creature backpack.");
            // The clone is made under the inactive prefab container so that it serves only as a prefab.
            var prefab = UnityEngine.Object.Instantiate(saddle, CreatureCape.PrefabContainer()); prefab.name = ItemPrefabName;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                UnityEngine.Object.Destroy(prefab);
                throw new InvalidOperationException("Saddle template has no usable ItemDrop component.");
            }
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = ItemInternalName; drop.m_itemData.m_shared.m_description = ItemInternalName + "_desc";
            RegisterLocalization();
            var manager = GetItemManager(out var managerType);
            if (AddToJotunn(manager, managerType, "Jotunn.Entities.CustomItem", "AddItem", prefab, false))
                AccessTools.Method(managerType, "RegisterItemInObjectDB", new[] { typeof(GameObject) })?.Invoke(manager, new object[] { prefab });
            Plugin.ModLog.LogInfo("Registered the Lox saddle-based Creature Backpack.");
            return prefab;
        }

        /// <summary>
        /// Adopts this ObjectDB's recipe or builds one, disabled until the level-4 unlock. Returns
        /// null, so that a later call tries again, while the Workbench or an ingredient is missing.
        /// </summary>
        private static Recipe EnsureRecipe(ObjectDB database)
        {
            foreach (var existing in database.m_recipes) if (existing != null && existing.name == RecipeName) return existing;
            var scene = ZNetScene.instance; var benchObject = scene == null ? null : scene.GetPrefab("piece_workbench");
            var bench = benchObject == null ? null : benchObject.GetComponent<CraftingStation>(); if (bench == null) return null;
            var ingredientNames = new[] { "DeerHide", "LeatherScraps", "Resin" }; var amounts = new[] { 6, 10, 5 }; var requirements = new Piece.Requirement[ingredientNames.Length];
            for (var i = 0; i < ingredientNames.Length; i++)
            {
                var prefab = database.GetItemPrefab(ingredientNames[i]); var itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>(); if (itemDrop == null) return null;
                requirements[i] = new Piece.Requirement { m_resItem = itemDrop, m_amount = amounts[i], m_amountPerLevel = 0 };
            }
            var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = RecipeName; recipe.m_item = _itemPrefab.GetComponent<ItemDrop>(); recipe.m_amount = 1; recipe.m_enabled = false; recipe.m_craftingStation = bench; recipe.m_resources = requirements;
            var manager = GetItemManager(out var managerType);
            AddToJotunn(manager, managerType, "Jotunn.Entities.CustomRecipe", "AddRecipe", recipe, false, false);
            database.m_recipes.Add(recipe);
            Plugin.ModLog.LogInfo("Registered Creature Backpack at the Workbench (6 Deer hide, 10 Leather scraps, 5 Resin).");
            return recipe;
        }

        private static object GetItemManager(out Type managerType)
        {
            managerType = AccessTools.TypeByName("Jotunn.Managers.ItemManager");
            return managerType == null ? null : AccessTools.Property(managerType, "Instance")?.GetValue(null, null);
        }

        /// <summary>Builds a Jotunn CustomItem or CustomRecipe from the arguments and hands it to the named ItemManager method.</summary>
        private static bool AddToJotunn(object manager, Type managerType, string entityTypeName, string addMethodName, params object[] args)
        {
            var entityType = AccessTools.TypeByName(entityTypeName);
            var ctor = entityType == null ? null : entityType.GetConstructor(Array.ConvertAll(args, arg => arg.GetType()));
            var add = manager == null || ctor == null ? null : AccessTools.Method(managerType, addMethodName, new[] { entityType });
            return add != null && Convert.ToBoolean(add.Invoke(manager, new[] { ctor.Invoke(args) }));
        }

        private static void RegisterLocalization()
        {
            var managerType = AccessTools.TypeByName("Jotunn.Managers.LocalizationManager");
            var manager = managerType == null ? null : AccessTools.Property(managerType, "Instance")?.GetValue(null, null);
            var localization = manager == null ? null : AccessTools.Method(managerType, "GetLocalization", Type.EmptyTypes)?.Invoke(manager, null);
            var add = localization == null ? null : AccessTools.Method(localization.GetType(), "AddTranslation", new[] { typeof(string), typeof(string), typeof(string) });
            if (add == null) return;
            add.Invoke(localization, new object[] { "English", "item_tamedcreaturexp_creaturebackpack", "Creature Backpack" });
            add.Invoke(localization, new object[] { "French", "item_tamedcreaturexp_creaturebackpack", "Sac de bât" });
            add.Invoke(localization, new object[] { "English", "item_tamedcreaturexp_creaturebackpack_desc", "A 4 x 2 pack for a tamed creature. Use it on a tame to attach it, then press the Open Creature Backpack key while targeting the creature. Unlocked when a tame reaches level 4." });
            add.Invoke(localization, new object[] { "French", "item_tamedcreaturexp_creaturebackpack_desc", "Un sac de 4 x 2 pour une créature apprivoisée. Utilise-le sur elle pour l'attacher, puis appuie sur la touche Ouvrir le sac de la créature en la ciblant. Recette débloquée quand l'une d'elles atteint le niveau 4." });
        }
    }
}
