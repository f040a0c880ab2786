// Stand-in for SeneaL UI's public API for other mods' HUD elements (SeneaL.API.HudElements): registers them with the HUD editor.
using SeneaLUI.Core;
using SeneaLUI.Hud;
using UnityEngine;

namespace SeneaL.API
{
    public static class HudElements
    {
        /// <summary>Adds another mod's element, keyed x.owner.id; the returned handle is its rig.</summary>
        public static object Add(string owner, string id, string title, RectTransform rect)
        {
            Prefs.Elem e = Prefs.Elem.For(owner, id);
            return ExtElements.Add(owner, id, title, e, rect);
        }

        /// <summary>Takes an element out of the HUD editor again.</summary>
        public static void Remove(object handle) => ExtElements.Remove(handle as ExtRig);
    }
}
