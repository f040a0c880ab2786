// Stand-in for the game's characters (Character, ZSyncAnimation, Humanoid, Player): plain state, equipment slots, messages recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters join a static list on Awake and leave it on OnDestroy, and Player also keeps a list
/// of its own. Damage lowers health to no less than zero, calls m_onDamaged, and calls OnDeath when
/// health reaches zero. On Humanoid, EquipItem first takes off, through UnequipItem, whatever fills
/// the slots the new item needs. Each successful equip or unequip ends in Equipped, which refreshes
/// the visual equipment. Player's Equipped also takes the build piece table from the right-hand
/// item, so putting the building tool away ends place mode. Foods, the action queue and shown
/// messages are plain lists on the player.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    public int m_level = 1;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public bool m_dead;
    public string m_defeatSetGlobalKey = "";
    public Transform m_head;
    public Transform m_eye;
    public ZNetView m_nview;
    public HitData m_lastHit;
    public Action<float, Character> m_onDamaged;
    public ZSyncAnimation m_zanim = new ZSyncAnimation();
    public SEMan m_seman;
    public bool m_swimming;
    public bool m_attached;
    public bool m_teleporting;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        characters.AddRange(s_characters.Where(c => c != null && Vector3.Distance(c.transform.position, point) < radius));
    }

    public virtual bool IsPlayer() => false;

    public virtual bool IsDead() => m_dead;

    public bool IsTamed() => m_tamed;

    public bool IsBoss() => m_boss;

    public Faction GetFaction() => m_faction;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public int GetLevel() => m_level;

    public float GetHealth() => m_health;

    public float GetMaxHealth() => m_maxHealth;

    public float GetHealthPercentage() => m_maxHealth <= 0f ? 0f : m_health / m_maxHealth;

    public SEMan GetSEMan() => m_seman ??= new SEMan(this);

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;

    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : transform.position + Vector3.up * 1.7f;

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;

    public Vector3 GetLookDir() => m_eye != null ? m_eye.forward : transform.forward;

    public virtual bool InAttack() => false;

    public bool IsSwimming() => m_swimming;

    public virtual bool IsAttached() => m_attached;

    public virtual bool IsTeleporting() => m_teleporting;

    /// <summary>Takes the hit's damage, remembers it and tells the listeners; dies at zero health.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        // Damage is applied here at once, with no resistances and no network call, while the
        // game's Damage sends the hit to the object's owner.
        float damage = hit.GetTotalDamage();
        m_lastHit = hit;
        m_health = Mathf.Max(0f, m_health - damage);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (m_health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        // This only marks the character dead and lets its CharacterDrop drop loot, so the object
        // stays in the scene; the game's OnDeath also removes it.
        m_dead = true;
        GetComponent<CharacterDrop>()?.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => "";

    public virtual string GetHoverName() => m_name;
}

public class ZSyncAnimation
{
    /// <summary>Stand-in: the triggers set, in order.</summary>
    public readonly List<string> Triggers = new List<string>();

    public void SetTrigger(string name) => Triggers.Add(name);
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop m_unarmedWeapon;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public VisEquipment m_visEquipment;
    public bool m_inAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem
        : m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch ? m_leftItem
        : m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;

