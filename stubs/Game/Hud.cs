// Stand-in for the game's HUD and menus (Hud, GameCamera, Menu, InventoryGui, InventoryGrid, InventoryElement, SplitDialog, UIInputHandler, TabHandler, GuiScaler, BuildUi, UITooltip): plain state, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
    public TMP_Text m_hoverName;
    public EffectList m_selectItemEffect = new EffectList();

    /// <summary>Stand-in: whether the player hid the HUD, and how many damage flashes were shown.</summary>
    public bool m_userHidden;
    public int m_damageFlashes;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        m_buildHud = new GameObject("BuildHud", typeof(RectTransform));
        m_buildHud.transform.SetParent(m_rootObject.transform, false);
        m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
        m_pieceSelectionWindow.transform.SetParent(m_buildHud.transform, false);
        m_pieceSelectionWindow.SetActive(false);
        var hover = new GameObject("HoverName", typeof(RectTransform));
        hover.transform.SetParent(m_rootObject.transform, false);
        m_hoverName = hover.AddComponent<TextMeshProUGUI>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Update does nothing in this stub, while the game's HUD refreshes its elements every frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public static bool IsPieceSelectionVisible() =>
        instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeInHierarchy;

    /// <summary>The red flash when the player is hurt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageFlash()
    {
        // This only counts the flash and draws nothing, whereas the game's HUD shows a red
        // overlay.
        m_damageFlashes++;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public Camera m_camera;
    public Camera m_skyCamera;

    /// <summary>Stand-in: the shakes added, as strength.</summary>
    public readonly List<float> Shakes = new List<float>();

    private void Awake()
    {
        instance = this;
        m_camera = new GameObject("Main Camera").AddComponent<Camera>();
        m_camera.transform.SetParent(transform, false);
        m_camera.fieldOfView = m_fov;
        m_skyCamera = new GameObject("SkyCamera").AddComponent<Camera>();
        m_skyCamera.transform.SetParent(m_camera.transform, false);
        m_skyCamera.fieldOfView = m_fov;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
    }

    /// <summary>Moves the camera after the player; the stand-in follows the local player's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        // The camera is put a fixed 2 units above the local player, with no mouse look, zoom or
        // collision as the game's third-person camera has, and dt goes unused.
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position + Vector3.up * 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        // The strength is only recorded when the point lies within range, so the view never moves;
        // in the game a shake jolts the camera.
        if (Vector3.Distance(point, transform.position) <= range) Shakes.Add(strength);
    }
}

/// <summary>The in-game (Esc) menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("Menu", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);

    public void Hide() => m_root.SetActive(false);
}

/// <summary>Pointer events of a UI object, as callbacks.</summary>
public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftUp;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onMiddleClick;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftUp?.Invoke(this);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        switch (eventData.button)
        {
            case PointerEventData.InputButton.Left: m_onLeftClick?.Invoke(this); break;
            case PointerEventData.InputButton.Right: m_onRightClick?.Invoke(this); break;
            case PointerEventData.InputButton.Middle: m_onMiddleClick?.Invoke(this); break;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);

    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}

/// <summary>Switches a tab group with the TabLeft / TabRight buttons.</summary>
public class TabHandler : MonoBehaviour
{
    public int m_selected;
    public int m_tabCount = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("TabLeft")) SetActiveTab(m_selected - 1);
        if (ZInput.GetButtonDown("TabRight")) SetActiveTab(m_selected + 1);
    }

    public void SetActiveTab(int index) => m_selected = Mathf.Clamp(index, 0, Mathf.Max(0, m_tabCount - 1));
}

/// <summary>Scales the game's GUI canvases.</summary>
public class GuiScaler : MonoBehaviour
{
    /// <summary>The GUI scale setting.</summary>
    public static float m_largeGuiScale = 1f;
}

/// <summary>The build menu's window.</summary>
public class BuildUi : MonoBehaviour
{
}

/// <summary>A hover tooltip on a UI object.</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
}

/// <summary>One cell of an inventory grid.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

/// <summary>The cells of one inventory in the inventory screen.</summary>
public class InventoryGrid : MonoBehaviour
{
    public readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory m_inventory;

