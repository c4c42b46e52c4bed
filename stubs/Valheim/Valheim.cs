// Stand-in for Valheim's game classes (assembly_valheim), not the game: only the members that Tamed
// Creature XP and the other stand-ins call, doing their plain work for one local player. Methods
// that the plug-ins patch are NoInlining, so the JIT cannot inline them past a patch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    protected ZNetView m_nview;
    protected HitData m_lastHit;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => m_name;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsTamed() => m_nview.GetZDO().GetBool("tamed");
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set("tamed", tamed);
    public int GetLevel() => m_nview.GetZDO().GetInt("level", 1);
    public void SetLevel(int level) => m_nview.GetZDO().Set("level", level);
    /// <summary>
    /// Max health is the m_health field alone, so a creature's level never raises it. In Valheim, a
    /// higher level raises a creature's max health.
    /// </summary>
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set("health", Math.Min(health, GetMaxHealth()));
    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);

    /// <summary>Lowers health by the hit's damage; at zero the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        // The hit's total damage comes off health exactly as given. The game first applies its
        // resistance, blocking and armor handling.
        m_nview.GetZDO().Set("health", GetHealth() - hit.GetTotalDamage());
        if (IsDead()) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() => Destroy(gameObject);
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>What the player looks at; the host sets it, as the game's camera ray would.</summary>
    public GameObject m_hovering;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public override bool IsPlayer() => true;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>
    /// Every enabled recipe that has an item becomes known at once. The game learns a recipe only
    /// after the player has found what it needs.
    /// </summary>
    private void UpdateKnownRecipesList()
    {
        m_knownRecipes.Clear();
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }
}

public class Tameable : MonoBehaviour
{
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_character.GetHoverName() + (m_character.IsTamed() ? " ( Tame )" : "");

    /// <summary>The game's own use of an item on the creature; none of the stand-in's items apply.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class HitData
{
    public float m_damage;
    private Character m_attacker;

    public float GetTotalDamage() => m_damage;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public bool HaveAttacker() => m_attacker != null;
    public Character GetAttacker() => m_attacker;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>
    /// Each ZNetView makes a fresh, empty ZDO when it wakes, so a copy made by Instantiate starts
    /// with no health, level or tame values. In the game, the ZDO comes from the network scene and
    /// persists with the world.
    /// </summary>
    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    // One local peer owns every object.
    public bool IsOwner() => true;
    public void ClaimOwnership() { }
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value ? 1 : 0;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;

    private void Awake() => instance = this;
    /// <summary>
    /// Net time here counts only the frame times summed since ZNet woke. In the game, it is the
    /// world's time, kept in the world save and given by the server.
    /// </summary>
    private void Update() => m_netTime += Time.deltaTime;
    public double GetTimeSeconds() => m_netTime;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip() => m_shared.m_name + "\n" + m_shared.m_description;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_armor;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
        }
    }
}

public class StatusEffect : ScriptableObject { }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour { }

/// <summary>A grid of width x height slots, kept here as an ordered list with that many places.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    /// <summary>
    /// Items are appended without merging into a matching stack or taking a grid slot, and adding
    /// fails once the count reaches width times height (8 x 4 gives 32). The game's AddItem first
    /// tops up existing stacks.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Writes each item as its prefab name, stack, equipped flag and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    /// <summary>Rebuilds the items from their prefabs in the ObjectDB; unknown prefabs are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int i = 0, count = pkg.ReadInt(); i < count; i++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var stack = pkg.ReadInt();
            var equipped = pkg.ReadBool();
            var customData = new Dictionary<string, string>();
            for (int j = 0, pairs = pkg.ReadInt(); j < pairs; j++) customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_equipped = equipped; item.m_customData = customData;
            AddItem(item);
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(string base64) : this(new MemoryStream(Convert.FromBase64String(base64))) { }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream);
        m_reader = new BinaryReader(stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;

    private void Awake() => instance = this;

    public void Show(Container container)
    {
        m_currentContainer = container;
        Console.WriteLine("[Inventory] opened " + container.m_name);
    }

    public void Hide() => m_currentContainer = null;
    public bool IsContainerOpen() => m_currentContainer != null;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showNotification = false, bool showIcon = true)
        => Console.WriteLine("[HUD " + type + "] " + text);
}
