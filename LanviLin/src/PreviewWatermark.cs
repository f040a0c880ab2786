/*
 * Keeps a UI build badge hidden or shown to match a config setting. The badge type is looked up by
 * name once. While no badge object is held, each Tick searches the scene for one at most every 5
 * seconds. Once an object is found, every Tick sets its active state to the opposite of the
 * setting.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

internal sealed class PreviewWatermark
{
    private readonly ConfigEntry<bool> _hide;

    public PreviewWatermark(ConfigFile cfg)
    {
        _hide = cfg.Bind("Interface", "Hide Preview Watermark", true,
            "Hide the build tag SeneaL UI's preview builds show in the bottom right corner (for example SeneaL UI 1.2.0-preview.1). Release builds of SeneaL UI have none.");
    }

    /// <summary>
    /// Resolved once, when the class is first used; if no such type is loaded, Tick returns at once
    /// for the whole session.
    /// </summary>
    private static readonly Type Badge = TypeLookup.Find("SeneaLUI.Hud.BuildBadge");

    private float _nextSearch;

    private GameObject _badge;

    public void Tick(float now)
    {
        if (Badge == null)
        {
            return;
        }
        // Unity's overloaded == makes a destroyed badge compare equal to null, so a badge that is
        // torn down triggers a fresh search.
        if (_badge == null)
        {
            if (now < _nextSearch)
            {
                return;
            }
            _nextSearch = now + 5f;
            // Including inactive objects lets the search find a badge that was already hidden.
            if (UnityEngine.Object.FindFirstObjectByType(Badge, FindObjectsInactive.Include) is not Component c)
            {
                return;
            }
            _badge = c.gameObject;
        }
        // SetActive is called only when the current state disagrees. For example, with hide true
        // and the badge active, it is set inactive; switching the setting to false turns it back
        // on.
        if (_badge.activeSelf == _hide.Value)
        {
            _badge.SetActive(!_hide.Value);
        }
    }
}
