/*
 * Shows a stash button under the inventory panel. Tick builds its overlay canvas once the HUD
 * exists and shows or hides it each frame by the setting, the server rules, an open inventory,
 * blocked items carried and a present inventory view. Place, run before every canvas render, then
 * moves the button under the panel's bottom-left corner.
 */
using System;
using BepInEx.Configuration;
using SeneaLUI.Components;
using SeneaLUI.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin;

/// <summary>
/// While the inventory is open with items that cannot go through a portal, shows a button
/// under the inventory panel that stashes them in the nearest chests with room.
/// </summary>
internal sealed class StashButton : IStashButton
{
    private const float Width = 320f;

    private readonly ConfigEntry<bool> _enabled;
    private GameObject _canvas;
    private GoldButton _button;

    private StashButton(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Portals", "Stash Button", true,
            "While the inventory is open and you carry items that cannot go through a portal, show a button under it that stashes them in the nearest chest with room.");
        // Subscribed before any canvas exists, which is why Place first checks that the canvas is
        // built and active.
        Canvas.willRenderCanvases += Place;
    }

    public static IStashButton Create(ConfigFile cfg) => new StashButton(cfg);

    public void Tick()
    {
        // Built only once, on the first Tick after the HUD instance exists; DontDestroyOnLoad
        // keeps the canvas through scene loads.
        if (_canvas == null && Hud.instance != null)
        {
            _canvas = new GameObject("LanviLin_Stash",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(_canvas);
            Canvas canvas = _canvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 27000;
            _canvas.GetComponent<CanvasScaler>().referencePixelsPerUnit = SkinScale.Ppu;
            ResolutionScale.Track(_canvas.GetComponent<CanvasScaler>());

            _button = new GoldButton(_canvas.transform, "stash", Width, () => PortalRules.Stash(), 34, true, TextStyles.BtnDarkText);
            _button.SetLabel(Lang.T("StashButton.StashItemsThatCannot", "Stash Items That Cannot Teleport"));
            Tooltip.Bind(_button.Root,
                () => SeneaLUI.Inv.Tips.Text(new Tip(), Lang.T("StashButton.Stash", "Stash"), Lang.T("StashButton.PutEveryItemThatCannot", "Put every item that cannot go through a portal into the nearest chests with room.")));
            // Top-left pivot: Place puts it 8 px under the panel's bottom-left corner.
            _button.Root.pivot = new Vector2(0f, 1f);
            _button.Root.anchorMin = _button.Root.anchorMax = Vector2.zero;
            // Starts hidden; the visibility check below decides on the first Tick whether it
            // shows.
            _canvas.SetActive(false);
        }

        if (_canvas == null)
        {
            return;
        }

        bool want = _enabled.Value && ServerRules.Allows("StashButton")
            && SeneaLHud.InventoryOpen && PortalRules.CarriesBlocked(Player.m_localPlayer)
            && SeneaLUI.Patches.InventoryGuiPatches.View != null;

        // SetActive is only called when the wanted state differs from the current one.
        if (_canvas.activeSelf != want)
        {
            _canvas.SetActive(want);
        }
    }

    /// <summary>After layout, under the inventory panel's own left edge, sharing its scale.</summary>
    private void Place()
    {
        if (_canvas == null || !_canvas.activeSelf || SeneaLUI.Patches.InventoryGuiPatches.View?.Panel == null)
        {
            return;
        }

        RectTransform panel = SeneaLUI.Patches.InventoryGuiPatches.View.Panel;
        Vector3[] corners = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[0] is
        // the bottom-left corner.
        panel.GetWorldCorners(corners);
        _button.Root.localScale = Vector3.one * panel.lossyScale.x;
        // The 8 px gap is scaled like the panel: at a lossy scale of 1.5 the button sits 12 world
        // units below the corner.
        _button.Root.position = corners[0] + new Vector3(0f, -8f * panel.lossyScale.x, 0f);
    }
}

internal interface IStashButton
{
    void Tick();
}
