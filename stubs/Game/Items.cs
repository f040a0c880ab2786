// Stand-in for the game's items (ItemDrop, ItemData, Inventory, ObjectDB, Recipe, Attack, VisEquipment, DLCMan, MaterialMan): plain state, a real slot grid.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Attack
{
    public float m_attackStamina;
    public float m_attackEitr;
    public string m_attackAnimation = "";
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    /// <summary>
    /// Any live item can be picked up here and autoPickupDelay is ignored, while the game refuses
    /// pickup for a short time after a drop when the flag is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) => m_itemData != null && this != null;

    /// <summary>Puts a copy of the item, with the given amount, on the ground as a new object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // A bare object with only ZNetView and ItemDrop is made, with no model or physics, whereas
        // the game instantiates the item's drop prefab.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public int m_toolTier;
            public HitData.DamageTypes m_damages = new HitData.DamageTypes();
            public HitData.DamageTypes m_damagesPerLevel = new HitData.DamageTypes();
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public Attack m_attack = new Attack();
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_heatResistanceModifier;
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public string m_setName = "";
            public int m_setSize;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared, as in the game.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Material:
                case ItemType.Consumable:
                case ItemType.Trophy:
                case ItemType.Misc:
                case ItemType.Fish:
                case ItemType.AmmoNonEquipable:
                case ItemType.None:
                case ItemType.Customization:
                    return false;
                default:
                    return true;
            }
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch or ItemType.Tool;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public System.Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public string GetName() => m_name;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>Stand-in: the two flags are accepted and the change is announced.</summary>
    public void Changed(bool a, bool b) => Changed();

    private static bool Matches(ItemDrop.ItemData item, string name, int quality) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(item => Matches(item, name, quality)).Sum(item => item.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(item => item.m_shared.m_name == name);

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    private int StackRoom(ItemDrop.ItemData item) => m_inventory
        .Where(other => other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
        .Sum(other => Mathf.Max(0, other.m_shared.m_maxStackSize - other.m_stack));

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = StackRoom(item) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return stack <= free;
    }

    /// <summary>Stacks onto equal items first, then fills free slots; false (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory.ToList())
        {
            if (left == 0) break;
            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int move = Mathf.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            if (move <= 0) continue;
            other.m_stack += move;
            left -= move;
        }
        bool first = true;
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null && (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + amount > there.m_shared.m_maxStackSize)) return false;
        if (there != null) there.m_stack += amount;
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(item => Matches(item, name, itemQuality)).OrderBy(item => item.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves the whole stack from the other inventory into this one, if it fits.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        item.m_equipped = false;
        return AddItem(item);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(recipe => recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class VisEquipment : MonoBehaviour
{
    public GameObject m_helmetItemInstance;
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentShoulderItemVariant;
    public int m_currentUtilityItemHash;
    public string m_trinketItem = "";

    public void SetHelmetItem(int hash) => m_currentHelmetItemHash = hash;

    public void SetChestItem(int hash) => m_currentChestItemHash = hash;

    public void SetLegItem(int hash) => m_currentLegItemHash = hash;

    public void SetShoulderItem(int hash, int variant, int level)
    {
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
    }

    public void SetUtilityItem(int hash) => m_currentUtilityItemHash = hash;

    public void SetTrinketItem(string name) => m_trinketItem = name;
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    /// <summary>Stand-in: the names of the installed DLCs.</summary>
    public HashSet<string> m_installed = new HashSet<string>();

    private void Awake() => instance = this;

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}

public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    /// <summary>The shader values set per object, by property id.</summary>
    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    private void Awake() => instance = this;

    /// <summary>
    /// This only records the value, so no renderer of the object changes; the game's material
    /// manager applies it to the object's renderers.
    /// </summary>
    public void SetValue(GameObject go, int nameID, Color value)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values)) m_values[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, Color> values) && values.Remove(nameID) && values.Count == 0) m_values.Remove(go);
    }
}
