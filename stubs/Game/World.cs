// Stand-in for the game's world objects (Container, Door, Sign, portals, vehicles, stations, pickables, breakables): plain state, RPCs on their ZNetView.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Inventory m_inventory;

    /// <summary>Stand-in: who may open it besides everyone (0 = public), and whether it is open now.</summary>
    public long m_ownerID;
    public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_wagon == null) m_wagon = GetComponentInParent<Vagon>();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public bool IsOwner() => m_nview == null || m_nview.IsOwner();

    public bool CheckAccess(long playerID) => m_ownerID == 0L || m_ownerID == playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "")
        + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";

    public string GetHoverName() => m_name;

    /// <summary>Opens the container's window for the user when it is allowed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        long id = user is Player player ? player.GetPlayerID() : 0L;
        if (!CheckAccess(id) || m_checkGuardStone && !PrivateArea.CheckAccess(transform.position))
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_inUse = true;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    /// <summary>Opens away from the user's side; state 0 is closed, 1 and -1 are open.</summary>
    public void Open(Vector3 userDir)
    {
        bool forward = Vector3.Dot(transform.forward, userDir) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
    }

    /// <summary>Closes an open door, or opens a closed one to the given side.</summary>
    public void RPC_UseDoor(long uid, bool forward)
    {
        ZDO zdo = m_nview.GetZDO();
        int state = zdo.GetInt(ZDOVars.s_state);
        zdo.Set(ZDOVars.s_state, state != 0 ? 0 : forward ? 1 : -1);
    }

    public string GetHoverText() => m_name;

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Unlike the game's door, this stub ignores m_keyItem and m_checkGuardStone, so it needs
        // no key and makes no ward check before it opens.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        Open((transform.position - user.transform.position).normalized);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public string m_name = "sign";
    public int m_characterLimit = 50;
    public bool m_isViewable = true;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview == null || !m_nview.IsValid() ? "" : m_nview.GetZDO().GetString(ZDOVars.s_text, "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text ?? "");
    }

    public string GetHoverText() => "\"" + GetText() + "\"";

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public string m_hoverText = "";
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;

    public string GetHoverText() => m_hoverText;

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

public class MapTable : MonoBehaviour
{
    public const string DataKey = "data";

    public string m_name = "$piece_maptable";
    public Switch m_readSwitch;
    public Switch m_writeSwitch;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_readSwitch != null) m_readSwitch.m_onUse = (caller, user, item) => OnRead(caller, user, item, true);
        if (m_writeSwitch != null) m_writeSwitch.m_onUse = OnWrite;
    }

    /// <summary>Adds the map the table holds to the reader's map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage)
    {
        if (item != null || m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        string stored = m_nview.GetZDO().GetString(DataKey, "");
        if (stored.Length > 0) Minimap.instance.AddSharedMapData(Convert.FromBase64String(stored));
        if (showMessage) (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_mapsynced");
        return true;
    }

    /// <summary>Puts the writer's map, merged with what the table holds, on the table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        string stored = m_nview.GetZDO().GetString(DataKey, "");
        byte[] data = Minimap.instance.GetSharedMapData(stored.Length > 0 ? Convert.FromBase64String(stored) : null);
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(DataKey, Convert.ToBase64String(data ?? new byte[0]));
        (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_mapsaved");
        return true;
    }
}

public class TeleportWorld : MonoBehaviour, Hoverable, TextReceiver
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<string, string>("RPC_SetTag", RPC_SetTag);
    }

    public string GetText() => m_nview == null || !m_nview.IsValid() ? "" : m_nview.GetZDO().GetString(ZDOVars.s_tag, "");

    /// <summary>Renames the portal: the tag goes to the owner by RPC, with the local user as author.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // This stub sends an empty author, while the game sends the local user as the author of
        // the tag.
        m_nview.InvokeRPC("RPC_SetTag", text ?? "", "");
    }

    public void RPC_SetTag(long sender, string tag, string author)
    {
        if (GetText() == tag) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_tag, tag);
        zdo.Set(ZDOVars.s_tagauthor, author);
    }

    public string GetHoverText() => "$piece_portal_tag: \"" + GetText() + "\"";

    public string GetHoverName() => "$piece_portal";
}

public class Ship : MonoBehaviour
{
    public ShipControlls m_shipControlls;
    public ZNetView m_nview;

