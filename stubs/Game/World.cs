// Stand-in for the game's world objects, inventory, input and text (ZNetView, Container, Inventory, ItemDrop, ZInput, Localization, ...): plain state.
using System.Collections.Generic;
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

public class ZNetView : MonoBehaviour
{
    public bool IsValid() => this != null;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public Vector2i m_gridPos;
        public int m_stack = 1;
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public int m_multiCraftAmount = 1;

    /// <summary>Stand-in: whether the inventory is open.</summary>
    public bool m_open;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
    }
}

public class Container : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class TeleportWorld : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Ship : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Fireplace : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class TombStone : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Smelter : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Fermenter : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class CookingStation : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Pickable : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();

    private void Awake() => m_instances.Add(this);

    private void OnDestroy() => m_instances.Remove(this);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
    }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>Stand-in: the language the player picked.</summary>
    public string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public string Localize(string text) => text;
}
