// Stand-in for Jotunn, the Valheim modding library (not the library): the plug-in that Tamed
// Creature XP names as a hard dependency, and the item and localization managers it calls by
// reflection, with the exact names and signatures it looks up.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin { }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; }
        public GameObject ItemPrefab { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) { Recipe = recipe; }
        public Recipe Recipe { get; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, string token, string translation)
        {
            if (!m_translations.TryGetValue(language, out var tokens)) m_translations[language] = tokens = new Dictionary<string, string>();
            tokens[token] = translation;
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private readonly List<CustomItem> m_items = new List<CustomItem>();
        private readonly List<CustomRecipe> m_recipes = new List<CustomRecipe>();
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>False when an item of that prefab name is already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (m_items.Exists(item => item.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            m_items.Add(customItem);
            return true;
        }

        public void RegisterItemInObjectDB(GameObject prefab)
        {
            var database = ObjectDB.instance;
            if (database != null && database.GetItemPrefab(prefab.name) == null) database.m_items.Add(prefab);
        }

        /// <summary>False when a recipe of that name is already added.</summary>
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (m_recipes.Exists(recipe => recipe.Recipe.name == customRecipe.Recipe.name)) return false;
            m_recipes.Add(customRecipe);
            return true;
        }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public CustomLocalization GetLocalization() => m_localization;
    }
}
