/*
 * Adds a cape item, cloned from the Ashen Cape prefab (or CapeAsksvin as a fallback), to the live
 * ObjectDB, along with a Black Forge recipe for it that stays disabled until a tamed creature
 * reaches level 3. RefreshRecipeUnlock is the main path. It first registers the item and recipe
 * against the current ObjectDB, and redoes that work whenever the ObjectDB instance changes. It
 * then scans tamed creatures to latch the level-3 cape flag and the level-6 achievement flag in
 * the plugin config. Finally it mirrors the cape flag onto the recipe's m_enabled and refreshes
 * the local player's known recipes. NotifyLevelReached sets the same flags from a single level-up,
 * and IsXPBoostEquipped reports whether the local player wears the cape. Game and Jotunn members
 * are reached by reflection, and most failures end in a log message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TamedCreatureXP
{
    internal static class CreatureCape
    {
        /// <summary>
        /// Prefab name of the clone; IsOurCape also accepts an item whose drop prefab carries this
        /// name.
        /// </summary>
        private const string ItemPrefabName = "TamedCreatureXP_BeastbondCape";
        /// <summary>
        /// Token form of the item name; the translations in RegisterLocalization use the same key
        /// without the leading "$".
        /// </summary>
        private const string ItemInternalName = "$item_tamedcreaturexp_beastbondcape";
        private const int UnlockLevel = 3;
        /// <summary>
        /// The ObjectDB that the cached prefab and recipe belong to; when ObjectDB.instance differs
        /// from it, both caches are rebuilt.
        /// </summary>
        private static ObjectDB _registeredObjectDb;
        private static GameObject _itemPrefab;
        private static GameObject _prefabContainer;
        private static Recipe _recipe;
        /// <summary>
        /// Last unlock state pushed onto _recipe, compared with the flag so the recipe is only
        /// re-enabled and the recipes refreshed on a change.
        /// </summary>
        private static bool _recipeUnlocked;
        /// <summary>
        /// Jotunn objects are held as object because their types are looked up by name at runtime;
        /// the custom item is created once and reused for later ObjectDBs.
        /// </summary>
        private static object _jotunnCustomItem;
        private static object _jotunnCustomRecipe;
        private static bool _jotunnItemAdded;
        /// <summary>
        /// Warn-once flags, so a condition that repeats on every call logs only its first
        /// occurrence.
        /// </summary>
        private static bool _warnedRegistration;
        private static bool _warnedRecipe;
        private static bool _warnedLocalization;

        internal static void RefreshRecipeUnlock()
        {
            // A registration failure, such as the exception thrown for an unusable template, is
            // logged once and does not stop the unlock check below.
            try { EnsureObjectDbRegistration(); }
            catch (Exception ex) { if (!_warnedRegistration) { _warnedRegistration = true; Plugin.ModLog.LogWarning("Beastbond cape registration is waiting for Valheim: " + ex.Message); } }
            // A missing config entry counts as locked; nothing in this class ever sets these flags
            // back to false.
            var capeUnlocked = Plugin.XPBoostCapeUnlocked != null && Plugin.XPBoostCapeUnlocked.Value;
            var achievementUnlocked = Plugin.Level6AchievementUnlocked != null && Plugin.Level6AchievementUnlocked.Value;
            // The creature scan runs only while at least one milestone is still locked.
            if (!capeUnlocked || !achievementUnlocked)
            {
                var unlockedNow = false;
                foreach (var character in SnapshotCharacters())
                {
                    if (!Plugin.IsAllowedTamedCreature(character)) continue;
                    var level = character.GetLevel();
                    // Example: a tame at level 4 sets only the cape flag, and the loop keeps
                    // scanning for a level-6 tame to set the achievement.
                    if (level >= UnlockLevel && !capeUnlocked) { capeUnlocked = true; Plugin.XPBoostCapeUnlocked.Value = true; unlockedNow = true; }
                    if (level >= 6 && !achievementUnlocked)
                    {
                        achievementUnlocked = true; Plugin.Level6AchievementUnlocked.Value = true; unlockedNow = true;
                        Plugin.ShowMessage(Plugin.IsFrench ? "★ Succès débloqué : Compagnon légendaire ! Une créature apprivoisée a atteint le niveau 6." : "★ Achievement unlocked: Legendary Companion! A tamed creature reached level 6.", true);
                    }
                    // Once both milestones are set, no remaining creature can change anything.
                    if (capeUnlocked && achievementUnlocked) break;
                }
                // The config is written only when this scan changed a flag.
                if (unlockedNow && Plugin.Instance != null) Plugin.Instance.Config.Save();
            }
            // With no recipe yet there is nothing to enable; a later call retries registration and
            // catches up.
            if (_recipe == null) return;
            // Skips the known-recipe refresh when both the cache and the recipe already match the
            // flag.
            if (_recipeUnlocked == capeUnlocked && _recipe.m_enabled == capeUnlocked) return;
            _recipeUnlocked = capeUnlocked; _recipe.m_enabled = capeUnlocked;
            RefreshKnownRecipes();
        }

        /// <summary>
        /// Takes the level a creature has just reached. Each milestone is set, saved and announced
        /// at most once, because the flag is checked first. Only the cape unlock calls
        /// RefreshRecipeUnlock, so the recipe is enabled at once instead of on the next periodic
        /// refresh.
        /// </summary>
        internal static void NotifyLevelReached(Character creature, int level)
        {
            if (level >= UnlockLevel && Plugin.XPBoostCapeUnlocked != null && !Plugin.XPBoostCapeUnlocked.Value)
            {
                Plugin.XPBoostCapeUnlocked.Value = true;
                if (Plugin.Instance != null) Plugin.Instance.Config.Save();
                Plugin.ShowMessage(Plugin.IsFrench ? "Nouvelle recette débloquée : Cape du lien, à la Forge noire !" : "New recipe unlocked: Beastbond Cape at the Black Forge!", true);
                RefreshRecipeUnlock();
            }
            if (level >= 6 && Plugin.Level6AchievementUnlocked != null && !Plugin.Level6AchievementUnlocked.Value)
            {
                Plugin.Level6AchievementUnlocked.Value = true;
                if (Plugin.Instance != null) Plugin.Instance.Config.Save();
                Plugin.ShowMessage(Plugin.IsFrench ? "★ Succès débloqué : Compagnon légendaire ! " + Plugin.SafeName(creature) + " a atteint le niveau 6." : "★ Achievement unlocked: Legendary Companion! " + Plugin.SafeName(creature) + " reached level 6.", true);
            }
        }

        internal static bool IsXPBoostEquipped()
        {
            var local = Player.m_localPlayer; var inventory = local == null ? null : local.GetInventory(); if (inventory == null) return false;
            // Prefers the inventory's GetEquippedItems when it exists. If it throws or lists no
            // cape, the code falls through to scanning every item's m_equipped flag.
            var equippedMethod = AccessTools.Method(typeof(Inventory), "GetEquippedItems", Type.EmptyTypes);
            if (equippedMethod != null)
            {
                try { if (equippedMethod.Invoke(inventory, null) is IEnumerable equipped) foreach (var entry in equipped) if (IsOurCape(entry as ItemDrop.ItemData)) return true; }
                catch (Exception ex) { Plugin.ModLog.LogDebug("Could not check equipped XP cape items: " + ex.Message); }
            }
            var items = inventory.GetAllItems(); var equippedField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_equipped");
            if (items == null || equippedField == null) return false;
            // A failed read on one item is logged and the scan moves on to the next item.
            foreach (var item in items) if (IsOurCape(item)) { try { if (Convert.ToBoolean(equippedField.GetValue(item))) return true; } catch (Exception ex) { Plugin.ModLog.LogDebug("Could not read equipped XP cape state: " + ex.Message); } }
            return false;
        }

        /// <summary>
        /// Matches by the token name or by the drop prefab name, with an ordinal comparison;
        /// m_shared must be non-null even for a prefab-name match.
        /// </summary>
        private static bool IsOurCape(ItemDrop.ItemData item) { return item != null && item.m_shared != null && (string.Equals(item.m_shared.m_name, ItemInternalName, StringComparison.Ordinal) || (item.m_dropPrefab != null && item.m_dropPrefab.name == ItemPrefabName)); }
        /// <summary>
        /// Copies the game's static s_characters collection into a new list so callers iterate a
        /// stable copy. The Unity null check drops destroyed characters. If the collection changes
        /// during the copy, the partial list gathered so far is returned, and a missing field
        /// yields an empty list.
        /// </summary>
        internal static List<Character> SnapshotCharacters()
        {
            var snapshot = new List<Character>();
            var field = AccessTools.Field(typeof(Character), "s_characters");
            var source = field == null ? null : field.GetValue(null) as IEnumerable;
            if (source == null) return snapshot;
            try { foreach (var value in source) if (value is Character character && character != null) snapshot.Add(character); }
            catch (InvalidOperationException ex) { Plugin.ModLog.LogDebug("Creature list changed while checking cape and achievement milestones: " + ex.Message); }
            return snapshot;
        }

        /// <summary>
        /// An inactive holder kept across scene loads: clones made under it never wake, and they
        /// stay active themselves, so the copies the game makes of them do wake.
        /// </summary>
        internal static Transform PrefabContainer()
        {
            // Created lazily and made inactive before anything is parented to it; if Unity has
            // destroyed it, the null check builds a new one.
            if (_prefabContainer == null) { _prefabContainer = new GameObject("TamedCreatureXP_Prefabs"); _prefabContainer.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_prefabContainer); }
            return _prefabContainer.transform;
        }

        private static void EnsureObjectDbRegistration()
        {
            // Nothing can be registered before the game creates its ObjectDB.
            var database = ObjectDB.instance; if (database == null) return;
            // The cast makes this a plain reference comparison. For the same database, only the
            // recipe can still be missing, for example when the forge or an ingredient was not
            // available earlier.
            if ((object)_registeredObjectDb == database) { EnsureRecipe(database); return; }
            // A new database invalidates the prefab and recipe cached for the old one.
            _registeredObjectDb = database; _itemPrefab = null; _recipe = null; _recipeUnlocked = false; RegisterLocalization();
            var existing = database.GetItemPrefab(ItemPrefabName);
            // A prefab already registered under this name is reused instead of being cloned a
            // second time.
            if (existing != null) { _itemPrefab = existing; RegisterItemWithJotunn(database, existing); EnsureRecipe(database); return; }
            var ash = database.GetItemPrefab("CapeAsh");
            if (ash == null) ash = database.GetItemPrefab("CapeAsksvin");
            // Clearing the cached database makes the next call retry the whole registration.
            if (ash == null) { _registeredObjectDb = null; if (!_warnedRegistration) { _warnedRegistration = true; Plugin.ModLog.LogWarning("Could not find the Ashen Cape prefab (CapeAsh) for the custom creature XP cape."); } return; }
            // The clone is made under the inactive prefab container so the template never appears
            // in the scene as a live object; it serves only as a prefab.
            _itemPrefab = UnityEngine.Object.Instantiate(ash, PrefabContainer()); _itemPrefab.name = ItemPrefabName;
            var capeDrop = _itemPrefab.GetComponent<ItemDrop>();
            if (capeDrop == null || capeDrop.m_itemData == null || capeDrop.m_itemData.m_shared == null)
            {
                // Destroys the half-built clone and resets the cache before throwing, so a retry
                // starts clean; RefreshRecipeUnlock catches the exception.
                UnityEngine.Object.Destroy(_itemPrefab); _itemPrefab = null; _registeredObjectDb = null;
                throw new InvalidOperationException("Ashen Cape template has no usable ItemDrop component.");
            }
            // Points the item's drop prefab at the clone, so dropped copies become this cape and
            // match IsOurCape by prefab name.
            capeDrop.m_itemData.m_dropPrefab = _itemPrefab;
            var shared = capeDrop.m_itemData.m_shared;
            shared.m_name = ItemInternalName; shared.m_description = "$item_tamedcreaturexp_beastbondcape_desc"; shared.m_maxStackSize = 1; shared.m_weight = 2f; shared.m_teleportable = true;
            // Stats and colours are changed before the prefab is handed to Jotunn and used in the
            // recipe.
            RemoveInheritedCapeBonuses(shared); TintCapeModel(_itemPrefab); RegisterLocalization(); RegisterItemWithJotunn(database, _itemPrefab); EnsureRecipe(database);
            Plugin.ModLog.LogInfo("Registered the Ashen Cape-inspired Beastbond Cape.");
        }

        /// <summary>
        /// Leaves the cape with 1 armour, no equip status effect and no set bonus inherited from
        /// the template.
        /// </summary>
        private static void RemoveInheritedCapeBonuses(ItemDrop.ItemData.SharedData shared)
        {
            SetMember(shared, "m_armor", 1f);
            SetMember(shared, "m_equipStatusEffect", null);
            SetMember(shared, "m_setStatusEffect", null);
            SetMember(shared, "m_setName", string.Empty);
            SetMember(shared, "m_setSize", 0);
        }

        /// <summary>
        /// Tries a field first, then a writable property. When a matching field exists, the
        /// property is never tried, even if setting the field failed. A type mismatch that the
        /// checks let through makes SetValue throw, and that error is only logged at debug level.
        /// </summary>
        private static void SetMember(object instance, string name, object value)
        {
            if (instance == null) return;
            var field = AccessTools.Field(instance.GetType(), name);
            if (field != null && (value == null || field.FieldType.IsInstanceOfType(value) || field.FieldType.IsValueType)) { try { field.SetValue(instance, value); } catch (Exception ex) { Plugin.ModLog.LogDebug("Could not set custom cape field " + name + ": " + ex.Message); } return; }
            var property = AccessTools.Property(instance.GetType(), name);
            if (property != null && property.CanWrite && (value == null || property.PropertyType.IsInstanceOfType(value) || property.PropertyType.IsValueType)) { try { property.SetValue(instance, value, null); } catch (Exception ex) { Plugin.ModLog.LogDebug("Could not set custom cape property " + name + ": " + ex.Message); } }
        }

        /// <summary>
        /// Shifts every colour toward blue. Example: (0.5, 0.5, 0.5) becomes (0.38, 0.33, 0.54),
        /// with blue capped at 1 and alpha unchanged. Reading renderer.materials gives the renderer
        /// its own material instances, so the template's shared materials keep their colours. Each
        /// of the three colour properties a material has is tinted.
        /// </summary>
        private static void TintCapeModel(GameObject prefab)
        {
            foreach (var renderer in prefab == null ? new Renderer[0] : prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                foreach (var material in renderer.materials)
                {
                    if (material == null) continue;
                    foreach (var propertyName in new[] { "_Color", "_BaseColor", "_TintColor" })
                    {
                        if (!material.HasProperty(propertyName)) continue;
                        var color = material.GetColor(propertyName);
                        material.SetColor(propertyName, new Color(color.r * 0.76f, color.g * 0.66f, Mathf.Min(1f, color.b * 1.08f), color.a));
                    }
                }
            }
        }

        /// <summary>
        /// Finds Jotunn's LocalizationManager by name, takes its localization object, and adds
        /// English and French strings for the name and description keys. It returns silently when
        /// any piece is missing, and it logs a thrown error only once.
        /// </summary>
        private static void RegisterLocalization()
        {
            try
            {
                var managerType = AccessTools.TypeByName("Jotunn.Managers.LocalizationManager");
                var manager = managerType == null ? null : AccessTools.Property(managerType, "Instance")?.GetValue(null, null);
                var getLocalization = managerType == null ? null : AccessTools.Method(managerType, "GetLocalization", Type.EmptyTypes);
                var localization = manager == null || getLocalization == null ? null : getLocalization.Invoke(manager, null);
                MethodInfo add = null;
                if (localization != null)
                {
                    foreach (var method in localization.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var ps = method.GetParameters();
                        // Matching the full signature picks the (language, key, text) overload of
                        // AddTranslation.
                        if (method.Name == "AddTranslation" && ps.Length == 3 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string) && ps[2].ParameterType == typeof(string)) { add = method; break; }
                    }
                }
                if (add == null) return;
                add.Invoke(localization, new object[] { "English", "item_tamedcreaturexp_beastbondcape", "Beastbond Cape" });
                add.Invoke(localization, new object[] { "French", "item_tamedcreaturexp_beastbondcape", "Cape du lien" });
                add.Invoke(localization, new object[] { "English", "item_tamedcreaturexp_beastbondcape_desc", "While worn, doubles XP gained by your tamed creatures. Unlocked when a tame reaches level 3." });
                add.Invoke(localization, new object[] { "French", "item_tamedcreaturexp_beastbondcape_desc", "Portée, cette cape double l'XP gagnée par tes créatures apprivoisées. Recette débloquée quand l'une d'elles atteint le niveau 3." });
            }
            catch (Exception ex) { if (!_warnedLocalization) { _warnedLocalization = true; Plugin.ModLog.LogWarning("Could not register Beastbond Cape translations: " + ex.Message); } }
        }

        /// <summary>
        /// Wraps the prefab in a Jotunn CustomItem and adds it once per session. Each later call
        /// only pushes the prefab into the current ObjectDB with RegisterItemInObjectDB. If Jotunn
        /// is absent, nothing happens; if AddItem returned false, no ObjectDB registration is
        /// attempted.
        /// </summary>
        private static void RegisterItemWithJotunn(ObjectDB database, GameObject prefab)
        {
            var managerType = AccessTools.TypeByName("Jotunn.Managers.ItemManager");
            var manager = managerType == null ? null : AccessTools.Property(managerType, "Instance")?.GetValue(null, null); if (manager == null) return;
            try
            {
                if (_jotunnCustomItem == null)
                {
                    var customItemType = AccessTools.TypeByName("Jotunn.Entities.CustomItem");
                    var ctor = customItemType == null ? null : customItemType.GetConstructor(new[] { typeof(GameObject), typeof(bool) });
                    var addItem = customItemType == null ? null : AccessTools.Method(managerType, "AddItem", new[] { customItemType });
                    if (ctor != null && addItem != null) { _jotunnCustomItem = ctor.Invoke(new object[] { prefab, false }); _jotunnItemAdded = Convert.ToBoolean(addItem.Invoke(manager, new[] { _jotunnCustomItem })); }
                }
                if (_jotunnCustomItem == null || !_jotunnItemAdded) return;
                var register = AccessTools.Method(managerType, "RegisterItemInObjectDB", new[] { typeof(GameObject) });
                // Thrown so the catch below reports the missing method as a warning on every call.
                if (register == null) throw new MissingMethodException(managerType.FullName, "RegisterItemInObjectDB(GameObject)");
                register.Invoke(manager, new object[] { prefab });
            }
            catch (Exception ex) { Plugin.ModLog.LogWarning("Could not register the Beastbond Cape with Jotunn: " + ex.Message); }
        }

        /// <summary>
        /// Does nothing once a recipe is cached. It first adopts an existing recipe for this
        /// prefab, keeping its enabled state. Otherwise it builds a disabled recipe at the
        /// blackforge station, registers it through a Jotunn CustomRecipe and makes sure it is in
        /// m_recipes. Each early return leaves _recipe null, so a later call tries again.
        /// </summary>
        private static void EnsureRecipe(ObjectDB database)
        {
            if (_recipe != null || database == null || _itemPrefab == null) return;
            var recipes = AccessTools.Field(typeof(ObjectDB), "m_recipes")?.GetValue(database) as IList; if (recipes == null) return;
            foreach (var item in recipes) { var existingRecipe = item as Recipe; if (existingRecipe != null && existingRecipe.m_item != null && existingRecipe.m_item.gameObject != null && existingRecipe.m_item.gameObject.name == ItemPrefabName) { _recipe = existingRecipe; _recipeUnlocked = existingRecipe.m_enabled; return; } }
            // The forge prefab is taken from ZNetScene, so no recipe can be built until the scene
            // exists.
            var scene = ZNetScene.instance; var forgeObject = scene == null ? null : scene.GetPrefab("blackforge"); var forge = forgeObject == null ? null : forgeObject.GetComponent<CraftingStation>(); var capeDrop = _itemPrefab.GetComponent<ItemDrop>(); if (forge == null || capeDrop == null) return;
            // Parallel arrays: entry i pairs a name with its amount, for example Flametal with 5.
            var ingredientNames = new[] { "AskHide", "MorgenSinew", "Flametal" }; var amounts = new[] { 6, 2, 5 }; var requirements = new Piece.Requirement[ingredientNames.Length];
            for (var i = 0; i < ingredientNames.Length; i++)
            {
                var prefab = database.GetItemPrefab(ingredientNames[i]); var itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                // A single missing ingredient aborts the whole recipe, and the warning is logged
                // only once.
                if (itemDrop == null) { if (!_warnedRecipe) { _warnedRecipe = true; Plugin.ModLog.LogWarning("Black Forge Beastbond Cape ingredient is missing: " + ingredientNames[i]); } return; }
                requirements[i] = new Piece.Requirement { m_resItem = itemDrop, m_amount = amounts[i], m_amountPerLevel = 0 };
            }
            // Created disabled; RefreshRecipeUnlock enables it once the level-3 flag is set.
            var vanillaRecipe = ScriptableObject.CreateInstance<Recipe>(); vanillaRecipe.name = "Recipe_TamedCreatureXP_BeastbondCape"; vanillaRecipe.m_item = capeDrop; vanillaRecipe.m_amount = 1; vanillaRecipe.m_enabled = false; vanillaRecipe.m_craftingStation = forge; vanillaRecipe.m_resources = requirements;
            var managerType = AccessTools.TypeByName("Jotunn.Managers.ItemManager");
            var manager = managerType == null ? null : AccessTools.Property(managerType, "Instance")?.GetValue(null, null);
            var customRecipeType = AccessTools.TypeByName("Jotunn.Entities.CustomRecipe");
            var ctor = customRecipeType == null ? null : customRecipeType.GetConstructor(new[] { typeof(Recipe), typeof(bool), typeof(bool) });
            var addRecipe = managerType == null || customRecipeType == null ? null : AccessTools.Method(managerType, "AddRecipe", new[] { customRecipeType });
            if (manager == null || ctor == null || addRecipe == null) { Plugin.ModLog.LogWarning("Jotunn recipe registration is unavailable; the Beastbond Cape recipe was not added."); return; }
            _jotunnCustomRecipe = ctor.Invoke(new object[] { vanillaRecipe, false, false }); addRecipe.Invoke(manager, new[] { _jotunnCustomRecipe });
            // The membership check keeps a second call from listing the recipe twice in m_recipes.
            if (!recipes.Contains(vanillaRecipe)) recipes.Add(vanillaRecipe);
            // Recording the cache as locked means an already-unlocked flag no longer matches it,
            // so the next RefreshRecipeUnlock enables the recipe.
            _recipe = vanillaRecipe; _recipeUnlocked = false; RefreshKnownRecipes();
            Plugin.ModLog.LogInfo("Registered Beastbond Cape at the Black Forge (6 Asksvin hide, 2 Morgen sinew, 5 Flametal).");
        }

        internal static void RefreshKnownRecipes()
        {
            // Without a local player this does nothing; if the game method is missing or throws,
            // the result is only a debug log entry.
            try { var method = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"); if (Player.m_localPlayer != null && method != null) method.Invoke(Player.m_localPlayer, null); }
            catch (Exception ex) { Plugin.ModLog.LogDebug("Could not refresh known recipes after the cape milestone: " + ex.Message); }
        }
    }
}