    /// <summary>Stand-in: the player at the rudder.</summary>
    public Player m_controllingPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_shipControlls == null) m_shipControlls = GetComponentInChildren<ShipControlls>();
    }

    public bool HaveControllingPlayer() => m_controllingPlayer != null;
}

public class ShipControlls : MonoBehaviour, Hoverable
{
    public string m_hoverText = "$piece_ship_rudder";
    public Ship m_ship;

    private void Awake() => m_ship = GetComponentInParent<Ship>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;

    public string GetHoverName() => m_hoverText;
}

public class Vagon : MonoBehaviour, Hoverable
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();

    public string m_name = "Cart";
    public Container m_container;
    public ZNetView m_nview;

    /// <summary>Stand-in: the character pulling the cart.</summary>
    public Character m_attachedTo;

    private void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_container == null) m_container = GetComponentInChildren<Container>();
    }

    private void OnDestroy() => m_instances.Remove(this);

    public bool IsAttached() => m_attachedTo != null;

    public bool InUse() => IsAttached() || m_container != null && m_container.IsInUse();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;

    public string GetHoverName() => m_name;
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
    }

    public void RPC_AddFuel(long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        // This stub changes the fuel on whichever peer runs the RPC; the game's handler changes it
        // only on the owner of the object.
        if (fuel <= m_maxFuel - 1f) zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
    }
}

[Serializable]
public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
    public int m_producedItems = 1;
    public float m_cookTime = 10f;
}

public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetQueueSize() => m_nview == null || !m_nview.IsValid() ? 0 : m_nview.GetZDO().GetInt(ZDOVars.s_queued);
}

public class Fermenter : MonoBehaviour
{
    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>From the content and start time kept on the ZDO.</summary>
    public Status GetStatus()
    {
        if (m_nview == null || !m_nview.IsValid()) return Status.Empty;
        ZDO zdo = m_nview.GetZDO();
        if (string.IsNullOrEmpty(zdo.GetString("Content", ""))) return Status.Empty;
        double since = (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) - zdo.GetFloat("StartTime", 0f);
        // This stub never returns Exposed, while the game returns it when the barrel is not under
        // cover.
        return since >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }
}

public class CookingStation : MonoBehaviour
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>What a slot holds, read from the ZDO ("slot0", "slot0_time", "slot0_status", "slot0_owner").</summary>
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out string owner)
    {
        ZDO zdo = m_nview == null || !m_nview.IsValid() ? null : m_nview.GetZDO();
        itemName = zdo == null ? "" : zdo.GetString("slot" + slot, "");
        cookedTime = zdo == null ? 0f : zdo.GetFloat("slot" + slot + "_time", 0f);
        status = zdo == null ? Status.NotDone : (Status)zdo.GetInt("slot" + slot + "_status", 0);
        owner = zdo == null ? "" : zdo.GetString("slot" + slot + "_owner", "");
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public Container m_container;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }
}

public class Destructible : MonoBehaviour
{
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_health = 1f;
}

public class MineRock : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public float m_health = 2f;
}

public class MineRock5 : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public float m_health = 2f;
}

public class TreeBase : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public float m_health = 1f;
}

public class TreeLog : MonoBehaviour
{
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_health = 60f;
}

public class Smoke : MonoBehaviour
{
    public static readonly List<Smoke> s_smoke = new List<Smoke>();

    public float m_ttl = 10f;
    public float m_time;
    public MeshRenderer m_mr;

    private void Awake()
    {
        s_smoke.Add(this);
        m_mr = GetComponent<MeshRenderer>();
    }

    private void OnDestroy() => s_smoke.Remove(this);

    /// <summary>Ages the puff; it goes when its time is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float dt)
    {
        m_time += dt;
        // This stub destroys the puff as soon as its time is up, while the game fades it out
        // first.
        if (m_time > m_ttl) Destroy(gameObject);
    }
}

public class SmokeRenderer : MonoBehaviour
{
    /// <summary>The particle systems that draw the puffs, one per chunk of them.</summary>
    public Dictionary<int, ParticleSystem> m_chunkedParticleSystems = new Dictionary<int, ParticleSystem>();

    /// <summary>Updates every smoke puff once a frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        foreach (Smoke smoke in Smoke.s_smoke.ToList())
        {
            if (smoke != null) smoke.CustomUpdate(Time.deltaTime);
        }
    }
}