    public override bool InAttack() => m_inAttack;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem
        || item == m_chestItem || item == m_legItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    /// <summary>Puts the item into the slot its type uses, taking off what was there (both hands for two-handed items).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored here, so no equip effects ever play.
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                Take(m_leftItem);
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) Take(m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                Take(m_rightItem);
                Take(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Take(m_rightItem);
                Take(m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: Take(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: Take(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: Take(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: Take(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: Take(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: Take(m_trinketItem); m_trinketItem = item; break;
            // Ammo is refused here, while the game equips it in a slot of its own.
            case ItemDrop.ItemData.ItemType.Ammo:
                return false;
            default:
                Take(m_rightItem);
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) Take(m_leftItem);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        Equipped();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) => item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Attach_Atgeir;

    private void Take(ItemDrop.ItemData item)
    {
        if (item != null) UnequipItem(item, false);
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        Equipped();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null) UnequipItem(item, false);
        }
    }

    protected virtual void Equipped()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Shows the worn items on the visual equipment, by prefab name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, 1);
        visEq.SetUtilityItem(Hash(m_utilityItem));
        visEq.SetTrinketItem(m_trinketItem?.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
    }

    private static int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || GetCurrentWeapon() == null) return false;
        // Only the flag is set: no stamina is used and no attack runs, unlike the game.
        m_inAttack = true;
        return true;
    }

    /// <summary>Takes the amount out of the inventory and puts it on the ground in front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) ToggleEquipped(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item, true);
        else EquipItem(item, true);
        return true;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        MoreSpace
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public class MinorActionData
    {
        public enum ActionType
        {
            Equip,
            Unequip,
            Reload
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    /// <summary>The prefabs of the current season's extra build pieces.</summary>
    public class SeasonalPieces
    {
        public List<GameObject> Pieces = new List<GameObject>();
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "";
    public long m_playerID;
    public bool m_pvp;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public Skills m_skills;
    public List<Food> m_foods = new List<Food>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public SeasonalPieces CurrentSeason;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_coverPercentage;
    public bool m_underRoof;
    public bool m_inShelter;
    public float m_nearFireTimer;
    public float m_timeSinceDeath = 999999f;
    public float m_hardDeathCooldown = 600f;
    public float m_lastCombatTimer = 999999f;
    public bool m_targeted;
    public bool m_dodging;
    public bool m_inCutscene;
    public bool m_sleeping;
    public float m_autoPickupRange = 2f;
    public float m_maxPlaceDistance = 5f;
    public bool m_noPlacementCost;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public Vector3 m_moveDir;
    public CraftingStation m_currentStation;

    /// <summary>Stand-in: the object under the crosshair, set by whoever drives the scene.</summary>
    public GameObject m_hovering;

    /// <summary>Stand-in: the messages shown to this player, in order.</summary>
    public readonly List<(MessageHud.MessageType Type, string Text)> Messages = new List<(MessageHud.MessageType, string)>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        // The first player to wake becomes the local player here, while the game sets it through
        // SetLocalPlayer.
        if (m_localPlayer == null) m_localPlayer = this;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_playerName;

    public long GetPlayerID() => m_playerID;

    public bool IsPVPEnabled() => m_pvp;

    public Skills GetSkills() => m_skills;

    public List<Food> GetFoods() => m_foods;

    public GameObject GetHoverObject() => m_hovering;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public bool InPlaceMode() => m_buildPieces != null;

    public bool InShelter() => m_inShelter;

    public bool IsTargeted() => m_targeted;

    public bool InDodge() => m_dodging;

    public bool InCutscene() => m_inCutscene;

    public bool IsSleeping() => m_sleeping;

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    /// <summary>The stamina one swing of the building tool in hand costs.</summary>
    public float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool flash = false)
    {
        Messages.Add((type, msg));
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    protected override void Equipped()
    {
        base.Equipped();
        m_buildPieces = m_rightItem?.m_shared.m_buildPieces;
        if (m_buildPieces == null && m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) =>
        item != null && m_actionQueue.Any(action => action.m_item == item && action.m_type != MinorActionData.ActionType.Reload);

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(action => action.m_item == item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ToggleEquipped(ItemDrop.ItemData item) => base.ToggleEquipped(item);

    /// <summary>Uses the item in the first inventory row at the hotbar slot (1-based).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public override void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (CanEat(item, true)) EatFood(item, inventory);
            return;
        }
        base.UseItem(inventory, item, fromInventoryGui);
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        if (item == null || item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return false;
        // showMessages is ignored here. A food already eaten is refused even when it is about to
        // run out, which the game allows.
        return m_foods.Count < 3 && !m_foods.Any(food => food.m_name == item.m_shared.m_name);
    }

    private void EatFood(ItemDrop.ItemData item, Inventory inventory)
    {
        m_foods.Add(new Food
        {
            m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr
        });
        inventory.RemoveItem(item, 1);
    }

    /// <summary>Picks up the items on the ground within reach that fit into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        // Items in range go straight into the inventory here, while the game first pulls them
        // toward the player and picks them up once they are close.
        foreach (ItemDrop drop in ItemDrop.s_instances.ToList())
        {
            if (drop == null || Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!drop.CanPickup() || !m_inventory.CanAddItem(drop.m_itemData)) continue;
            m_inventory.AddItem(drop.m_itemData);
            if (drop.m_nview != null && drop.m_nview.IsValid()) ZDOMan.instance?.DestroyZDO(drop.m_nview.GetZDO());
            Destroy(drop.gameObject);
        }
    }

    /// <summary>Takes the movement the controller reads from the keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the direction is kept; jump, crouch, run, autoRun and dodge are ignored here.
        m_moveDir = movedir;
    }

    /// <summary>Stand-in: drops the ghost when the building tool is gone, else checks a station extension's spacing; the ghost itself is set by the scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!InPlaceMode() && m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        m_placementStatus = PlacementStatus.Valid;
        StationExtension extension = m_placementGhost == null ? null : m_placementGhost.GetComponent<StationExtension>();
        Piece piece = m_placementGhost == null ? null : m_placementGhost.GetComponent<Piece>();
        if (extension != null && piece != null && extension.OtherExtensionInRange(piece.m_spaceRequirement)) m_placementStatus = PlacementStatus.MoreSpace;
    }

    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;

    /// <summary>Removes the hovered piece: through its wear when it has one, else by dropping its resources.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = m_hovering == null ? null : m_hovering.GetComponentInParent<Piece>();
        if (!InPlaceMode() || !CheckCanRemovePiece(piece)) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources();
            Destroy(piece.gameObject);
        }
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        switch (mode)
        {
            case RequirementMode.IsKnown:
                return m_knownRecipes.Contains(piece.m_name);
            case RequirementMode.CanAlmostBuild:
                return piece.m_resources.All(req => req.m_resItem == null || m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name));
            default:
                // No crafting station is checked here, unlike the game.
                return m_noPlacementCost || piece.m_resources.All(req => req.m_resItem == null
                    || m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(0));
        }
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>Places a copy of the piece's prefab at the position.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool flashGuardStone)
    {
        if (piece == null) return false;
        // Only a copy of the prefab is made, and doAttack and flashGuardStone are ignored.
        GameObject placed = Instantiate(piece.gameObject);
        placed.name = piece.gameObject.name;
        placed.transform.position = pos;
        placed.transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        // No tombstone is made and the carried items stay in the inventory, unlike the game, where
        // dying leaves them in a tombstone.
        m_dead = true;
        m_timeSinceDeath = 0f;
        m_skills?.OnDeath();
        UnequipAllItems();
    }
}