    /// <summary>How far apart the cells are laid out.</summary>
    public float m_elementSpace = 70f;

    /// <summary>Stand-in: the last cell pressed.</summary>
    public Vector2i m_lastPressed = new Vector2i(-1, -1);

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Makes one cell per slot of the inventory, each with its input handler.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory == null ? 0 : m_inventory.GetWidth();
        int height = m_inventory == null ? 0 : m_inventory.GetHeight();
        // The cells are rebuilt only when their count differs from width times height, and they
        // show no icon or stack count, unlike the game's grid, which draws each item in its cell.
        if (m_elements.Count == width * height) return;
        foreach (InventoryElement old in m_elements)
        {
            if (old != null) Destroy(old.gameObject);
        }
        m_elements.Clear();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var cell = new GameObject("Element " + x + "," + y, typeof(RectTransform));
                cell.transform.SetParent(transform, false);
                InventoryElement element = cell.AddComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                ((RectTransform)cell.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                cell.AddComponent<UIInputHandler>().m_onLeftDown = OnLeftDown;
                m_elements.Add(element);
            }
        }
    }

    public Vector2i GetButtonPos(GameObject go)
    {
        InventoryElement element = m_elements.FirstOrDefault(e => e != null && e.gameObject == go);
        return element == null ? new Vector2i(-1, -1) : element.Position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftDown(UIInputHandler clickHandler)
    {
        m_lastPressed = GetButtonPos(clickHandler.gameObject);
    }
}

/// <summary>The dialog that splits a stack.</summary>
public class SplitDialog : MonoBehaviour
{
    public RectTransform m_panel;
    public Slider m_splitSlider;

    private void Awake()
    {
        m_panel = new GameObject("panel", typeof(RectTransform)).GetComponent<RectTransform>();
        m_panel.SetParent(transform, false);
        var slider = new GameObject("Slider", typeof(RectTransform));
        slider.transform.SetParent(m_panel, false);
        m_splitSlider = slider.AddComponent<Slider>();
        m_splitSlider.wholeNumbers = true;
    }

    public bool IsActive => gameObject.activeInHierarchy;

    public float SliderValue => m_splitSlider.value;

    /// <summary>Opens for a stack of the given size, the slider at half.</summary>
    public void Show(int max)
    {
        m_splitSlider.minValue = 1f;
        m_splitSlider.maxValue = max;
        m_splitSlider.value = Mathf.Max(1f, max / 2);
        gameObject.SetActive(true);
    }

    public void Hide() => gameObject.SetActive(false);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public int m_multiCraftAmount = 1;
    public float m_autoCloseDistance = 4f;
    public Container m_currentContainer;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public SplitDialog m_splitDialog;

    /// <summary>Stand-in: whether the inventory is open.</summary>
    public bool m_open;

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
        m_containerGrid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(transform, false);
        var split = new GameObject("SplitDialog", typeof(RectTransform));
        split.transform.SetParent(transform, false);
        m_splitDialog = split.AddComponent<SplitDialog>();
        split.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_open;

    /// <summary>
    /// This only marks the screen as open and keeps the container, so no window appears as it does
    /// in the game.
    /// </summary>
    public void Show(Container container)
    {
        m_open = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_open = false;
        CloseContainer();
    }

    public void CloseContainer() => m_currentContainer = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_open || player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (m_currentContainer != null)
        {
            if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) CloseContainer();
            else m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
        }
        UpdateRecipe(player, Time.deltaTime);
    }

    /// <summary>
    /// This is empty in this stub, so no crafting panel is updated as the game's inventory screen
    /// does each frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
    }

    /// <summary>Whether a worn item of the player's can be repaired at the station in use.</summary>
    public bool HaveRepairableItems() => NextRepairable() != null;

    /// <summary>Repairs one worn item fully.</summary>
    public void RepairOneItem()
    {
        ItemDrop.ItemData item = NextRepairable();
        if (item != null) item.m_durability = item.GetMaxDurability();
    }

    private static ItemDrop.ItemData NextRepairable()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) return null;
        return player.GetInventory().GetAllItems()
            .FirstOrDefault(item => item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
    }
}
